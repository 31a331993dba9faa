/*
 * Manages project files with the .mwp extension: listing and deleting them in the "Papelera"
 * subfolder, picking a free file name, and copying, moving, renaming and filtering them by name.
 * Every deletion first passes ValidarEnPapelera, and VaciarPapelera lists the trash before
 * deleting each listed file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
namespace MultienviosPortable
{
 public static class ArchivosProyecto
 {
  public static string[] EnPapelera(string proyectos){
   string fullBase=Path.GetFullPath(proyectos),trash=Path.Combine(fullBase,"Papelera");
   // A base or trash folder that is a reparse point (symbolic link or junction) stops the listing;
   // a folder that does not exist is skipped.
   foreach(string p in new[]{fullBase,trash})if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("La papelera no puede ser un enlace a otra carpeta.");
   // With no trash folder this returns an empty array; subfolders are not searched.
   string[] auto=Directory.Exists(trash)?Directory.GetFiles(trash,"*.mwp",SearchOption.TopDirectoryOnly):new string[0];
   foreach(string f in auto)ValidarEnPapelera(proyectos,f);
   return auto;}
  private static void ValidarEnPapelera(string proyectos,string path){
   string trash=Path.Combine(Path.GetFullPath(proyectos),"Papelera"),full=Path.GetFullPath(path);
   // The file's parent must be the trash folder itself, compared without case, so a file inside a
   // subfolder of the trash is rejected.
   if(!string.Equals(Path.GetDirectoryName(full),trash,StringComparison.OrdinalIgnoreCase)||!string.Equals(Path.GetExtension(full),".mwp",StringComparison.OrdinalIgnoreCase))throw new IOException("Solo se pueden eliminar proyectos dentro de la papelera.");
   foreach(string p in new[]{Path.GetFullPath(proyectos),trash})if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("La papelera no puede ser un enlace a otra carpeta.");
   if(File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("No se eliminan enlaces desde la papelera.");}
  public static void EliminarDePapelera(string proyectos,string path){ValidarEnPapelera(proyectos,path);File.Delete(Path.GetFullPath(path));}
  public static int VaciarPapelera(string proyectos){var archivos=EnPapelera(proyectos);foreach(string f in archivos)EliminarDePapelera(proyectos,f);return archivos.Length;}
  /// <summary>
  /// Creates the folder if needed, then counts up until a name is free: if "Informe.mwp" exists it
  /// tries "Informe (2).mwp", then "Informe (3).mwp".
  /// </summary>
  public static string Libre(string dir,string name){Directory.CreateDirectory(dir);string p=Path.Combine(dir,name+".mwp");int n=2;while(File.Exists(p))p=Path.Combine(dir,name+" ("+n++ +").mwp");return p;}
  public static string Duplicar(string path,string dir){string p=Libre(dir,Path.GetFileNameWithoutExtension(path)+" - copia");File.Copy(path,p);return p;}
  public static string Mover(string path,string dir){string p=Libre(dir,Path.GetFileNameWithoutExtension(path));File.Move(path,p);return p;}
  public static void Renombrar(string path,string next)
  {
   if(path==next)return;
   // A change of case only is done through a temporary name, and the file is moved back if the
   // second move fails.
   if(path.Equals(next,StringComparison.OrdinalIgnoreCase))
   {string temp=Path.Combine(Path.GetDirectoryName(path),Guid.NewGuid().ToString("N")+".renombrar");File.Move(path,temp);try{File.Move(temp,next);}catch{File.Move(temp,path);throw;}}
   else File.Move(path,next);
  }
  /// <summary>
  /// A null query counts as empty, so every path matches.
  /// </summary>
  public static IEnumerable<string> Filtrar(IEnumerable<string> paths,string query)=>paths.Where(p=>Path.GetFileNameWithoutExtension(p).IndexOf(query??"",StringComparison.CurrentCultureIgnoreCase)>=0);
 }
}
