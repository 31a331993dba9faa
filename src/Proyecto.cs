/*
 * Saves and loads a project as a zip holding lista.xml plus attached files under "adjuntos/".
 * Guardar writes path + ".tmp" and then replaces or moves it onto path. Existing attachment files
 * are stored in the zip once each, and missing ones are recorded as "externo:" plus the original
 * path. Leer reverses this: it parses settings with Archivos.Entero, extracts each referenced
 * attachment into a fresh subfolder of cache, and returns the paths of those copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MultienviosPortable
{
    public class DatosProyecto { public Lista Lista = new Lista(); public string Mensaje = "", Imagen = ""; }

    public static class Proyecto
    {
        public static void Guardar(string path, Lista lista, string mensaje, string imagen)
        {
            // assets maps a full path to its entry name, ignoring case, so a file is stored once
            // however its path is cased.
            var temporal = path + ".tmp"; var assets = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            using (var archivo = new FileStream(temporal, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(archivo, ZipArchiveMode.Create)) {
                Func<string,string> agregar = file => {
                    if (string.IsNullOrWhiteSpace(file)) return "";
                    if (!File.Exists(file)) return "externo:" + file;
                    var full = Path.GetFullPath(file);
                    if (!assets.ContainsKey(full)) {
                        // Leading five-digit prefixes are stripped so re-saving files extracted
                        // from an earlier project does not stack them. The entry number is the
                        // count so far, so "00003-foto.png" as the third distinct file becomes
                        // "adjuntos/00002-foto.png".
                        var nombre = Regex.Replace(Path.GetFileName(full), "^(?:[0-9]{5}-)+", "");
                        var entrada = "adjuntos/" + assets.Count.ToString("D5") + "-" + nombre;
                        assets[full] = entrada;
                        zip.CreateEntryFromFile(full, entrada, CompressionLevel.Optimal);
                    }
                    return assets[full];
                };
				// The common image passes through agregar first, so when present it takes number
				// 00000.
				var doc = new XElement("Multienvios", new XAttribute("version","2"), new XElement("Inicio",lista.Inicio), new XElement("Pais",lista.Pais), new XElement("Chat",lista.Chat), new XElement("Buscar",lista.Buscar), new XElement("Cargar",lista.Cargar), new XElement("Entre",lista.Entre), new XElement("MensajeComun",mensaje??""), new XElement("ImagenComun",agregar(imagen)));
                // Rows with no number, file or message are not saved; saved rows keep their Fila
                // index.
                foreach (var c in lista.Filas) if (Edicion.TieneDatos(c))
                    doc.Add(new XElement("Fila", new XElement("Indice",c.Fila), new XElement("Numero",c.Numero), new XElement("Archivo",agregar(c.Archivo)), new XElement("Mensaje",c.Mensaje), new XElement("Estado",c.Estado)));
                // Written as UTF-8 without a byte order mark; entitizing line breaks keeps
                // carriage returns in messages through newline normalization on load.
                using (var entrada = zip.CreateEntry("lista.xml").Open()) using (var xml = XmlWriter.Create(entrada, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize })) new XDocument(doc).Save(xml);
            }
            // File.Replace needs an existing target, so a first save moves the temporary file
            // instead; a failed write leaves the old project untouched.
            if (File.Exists(path)) File.Replace(temporal,path,null); else File.Move(temporal,path);
        }

        public static DatosProyecto Leer(string path, string cache)
        {
            // Every load extracts into a new GUID-named subfolder, so repeated loads never collide
            // with files from earlier ones.
            var result = new DatosProyecto(); Directory.CreateDirectory(cache);
            using (var archivo = File.OpenRead(path)) using (var zip = new ZipArchive(archivo, ZipArchiveMode.Read))
            {
                var entry = zip.GetEntry("lista.xml"); if (entry == null) throw new Exception("El archivo no es un proyecto Multienvios.");
                // DTDs are prohibited and no resolver is set, so the XML cannot pull in external
                // entities.
                XDocument doc; using (var s = entry.Open()) using (var lector = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) doc = XDocument.Load(lector);
                var root = doc.Root; var assetDir = Path.Combine(cache, Guid.NewGuid().ToString("N")); var extracted = new Dictionary<string,string>();
                Func<string,string> rescatar = raw => {
                    if (string.IsNullOrWhiteSpace(raw)) return "";
                    // An "externo:" reference yields the stored path as is, without checking that
                    // the file exists.
                    if (raw.StartsWith("externo:")) return raw.Substring(8);
                    if (extracted.ContainsKey(raw)) return extracted[raw];
                    // Only entries directly under "adjuntos/", with no "..", backslash or further
                    // slash, are accepted, so "adjuntos/a/b" is rejected and extraction stays
                    // inside assetDir.
                    if (!raw.StartsWith("adjuntos/", StringComparison.Ordinal) || raw.Contains("..") || raw.Contains("\\") || raw.Substring(9).Contains("/")) throw new Exception("Ruta de adjunto no válida.");
                    var item = zip.GetEntry(raw); if (item == null) throw new Exception("El proyecto está incompleto: falta un adjunto.");
                    // extracted remembers each entry, so a file referenced by several rows is
                    // extracted only once.
                    Directory.CreateDirectory(assetDir); var target = Path.Combine(assetDir, Path.GetFileName(raw)); item.ExtractToFile(target); extracted[raw] = target; return target;
                };
                // A missing element reads as an empty string.
                Func<string,string> h = n => (string)root.Element(n) ?? "";
                var l = result.Lista; l.Inicio = Archivos.Entero(h("Inicio"),2,2,1000000); l.Pais = h("Pais"); l.Chat = Archivos.Entero(h("Chat"),5,1,600); l.Buscar = Archivos.Entero(h("Buscar"),5,1,600); l.Cargar = Archivos.Entero(h("Cargar"),10,1,600); l.Entre = Archivos.Entero(h("Entre"),5,1,600); result.Mensaje = h("MensajeComun"); result.Imagen = rescatar(h("ImagenComun"));
                // A missing Estado becomes "Pendiente", and missing number or message become empty
                // strings.
                foreach (var x in root.Elements("Fila")) l.Filas.Add(new Contacto { Fila = Archivos.Entero((string)x.Element("Indice"), l.Filas.Count+2,2,1000000), Numero = (string)x.Element("Numero")??"", Archivo = rescatar((string)x.Element("Archivo")), Mensaje = (string)x.Element("Mensaje")??"", Estado = (string)x.Element("Estado")??"Pendiente" });
            }
            return result;
        }
    }
}
