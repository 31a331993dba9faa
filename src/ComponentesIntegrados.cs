/*
 * Unpacks the WebView2 libraries and the license file embedded in the executable into a folder
 * beside the program. It then makes the runtime load the two managed WebView2 assemblies from that
 * folder. Preparar must run before any WebView2 type is used, because it sets Carpeta, which
 * Resolver reads. It copies the files while holding a per-folder mutex, and only after that does
 * it hook assembly resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace MultienviosPortable {
 public static class ComponentesIntegrados {
  /// <summary>
  /// Order matters: Preparar loads entries 0 and 1 as assemblies, and the combined hash depends on
  /// this sequence.
  /// </summary>
  static readonly string[] Archivos={"Microsoft.Web.WebView2.Core.dll","Microsoft.Web.WebView2.WinForms.dll","WebView2Loader.dll","LICENCIA-WebView2.txt"};
  public static string Carpeta{get;private set;}

  /// <summary>
  /// Resource names carry the prefix "MULTIENVIOS.Componentes.", and a missing resource stops
  /// startup with an IOException.
  /// </summary>
  static byte[] Recurso(string name){using(Stream s=typeof(ComponentesIntegrados).Assembly.GetManifestResourceStream("MULTIENVIOS.Componentes."+name)){if(s==null)throw new IOException("Falta un componente integrado: "+name);using(MemoryStream ms=new MemoryStream()){s.CopyTo(ms);return ms.ToArray();}}}
  /// <summary>
  /// Returns uppercase hex SHA-256 with the dashes removed, 64 characters long.
  /// </summary>
  static string Hash(byte[] data){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(data)).Replace("-","");}
  public static void Preparar(){
   Dictionary<string,byte[]> recursos=Archivos.ToDictionary(n=>n,n=>Recurso(n));
   // The folder name comes from the content: a hash over the per-file hashes joined with "|", so
   // any change to an embedded file gives a different folder. Only the first 20 hex characters are
   // used.
   string combinado=Hash(Encoding.UTF8.GetBytes(string.Join("|",Archivos.Select(n=>Hash(recursos[n])))));
   Carpeta=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,".Datos","Componentes","WebView2-"+combinado.Substring(0,20));
   // The mutex name comes from the full path, uppercased, so copies of the program in different
   // folders don't block each other; "Local\" limits it to the current session.
   string nombre=Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(Carpeta).ToUpperInvariant())).Substring(0,24);
   Mutex mutex=new Mutex(false,"Local\\MULTIENVIOS-Componentes-"+nombre);
   try{
    // Waits up to 15 s. An abandoned mutex, whose previous holder exited without releasing it,
    // still counts as acquired.
    bool retenido=false;try{retenido=mutex.WaitOne(15000);}catch(AbandonedMutexException){retenido=true;}
    if(!retenido)throw new IOException("Hay otro inicio en curso. Espera unos segundos y vuelve a abrir el programa.");
    try{
     Directory.CreateDirectory(Carpeta);
     foreach(string nombreArchivo in Archivos){
      string ruta=Path.Combine(Carpeta,nombreArchivo);
      byte[] recurso=recursos[nombreArchivo];
      // A file already present with identical content is left untouched, so a normal start only
      // reads.
      if(!File.Exists(ruta)||Hash(File.ReadAllBytes(ruta))!=Hash(recurso)){
       // Writes a temp file with a unique name first and then swaps it in, so the target never
       // holds partial content; the finally deletes the temp file if the swap failed.
       string borrador=ruta+"."+Guid.NewGuid().ToString("N")+".tmp";
       try{File.WriteAllBytes(borrador,recurso);if(File.Exists(ruta))File.Replace(borrador,ruta,null);else File.Move(borrador,ruta);}
       finally{if(File.Exists(borrador))File.Delete(borrador);}
      }
     }
    }finally{if(retenido)mutex.ReleaseMutex();}
   }finally{mutex.Dispose();}
   // The handler is registered before loading, so references between the two WebView2 assemblies
   // resolve into Carpeta.
   AppDomain.CurrentDomain.AssemblyResolve+=new ResolveEventHandler(Resolver);
   Assembly.LoadFrom(Path.Combine(Carpeta,Archivos[0]));
   Assembly.LoadFrom(Path.Combine(Carpeta,Archivos[1]));
  }
  static Assembly Resolver(object sender,ResolveEventArgs args){
   string simple=new AssemblyName(args.Name).Name+".dll";
   if(simple!="Microsoft.Web.WebView2.Core.dll"&&simple!="Microsoft.Web.WebView2.WinForms.dll")return null;
   return Assembly.LoadFrom(Path.Combine(Carpeta,simple));
  }
 }
}
