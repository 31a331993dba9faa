/*
 * Signs and checks activation licences, and loads, normalises and saves the contact lists that
 * messages are sent to. Emitir parses a request with LeerSolicitud, copies its machine fields into
 * a licence payload and signs it with an RSA private key. Verificar checks that signature with the
 * public key, then the product and plan fields, and EstadoLicencia.DesdePayload turns the verified
 * payload into limits and display text. Archivos.Leer reads an .xlsx package, or a CSV chosen by
 * extension, into a Lista of Contacto rows with timing settings. Guardar writes rows back as CSV
 * through a temporary file, and ExportarPortable copies attachments beside the list before calling
 * Guardar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing.Printing;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace MultienviosPortable
{
 /// <summary>
 /// Licence signing helpers: base64url text encoding plus RSA signatures over SHA-256, with keys
 /// passed in as RSA XML strings.
 /// </summary>
 public static class FirmaLicencias
 {
  public const string Producto="RENDALIA-MULTIENVIOS-1";
  /// <summary>
  /// Base64url without padding, so 1 byte encodes to 2 characters once "==" is trimmed, and 3 bytes
  /// encode to 4.
  /// </summary>
  public static string B64(byte[] bytes){return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');}
  /// <summary>
  /// Padding is restored by rounding the length up to a multiple of 4, so a 6-character string gets
  /// "==" to reach 8.
  /// </summary>
  public static byte[] UnB64(string text){text=text.Replace('-','+').Replace('_','/');return Convert.FromBase64String(text.PadRight((text.Length+3)/4*4,'='));}
  /// <summary>
  /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters.
  /// </summary>
  public static string Hash(string value){using(var sha=SHA256.Create())return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b=>b.ToString("x2")));}
  /// <summary>
  /// The generated key is replaced by FromXmlString in every caller, and PersistKeyInCsp=false
  /// keeps it out of the key container after disposal.
  /// </summary>
  public static RSACryptoServiceProvider Rsa(){return new RSACryptoServiceProvider(3072,new CspParameters(24)){PersistKeyInCsp=false};}
  /// <summary>
  /// GetManifestResourceStream returns null when the resource is absent, and the StreamReader
  /// constructor then throws.
  /// </summary>
  public static string Publica(){using(var s=typeof(FirmaLicencias).Assembly.GetManifestResourceStream("RENDALIA.Publica.xml"))using(var r=new StreamReader(s))return r.ReadToEnd();}
  /// <summary>
  /// The 14 characters skipped are exactly the "RENDALIA-REQ1." prefix; Equipo, Carpeta and
  /// Instalacion must all be non-blank.
  /// </summary>
  public static XElement LeerSolicitud(string request){if(!request.Trim().StartsWith("RENDALIA-REQ1."))throw new Exception("La solicitud de activación no es válida.");var root=XElement.Parse(Encoding.UTF8.GetString(UnB64(request.Trim().Substring(14))));if((string)root.Element("Producto")!=Producto||new[]{"Equipo","Carpeta","Instalacion"}.Any(n=>string.IsNullOrWhiteSpace((string)root.Element(n))))throw new Exception("La solicitud está incompleta.");return root;}
  /// <summary>
  /// Equipo and Instalacion are always copied from the request, but Carpeta only when
  /// vincularCarpeta is set. A null vence writes an empty Vence, which DesdePayload reads as
  /// permanent.
  /// </summary>
  public static string Emitir(string request,string privateXml,string cliente,bool vincularCarpeta,DateTime? vence,int duracionMeses=0){
   var req=LeerSolicitud(request);
   var payload=new XElement("Licencia",
    new XElement("Producto",Producto),new XElement("Plan","PRO"),new XElement("Id",Guid.NewGuid().ToString("N")),
    new XElement("Cliente",cliente??""),new XElement("Equipo",(string)req.Element("Equipo")),new XElement("Carpeta",vincularCarpeta?(string)req.Element("Carpeta"):""),
    new XElement("Instalacion",(string)req.Element("Instalacion")),new XElement("Emitida",DateTime.UtcNow.ToString("o")),
    new XElement("Vence",vence.HasValue?vence.Value.ToUniversalTime().ToString("o"):""));
   // Only 1 or 12 is recorded; for other durations DesdePayload infers the length from Emitida and
   // Vence.
   if(duracionMeses==1||duracionMeses==12)payload.Add(new XElement("DuracionMeses",duracionMeses));
   // The signature covers these exact unformatted bytes, so any reformatting of the payload text
   // would make verification fail.
   var bytes=Encoding.UTF8.GetBytes(payload.ToString(SaveOptions.DisableFormatting));
   // Code layout: "RENDALIA-LIC1.<payload>.<signature>", both parts base64url.
   using(var rsa=Rsa()){rsa.FromXmlString(privateXml);return "RENDALIA-LIC1."+B64(bytes)+"."+B64(rsa.SignData(bytes,CryptoConfig.MapNameToOID("SHA256")));}
  }
  public static XElement Verificar(string code,string publicXml){
   // Splitting on '.' is sound because base64url never contains a dot; exactly three parts are
   // accepted.
   var p=code.Trim().Split('.');if(p.Length!=3||p[0]!="RENDALIA-LIC1")throw new Exception("Código de licencia no válido.");
   // The signature is checked on the raw payload bytes before any XML is parsed, so altered
   // payloads are rejected unread.
   var bytes=UnB64(p[1]);var signature=UnB64(p[2]);using(var rsa=Rsa()){rsa.FromXmlString(publicXml);if(!rsa.VerifyData(bytes,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("La firma de la licencia no es válida.");}
   var root=XElement.Parse(Encoding.UTF8.GetString(bytes));
   if((string)root.Element("Producto")!="RENDALIA-MULTIENVIOS-1" || (string)root.Element("Plan")!="PRO")throw new Exception("La licencia pertenece a otro producto.");
   return root;
  }
 }
 /// <summary>
 /// The field defaults describe the free trial: 10 messages, 1 attachment, no expiry and Completa
 /// false.
 /// </summary>
 public class EstadoLicencia
 {
  public bool Completa;
  public string Cliente="",Tipo="Prueba gratuita",Detalle="Prueba gratuita";
  public int Mensajes=10,Adjuntos=1;
  public DateTime? VenceUtc;
  public int DuracionMeses;
  /// <summary>
  /// Only complete licences of exactly one month can be extended.
  /// </summary>
  public bool PuedeAmpliar{get{return Completa&&DuracionMeses==1;}}
  public static EstadoLicencia DesdePayload(XElement root)
  {
   // A verified licence lifts both limits to int.MaxValue, and a missing Cliente becomes empty.
   var estado=new EstadoLicencia{Completa=true,Cliente=(string)root.Element("Cliente")??"",Mensajes=int.MaxValue,Adjuntos=int.MaxValue};
   var venceText=(string)root.Element("Vence");
   if(string.IsNullOrWhiteSpace(venceText)){estado.Tipo="Permanente";estado.Detalle="PRO · Permanente\nSin vencimiento";return estado;}
   // RoundtripKind keeps the UTC marker written by the "o" format, so ToUniversalTime does not
   // shift the value again.
   var vence=DateTime.Parse(venceText,null,DateTimeStyles.RoundtripKind).ToUniversalTime();estado.VenceUtc=vence;
   int dur;int.TryParse((string)root.Element("DuracionMeses"),out dur);
   // Without a valid DuracionMeses, the length is inferred when Vence is within 5 minutes of
   // Emitida plus 1 or 12 months. Example: Emitida at T and Vence at T plus one month plus 2
   // minutes gives a diff of 2 minutes, so dur is 1.
   if(dur!=1&&dur!=12){DateTime emitida;if(DateTime.TryParse((string)root.Element("Emitida"),null,DateTimeStyles.RoundtripKind,out emitida)){emitida=emitida.ToUniversalTime();var diff=vence-emitida.AddMonths(1);if(Math.Abs(diff.TotalMinutes)<5)dur=1;else if(Math.Abs((vence-emitida.AddMonths(12)).TotalMinutes)<5)dur=12;}}
   // Any other length is stored as 0 and shown as "Temporal".
   estado.DuracionMeses=dur==1||dur==12?dur:0;
   estado.Tipo=dur==12?"12 meses":(dur==1?"1 mes":"Temporal");
   estado.Detalle="PRO · "+estado.Tipo+"\nVence: "+vence.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
   return estado;
  }
 }
 /// <summary>
 /// Fila holds the source sheet or CSV row number, and Estado starts as "Pendiente".
 /// </summary>
 public class Contacto{public int Fila{get;set;}public string Numero{get;set;}public string Archivo{get;set;}public string Mensaje{get;set;}public string Estado{get;set;}public Contacto(){Numero=Archivo=Mensaje="";Estado="Pendiente";}}
 /// <summary>
 /// These defaults apply when the sheet gives no valid setting; LeerCsv fills only Filas, so CSV
 /// lists always keep them.
 /// </summary>
 public class Lista{public List<Contacto> Filas=new List<Contacto>();public int Inicio=2,Chat=5,Buscar=5,Cargar=10,Entre=5;public string Pais="";}
 public static class Archivos
 {
  /// <summary>
  /// SpreadsheetML cell namespace, workbook relationship attribute namespace and package
  /// relationship namespace.
  /// </summary>
  static readonly XNamespace S="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
  static readonly XNamespace R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  static readonly XNamespace P="http://schemas.openxmlformats.org/package/2006/relationships";
  /// <summary>
  /// With DTDs prohibited and no resolver, a part that declares a DTD throws instead of loading. A
  /// missing part reports its name.
  /// </summary>
  static XDocument Xml(ZipArchive z,string name){var e=z.GetEntry(name);if(e==null)throw new Exception("Falta la parte de Excel: "+name);using(var st=e.Open())using(var xr=XmlReader.Create(st,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))return XDocument.Load(xr);}
  /// <summary>
  /// Shared-string cells index into strings, and an out-of-range index gives "". Inline strings
  /// join their runs, error cells and formulas without a cached value throw, and anything else
  /// returns the raw stored text, so numbers arrive unformatted.
  /// </summary>
  static string Texto(XElement cell,List<string> strings)
  {
   var t=(string)cell.Attribute("t");var v=(string)cell.Element(S+"v")??"";
   if(t=="s"){int i;if(!int.TryParse(v,out i)||i<0||i>=strings.Count)return "";return strings[i];}
   if(t=="inlineStr")return string.Concat(cell.Descendants(S+"t").Select(x=>x.Value));
   if(t=="e")throw new Exception("Excel contiene un error en "+(string)cell.Attribute("r")+": "+v);
   if(cell.Element(S+"f")!=null&&cell.Element(S+"v")==null)throw new Exception("Guarda el Excel desde Microsoft Excel para calcular la fórmula en "+(string)cell.Attribute("r")+".");
   return v;
  }
  public static Lista Leer(string path)
  {
   if(Path.GetExtension(path).Equals(".csv",StringComparison.OrdinalIgnoreCase))return LeerCsv(path);
   var res=new Lista();
   // FileShare.ReadWrite lets the workbook be read while another process has it open for writing.
   using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))using(var z=new ZipArchive(fs,ZipArchiveMode.Read)){
   var strings=new List<string>();
   var sst=z.GetEntry("xl/sharedStrings.xml");
   // Rich-text shared strings are flattened by joining all their text runs.
   if(sst!=null)strings=Xml(z,"xl/sharedStrings.xml").Descendants(S+"si").Select(si=>string.Concat(si.Descendants(S+"t").Select(t=>t.Value))).ToList();
   // The sheet with that exact name is preferred; otherwise the first sheet in the workbook is
   // used.
   var wb=Xml(z,"xl/workbook.xml");var sheets=wb.Descendants(S+"sheet").ToList();var sheet=sheets.FirstOrDefault(s=>(string)s.Attribute("name")=="Envíos WhatsApp")??sheets.FirstOrDefault();
   if(sheet==null)throw new Exception("El libro no contiene hojas.");
   var relid=(string)sheet.Attribute(R+"id");var rel=Xml(z,"xl/_rels/workbook.xml.rels").Descendants(P+"Relationship").FirstOrDefault(e=>(string)e.Attribute("Id")==relid);
   if(rel==null||(string)rel.Attribute("TargetMode")=="External")throw new Exception("Hoja no disponible.");
   // Relative targets resolve against "xl/", so "worksheets/sheet1.xml" becomes
   // "xl/worksheets/sheet1.xml". A leading "/" means package-absolute.
   var target=(string)rel.Attribute("Target");string entryName=target.StartsWith("/")?target.TrimStart('/'):new Uri(new Uri("http://local/xl/"),target).AbsolutePath.TrimStart('/');
   // The cells are keyed by reference such as "F2".
   var doc=Xml(z,entryName);var cells=doc.Descendants(S+"c").ToDictionary(c=>(string)c.Attribute("r"),c=>c);
   Func<string,string> val=a=>cells.ContainsKey(a)?Texto(cells[a],strings):"";
   // The sheet is accepted if the F1 header contains "mero" or the G1 header contains "Archivo".
   bool minimal=val("F1").IndexOf("mero",StringComparison.OrdinalIgnoreCase)>=0||val("G1").IndexOf("Archivo",StringComparison.OrdinalIgnoreCase)>=0;
   if(!minimal)throw new Exception("Usa la hoja original: F=Números, G=Ruta de Archivo, H=Texto a enviar, I=Estado. También puedes importar la plantilla CSV incluida.");
   // The settings come from header-row cells, and out-of-range values fall back to the default: O1
   // = "0" gives Chat = 5.
   res.Inicio=Entero(val("M1"),2,2,1000000);res.Chat=Entero(val("O1"),5,1,600);res.Buscar=Entero(val("Q1"),5,1,600);res.Cargar=Entero(val("S1"),10,1,600);res.Entre=Entero(val("U1"),5,1,600);res.Pais=val("W1");
   // Every row from 2 up that has any F, G or H cell is visited once, in ascending order, even
   // when there are gaps.
   var rows=cells.Keys.Where(k=>Regex.IsMatch(k,"^[FGH][0-9]+$")).Select(k=>int.Parse(k.Substring(1))).Where(i=>i>=2).Distinct().OrderBy(i=>i);
   // Rows with blank number, file and message are skipped, and Fila keeps the real sheet row.
   foreach(var r in rows){string num=val("F"+r),file=val("G"+r),msg=val("H"+r);if(string.IsNullOrWhiteSpace(num)&&string.IsNullOrWhiteSpace(file)&&string.IsNullOrWhiteSpace(msg))continue;res.Filas.Add(new Contacto{Fila=r,Numero=num,Archivo=Resolver(file,path),Mensaje=msg,Estado=NormalEstado(val("I"+r))});}
   }
   return res;
  }
  /// <summary>
  /// Both an unparsable value and an out-of-range value return def: "700" with max 600 gives def.
  /// </summary>
  public static int Entero(string s,int def,int min,int max){int v;return int.TryParse(s,out v)&&v>=min&&v<=max?v:def;}
  public static string NormalEstado(string s)
  {
   return string.IsNullOrWhiteSpace(s)?"Pendiente":s;
  }
  /// <summary>
  /// Surrounding quotes are stripped, and a relative path resolves against the list's folder: list
  /// C:\L\a.xlsx with "img\x.jpg" gives C:\L\img\x.jpg.
  /// </summary>
  public static string Resolver(string file,string origin)
  {
   file=(file??"").Trim().Trim('"');if(file=="")return "";
   return Path.GetFullPath(Path.IsPathRooted(file)?file:Path.Combine(Path.GetDirectoryName(Path.GetFullPath(origin)),file));
  }
  public static string Numero(string raw,string pais)
  {
   raw=(raw??"").Trim();pais=(pais??"").Trim().TrimStart('+');
   if(!Regex.IsMatch(raw,@"^\+?[0-9 ()\-]+$")||!Regex.IsMatch(pais,@"^[0-9]*$"))throw new Exception("Número o código de país no válido. Usa dígitos, sin extensiones.");
   // A leading "+" or "00" marks an international number, and "00" is removed after the non-digits
   // are stripped.
   bool intentional=raw.StartsWith("+")||raw.StartsWith("00");var n=Regex.Replace(raw,@"\D","");if(raw.StartsWith("00"))n=n.Substring(2);
   // Example with pais "34": "612 345 678" becomes "34612345678". "34612345678" is kept, since it
   // starts with 34 and has at least 10 digits.
   if(!intentional&&pais!=""){if(!n.StartsWith(pais)||n.Length<pais.Length+8)n=pais+n;}
   if(!Regex.IsMatch(n,@"^[1-9][0-9]{5,14}$"))throw new Exception("El número completo debe tener entre 6 y 15 dígitos, incluido el país.");
   return n;
  }
  public static List<List<string>> ParseCsv(string text)
  {
   var rows=new List<List<string>>();var cell=new StringBuilder();var row=new List<string>();
   // The separator is ';' only when the first line has more semicolons than commas: "a;b,c;d"
   // gives ';'.
   bool quote=false;char sep=',';var firstLine=text.Split('\n')[0];if(firstLine.Count(c=>c==';')>firstLine.Count(c=>c==','))sep=';';
   for(int i=0;i<text.Length;i++)
   {
    char c=text[i];
    if(c=='"')
    {
     // Inside quotes, a doubled quote yields one literal quote; any other quote toggles quoting
     // and is not stored.
     if(quote&&i+1<text.Length&&text[i+1]=='"'){cell.Append('"');i++;}else quote=!quote;
     continue;
    }
    if(!quote&&c==sep){row.Add(cell.ToString());cell.Clear();continue;}
    // CRLF counts as a single break, and lines whose cells are all empty, such as ",,,", are
    // dropped.
    if(!quote&&(c=='\r'||c=='\n')){if(c=='\r'&&i+1<text.Length&&text[i+1]=='\n')i++;row.Add(cell.ToString());cell.Clear();if(row.Any(s=>s.Length>0))rows.Add(row);row=new List<string>();continue;}
    cell.Append(c);
   }
   if(quote)throw new Exception("CSV incompleto: hay comillas sin cerrar.");
   // The last row is kept even without a trailing newline.
   if(cell.Length>0||row.Count>0){row.Add(cell.ToString());rows.Add(row);}
   return rows;
  }
  public static Lista LeerCsv(string path)
  {
   var l=new Lista();var rows=ParseCsv(File.ReadAllText(path,Encoding.UTF8));if(rows.Count==0)return l;
   // Headers are trimmed, lowercased and stripped of a BOM, so "Número" matches "número".
   var headers=rows[0].Select(s=>s.Trim().TrimStart('\uFEFF').ToLowerInvariant()).ToList();
   int ci=headers.FindIndex(s=>s=="numero"||s=="número"||s=="numeros"||s=="números");
   int fi=headers.FindIndex(s=>s=="archivo"||s=="ruta de archivo");
   int mi=headers.FindIndex(s=>s=="mensaje"||s=="texto a enviar");
   int ei=headers.IndexOf("estado");int fii=headers.IndexOf("fila");
   // Only the number and message columns are required; a missing Archivo gives "" and a missing
   // Estado gives "Pendiente".
   if(ci<0||mi<0)throw new Exception("El CSV necesita los encabezados Numero, Archivo, Mensaje, Estado.");
   for(int r=1;r<rows.Count;r++){var cells=rows[r];Func<int,string> c=i=>i>=0&&i<cells.Count?cells[i]:"";
    // Fila uses the "fila" column when it lies in 2..1000000, otherwise r+1, so the first data
    // line becomes row 2.
    l.Filas.Add(new Contacto{Fila=Entero(c(fii),r+1,2,1000000),Numero=c(ci),Archivo=Resolver(c(fi),path),Mensaje=c(mi),Estado=NormalEstado(c(ei))});}
   return l;
  }
  /// <summary>
  /// Every field is quoted and inner quotes are doubled: a"b becomes "a""b".
  /// </summary>
  static string Csv(string s){return "\""+(s??"").Replace("\"","\"\"")+"\"";}
  public static void Guardar(string path,IEnumerable<Contacto> rows)
  {
   // Fila is written unquoted, and the file is UTF-8 with a BOM.
   var sb=new StringBuilder("Fila,Numero,Archivo,Mensaje,Estado\r\n");
   foreach(var c in rows)sb.AppendLine(string.Join(",",new[]{c.Fila.ToString(),Csv(c.Numero),Csv(RelativaSiLocal(path,c.Archivo)),Csv(c.Mensaje),Csv(c.Estado)}));
   string tmp=path+".tmp";
   File.WriteAllText(tmp,sb.ToString(),new UTF8Encoding(true));
   // Writing to a temporary file first means the existing list is replaced only after the full
   // text is on disk.
   if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
  }
  static string RelativaSiLocal(string lista,string file)
  {
   if(string.IsNullOrWhiteSpace(file)||!Path.IsPathRooted(file))return file;
   string app=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\')+"\\";
   string dir=Path.GetDirectoryName(Path.GetFullPath(lista)).TrimEnd('\\')+"\\";
   string full=Path.GetFullPath(file);
   // Files under the list folder, or under the program folder on the list's drive, are stored
   // relative to the list folder, so the latter may contain "..\" segments.
   if(full.StartsWith(dir,StringComparison.OrdinalIgnoreCase)||full.StartsWith(app,StringComparison.OrdinalIgnoreCase)&&string.Equals(Path.GetPathRoot(app),Path.GetPathRoot(dir),StringComparison.OrdinalIgnoreCase))
    return Uri.UnescapeDataString(new Uri(dir).MakeRelativeUri(new Uri(full)).ToString()).Replace('/','\\');
   return file;
  }
  /// <summary>
  /// Each distinct attachment is copied once into "&lt;list name&gt;-Adjuntos" beside the list,
  /// with an 8-character random prefix. Rows then refer to it relatively, for example
  /// "lista-Adjuntos\ab12cd34-foto.jpg", and the original rows are left unchanged.
  /// </summary>
  public static void ExportarPortable(string path,IEnumerable<Contacto> rows)
  {
   string folder=Path.GetDirectoryName(Path.GetFullPath(path));
   string adj=Path.Combine(folder,Path.GetFileNameWithoutExtension(path)+"-Adjuntos");
   var copies=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
   var outRows=new List<Contacto>();
   foreach(var c in rows)
   {
    string f=c.Archivo;
    if(!string.IsNullOrWhiteSpace(f))
    {
     // A missing file aborts the export, but copies already made for earlier rows remain.
     if(!File.Exists(f))throw new Exception("No se puede crear una lista portable: falta el archivo "+f);
     string full=Path.GetFullPath(f);
     if(!copies.ContainsKey(full))
     {
      Directory.CreateDirectory(adj);
      string dest=Path.Combine(adj,Guid.NewGuid().ToString("N").Substring(0,8)+"-"+Path.GetFileName(f));
      File.Copy(full,dest,false);
      // This stored path is relative, so Guardar's RelativaSiLocal returns it unchanged.
      copies[full]=Path.GetFileName(adj)+"\\"+Path.GetFileName(dest);
     }
     f=copies[full];
    }
    outRows.Add(new Contacto{Fila=c.Fila,Numero=c.Numero,Archivo=f,Mensaje=c.Mensaje,Estado=c.Estado});
   }
   Guardar(path,outRows);
  }
 }

}
