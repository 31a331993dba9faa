/*
 * Tests the rules beneath the user-facing jobs without opening a window. These cover activation
 * requests and signed licence codes from FirmaLicencias and MotorLicencias, the free batch limits,
 * and the licence server's refusals. They also cover reading lists from xlsx and CSV, number
 * normalisation, and reading, renaming and naming project files. Every test works under a fresh
 * temp folder named with a new GUID, and Dispose deletes it, ignoring any error. Every engine a
 * test builds through Motor shares one Cupo folder, which is how two copies on the same PC see the
 * same batch.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static MultienviosPortable.FirmaLicencias;

namespace MultienviosPortable.Pruebas;

// Rules the jobs rest on: licences, the shared free batch, the licence server, lists, projects.
public class ReglasTests : IDisposable
{
    readonly string raiz = Path.Combine(Path.GetTempPath(), "reglas-" + Guid.NewGuid().ToString("N"));
    string Cupo => Path.Combine(raiz, "Cupo");
    public void Dispose() { try { Directory.Delete(raiz, true); } catch { } }
    /// <summary>
    /// Creates the folder if needed and returns it, so the same name can be passed more than once.
    /// </summary>
    string Dir(string n) { var d = Path.Combine(raiz, n); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Defaults give PC-A, INST-1 and a null server; only the engine's own folder must be named.
    /// </summary>
    MotorLicencias Motor(string carpeta, string equipo = "PC-A", string inst = "INST-1", string servidor = null) => new MotorLicencias(Dir(carpeta), Cupo, equipo, inst, servidor);
    /// <summary>
    /// Assert.Throws requires exactly Exception, not a subclass, and the message is returned for
    /// comparison.
    /// </summary>
    static string Falla(Action a) => Assert.Throws<Exception>(a).Message;
    static void Zip(string ruta, params string[] partes)
    {
        // Entries come in name and content pairs: each even index is an entry name and the
        // following odd index is its text.
        using (var z = new ZipArchive(File.Create(ruta), ZipArchiveMode.Create))
            for (int i = 0; i < partes.Length; i += 2) using (var w = new StreamWriter(z.CreateEntry(partes[i]).Open())) w.Write(partes[i + 1]);
    }

    [Fact]
    public void Solicitud_de_activacion_ida_y_vuelta()
    {
        // The folder is given as A/sub/.., and the request is expected to carry it normalised to
        // A.
        var m = new MotorLicencias(Path.Combine(Dir("A"), "sub", ".."), Cupo, "PC-A", "INST-1", null);
        // Blank space and line breaks around the code show that the reader tolerates them.
        var s = LeerSolicitud(" \r\n" + m.Solicitud(12) + "\n");
        Assert.Equal(new[] { "PC-A", Path.Combine(raiz, "A"), "INST-1", "12" }, new[] { "Equipo", "Carpeta", "Instalacion", "DuracionSolicitadaMeses" }.Select(n => (string)s.Element(n)));
        Assert.Null(LeerSolicitud(m.Solicitud(null)).Element("DuracionSolicitadaMeses"));
        // Putting another prefix in place of the first 14 characters must make the request
        // invalid.
        Assert.Equal("La solicitud de activación no es válida.", Falla(() => LeerSolicitud("RENDALIA-REQ2." + m.Solicitud(12).Substring(14))));
        // An installation id of a single space counts as missing, while an empty PC name fails
        // already when the request is built.
        Assert.Equal("La solicitud está incompleta.", Falla(() => LeerSolicitud(Motor("A", inst: " ").Solicitud(null))));
        Assert.Equal("No se pudo identificar esta PC.", Falla(() => Motor("A", equipo: "").Solicitud(null)));
        // Without an id given, the installation id is kept in the folder: stable there, other elsewhere.
        Func<string, string> inst = c => (string)LeerSolicitud(new MotorLicencias(Dir(c), Cupo, "PC-A", null, null).Solicitud(null)).Element("Instalacion");
        Assert.Equal(inst("B"), inst("B"));
        Assert.NotEqual(inst("B"), inst("C"));
    }

    [Fact]
    public void Licencia_solo_vale_en_su_pc_instalacion_carpeta_y_plazo()
    {
        using (var rsa = Rsa()) using (var ajena = Rsa())
        {
            // priv holds both halves of the key and pub only the public one, so codes are issued
            // with priv and checked with pub.
            string priv = rsa.ToXmlString(true), pub = rsa.ToXmlString(false);
            var m = Motor("A"); string req = m.Solicitud(null);
            // A code issued for the request with an expiry one day ahead is accepted by the same
            // engine and carries the customer name.
            string ok = Emitir(req, priv, "Cliente", true, DateTime.UtcNow.AddDays(1), 1);
            Assert.Equal("Cliente", (string)m.Comprobar(ok, pub).Element("Cliente"));
            // Issued with false and no expiry, a code is accepted by an engine in another folder,
            // unlike ok, which is refused there below.
            Assert.NotNull(Motor("B").Comprobar(Emitir(req, priv, "", false, null), pub));
            Assert.Contains("firma", Falla(() => m.Comprobar(Emitir(req, ajena.ToXmlString(true), "", true, null), pub)));
            // Decodes the middle part of ok, changes the plan from PRO to BASICO and signs it
            // again with the right key, so the signature holds and only the product check can
            // reject it.
            var b = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(UnB64(ok.Split('.')[1])).Replace("<Plan>PRO<", "<Plan>BASICO<"));
            Assert.Contains("otro producto", Falla(() => m.Comprobar("RENDALIA-LIC1." + B64(b) + "." + B64(rsa.SignData(b, CryptoConfig.MapNameToOID("SHA256"))), pub)));
            // Malformed parts and an extra dot-separated part both get the same generic refusal.
            Assert.Equal("Código de licencia no válido.", Falla(() => m.Comprobar("RENDALIA-LIC1.%%.%%", pub)));
            Assert.Equal("Código de licencia no válido.", Falla(() => m.Comprobar(ok + ".x", pub)));
            Assert.Contains("otra PC", Falla(() => Motor("A", equipo: "PC-B").Comprobar(ok, pub)));
            Assert.Contains("otra instalación", Falla(() => Motor("A", inst: "INST-2").Comprobar(ok, pub)));
            Assert.EndsWith("otra carpeta: " + Path.Combine(raiz, "A"), Falla(() => Motor("B").Comprobar(ok, pub)));
            // A code that expired one minute ago is already refused.
            Assert.StartsWith("La licencia venció el ", Falla(() => m.Comprobar(Emitir(req, priv, "", true, DateTime.UtcNow.AddMinutes(-1)), pub)));
            // No vendor key ships: Activar refuses even a code that fits, and installs nothing.
            Assert.Contains("clave pública", Falla(() => m.Activar(ok)));
            Assert.Equal("Código de licencia no válido.", Falla(() => m.Activar("")));
            Assert.False(File.Exists(m.RutaLicencia));
        }
    }

    [Fact]
    public void Lote_gratis_compartido_por_las_copias_de_la_pc()
    {
        // The two engines differ in folder and installation but share Cupo, so they count one
        // batch.
        var a = Motor("A"); var b = Motor("B", inst: "INST-2");
        // A batch of 10 messages with 1 attachment is within the trial limits and passes.
        a.ComprobarLote(10, 1);
        // a sends the one attachment the batch allows, so b's attempt is refused.
        a.ComenzarLote(); a.Consumir(true);
        Assert.Equal("La versión gratuita envía un solo adjunto por lote.", Falla(() => b.Consumir(true)));
        // Nine more text messages, alternating between b and a, bring the shared count to ten, so
        // b's next message is the eleventh and is refused.
        for (int i = 0; i < 9; i++) (i % 2 == 0 ? b : a).Consumir(false);
        Assert.StartsWith("La versión gratuita envía hasta 10 mensajes", Falla(() => b.Consumir(false)));
        // Starting a new batch from b resets the shared count, so a may send an attachment again.
        b.ComenzarLote(); a.Consumir(true);
    }

    [Fact]
    public void Licencia_que_no_verifica_deja_la_prueba_y_dice_por_que()
    {
        var m = Motor("A");
        Directory.CreateDirectory(Path.GetDirectoryName(m.RutaLicencia));
        // A code with the licence prefix whose parts cannot verify is written where the engine
        // reads its licence.
        File.WriteAllText(m.RutaLicencia, "RENDALIA-LIC1.eA.eA");
        var e = m.Consultar();
        // Consultar falls back to the trial limits of 10 messages and 1 attachment and gives the
        // reason in Detalle.
        Assert.Equal("False 10 1", e.Completa + " " + e.Mensajes + " " + e.Adjuntos);
        Assert.StartsWith("La licencia instalada no es válida aquí. ", e.Detalle);
        Assert.Contains("clave pública", e.Detalle);
        // The trial limits still apply, and 11 messages is one too many.
        Assert.Contains("este lote tiene 11", Falla(() => m.ComprobarLote(11, 0)));
        // A folder with no licence file reports the plain trial.
        Assert.Equal("Prueba gratuita", Motor("B").Consultar().Detalle);
    }

    [Fact]
    public void Servidor_de_licencias_rechaza_con_su_texto()
    {
        const string rechazo = "Servidor de licencias local: no se venden ni activan licencias en esta copia.";
        var m = Motor("A");
        // With a null server each web call is refused with this exact text and no licence is
        // installed, while an empty server string is refused as not configured.
        Assert.Equal(rechazo, Falla(() => m.IniciarCompraWeb(12)));
        Assert.Equal(rechazo, Falla(() => m.RecuperarEnEstaPc("a@b.com")));
        Assert.Equal(rechazo, Falla(() => m.ConsultarWeb(true)));
        Assert.False(File.Exists(m.RutaLicencia));
        Assert.Equal("No hay servidor de licencias configurado.", Falla(() => Motor("A", servidor: "").IniciarCompraWeb(1)));
    }

    /// <summary>
    /// This is the SpreadsheetML main namespace, used by the workbook, worksheets and shared
    /// strings below.
    /// </summary>
    const string Ns = " xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
    /// <summary>
    /// Each sheet name gets relationship rId1, rId2 and so on in order, so Libro's n-th sheet
    /// matches Rels' n-th target.
    /// </summary>
    static string Libro(params string[] hojas) => "<workbook" + Ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
        + string.Concat(hojas.Select((h, i) => "<sheet name=\"" + h + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>";
    static string Rels(params string[] destinos) => "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        + string.Concat(destinos.Select((d, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Target=\"" + d + "\"/>")) + "</Relationships>";
    /// <summary>
    /// All cells share one row element, and the expected rows below show that each cell is placed
    /// by its r reference.
    /// </summary>
    static string Hoja(string celdas) => "<worksheet" + Ns + "><sheetData><row>" + celdas + "</row></sheetData></worksheet>";
    /// <summary>
    /// Shared-string cell, whose value is an index into sharedStrings.xml.
    /// </summary>
    static string S(string r, int i) => "<c r=\"" + r + "\" t=\"s\"><v>" + i + "</v></c>";
    /// <summary>
    /// Flattens each row to Fila|Numero|Archivo|Mensaje|Estado for comparison.
    /// </summary>
    static string[] Filas(Lista l) => l.Filas.Select(c => string.Join("|", c.Fila, c.Numero, c.Archivo, c.Mensaje, c.Estado)).ToArray();
    static string T(string r, string t) => "<c r=\"" + r + "\" t=\"inlineStr\"><is><t>" + t + "</t></is></c>";

    [Fact]
    public void Excel_hoja_de_envios_y_otra_plantilla()
    {
        string d = Dir("X"), xlsx = Path.Combine(d, "lista.xlsx");
        // The sending sheet is second in the workbook, so it must be found by its name. Headers
        // sit in F to I, and the extra cells M1, O1 and W1 carry list settings.
        Zip(xlsx, "xl/workbook.xml", Libro("Otra", "Envíos WhatsApp"), "xl/_rels/workbook.xml.rels", Rels("worksheets/sheet1.xml", "worksheets/envios.xml"),
            "xl/worksheets/sheet1.xml", Hoja(T("F1", "Nombre")),
            "xl/sharedStrings.xml", "<sst" + Ns + "><si><t>Números</t></si><si><t>Ruta de Archivo</t></si><si><t>505</t></si><si><t>adjuntos/foto.png</t></si><si><t></t></si><si><r><t>Línea</t></r><r><t> 2</t></r></si></sst>",
            "xl/worksheets/envios.xml", Hoja(S("F1", 0) + S("G1", 1) + T("H1", "Texto a enviar") + T("I1", "Estado") + "<c r=\"M1\"><v>3</v></c><c r=\"O1\"><v>900</v></c>" + S("W1", 2)
                + "<c r=\"F2\"><v>50555550100</v></c>" + S("G2", 3) + "<c r=\"H2\" t=\"inlineStr\"><is><r><t>Hola </t></r><r><t>Ana</t></r></is></c>"
                + T("F3", "") + S("H3", 4) + S("F4", 2) + S("H4", 5) + T("I4", "Procesado")));
        var l = Archivos.Leer(xlsx);
        // Inicio shows 3, as in M1, and Pais shows 505, which W1 takes from shared string 2.
        Assert.Equal("3 5 505", l.Inicio + " " + l.Chat + " " + l.Pais);
        // Row 3 has an empty number and message, so it yields no entry. Row 2's relative
        // attachment path resolves against the workbook's folder. Rich-text runs join into Hola
        // Ana and Línea 2, and rows with no state become Pendiente.
        Assert.Equal(new[] { "2|50555550100|" + Path.Combine(d, "adjuntos", "foto.png") + "|Hola Ana|Pendiente", "4|505||Línea 2|Procesado" },
            Filas(l));
        string otra = Path.Combine(d, "otra.xlsx");
        // A sheet with only Nombre and Correo has none of the expected headers, so the reader
        // refuses it and points to the original sheet.
        Zip(otra, "xl/workbook.xml", Libro("Hoja1"), "xl/_rels/workbook.xml.rels", Rels("/xl/worksheets/sheet1.xml"), "xl/worksheets/sheet1.xml", Hoja(T("F1", "Nombre") + T("G1", "Correo")));
        Assert.StartsWith("Usa la hoja original", Falla(() => Archivos.Leer(otra)));
    }

    [Fact]
    public void Csv_punto_y_coma_multilinea_y_sin_encabezados()
    {
        string d = Dir("C"), csv = Path.Combine(d, "lista.csv");
        // The file has a byte-order mark and uses semicolons. The quoted message holds a comma,
        // doubled quotes and a line break, one row is empty, and the last line ends with only \n.
        File.WriteAllText(csv, "Número;Archivo;Mensaje\r\n+505 5555 0100;docs/a.pdf;\"Hola, \"\"Ana\"\"\r\nsegunda; línea\"\r\n;;\r\n50555550101;;Solo texto\n", new UTF8Encoding(true));
        // The number keeps its + and spaces as written, the relative path resolves against the
        // CSV's folder, and the empty row yields no entry.
        Assert.Equal(new[] { "2|+505 5555 0100|" + Path.Combine(d, "docs", "a.pdf") + "|Hola, \"Ana\"\r\nsegunda; línea|Pendiente", "3|50555550101||Solo texto|Pendiente" },
            Filas(Archivos.Leer(csv)));
        // Telefono and Texto are not accepted as headers, so the file is refused.
        File.WriteAllText(csv, "Telefono,Texto\r\n50555550100,Hola\r\n");
        Assert.StartsWith("El CSV necesita los encabezados", Falla(() => Archivos.Leer(csv)));
    }

    [Fact]
    public void Numero_internacional_y_rechazos()
    {
        // A leading 00 marks an international number, so 505 is not added.
        Assert.Equal("34612345678", Archivos.Numero("00 34 612 345 678", "505"));
        // Without it, dashes are dropped and the code is prefixed without its +, so 8888-7777
        // becomes 50588887777.
        Assert.Equal("50588887777", Archivos.Numero("8888-7777", "+505"));
        Assert.StartsWith("Número o código", Falla(() => Archivos.Numero("8888 777x", "505")));
        Assert.StartsWith("Número o código", Falla(() => Archivos.Numero("88887777", "50a")));
        // Five digits with no country code fall below the 6 to 15 digit range.
        Assert.Contains("entre 6 y 15", Falla(() => Archivos.Numero("12345", "")));
    }

    [Fact]
    public void Proyecto_rechaza_adjuntos_fuera_y_zip_sin_lista()
    {
        string d = Dir("M"), mwp = Path.Combine(d, "p.mwp");
        // Each call rebuilds p.mwp with one row whose Archivo is the given path, plus a nested
        // attachment and a file at the root, and then reads it into the cache folder.
        Func<string, DatosProyecto> leer = archivo => {
            File.Delete(mwp);
            Zip(mwp, "lista.xml", "<Multienvios version=\"2\"><Fila><Indice>2</Indice><Numero>1</Numero><Archivo>" + archivo + "</Archivo></Fila></Multienvios>", "adjuntos/sub/x.png", "x", "x.png", "x");
            return Proyecto.Leer(mwp, Path.Combine(d, "cache"));
        };
        // A path outside adjuntos/, one climbing out, one in a subfolder and one with a backslash
        // are each refused.
        foreach (var mal in new[] { "x.png", "adjuntos/..", "adjuntos/sub/x.png", "adjuntos\\x.png" })
            Assert.Equal("Ruta de adjunto no válida.", Falla(() => leer(mal)));
        // Refused reads leave nothing unpacked in the cache.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(d, "cache")));
        // A well-formed path that names no entry in the zip is reported as a missing attachment.
        Assert.Equal("El proyecto está incompleto: falta un adjunto.", Falla(() => leer("adjuntos/00000-falta.png")));
        // An externo: prefix keeps an outside path as written, without looking in the zip.
        Assert.Equal("/otra/pc/foto.png", leer("externo:/otra/pc/foto.png").Lista.Filas[0].Archivo);
        File.Delete(mwp); Zip(mwp, "otro.xml", "<a/>");
        // A zip with no lista.xml is not taken as a project.
        Assert.Equal("El archivo no es un proyecto Multienvios.", Falla(() => Proyecto.Leer(mwp, Path.Combine(d, "cache"))));
    }

    [Fact]
    public void Renombrar_mayusculas_y_nombres_libres()
    {
        string d = Dir("P"), a = Path.Combine(d, "lista.mwp"), A = Path.Combine(d, "Lista.mwp");
        File.WriteAllText(a, "1");
        // A change of case alone is allowed and leaves one file under the new name.
        ArchivosProyecto.Renombrar(a, A);
        Assert.Equal(new[] { "Lista.mwp" }, Directory.GetFiles(d).Select(Path.GetFileName));
        // On a case-sensitive disk the target may be another file: refused, the source put back.
        File.WriteAllText(a, "2");
        // Both names now exist as separate files, so renaming one onto the other throws and each
        // keeps its content.
        Assert.ThrowsAny<IOException>(() => ArchivosProyecto.Renombrar(A, a));
        Assert.Equal(new[] { "1", "2" }, new[] { A, a }.Select(File.ReadAllText));
        Assert.Equal(2, Directory.GetFiles(d).Length);
        // The folder does not exist yet, so Libre must create it for the writes below. It returns
        // the bare name first and then adds (2) and (3) as each name is taken.
        string n = Path.Combine(raiz, "nueva", "Proyectos");
        foreach (var e in new[] { "Lista.mwp", "Lista (2).mwp", "Lista (3).mwp" })
        {
            Assert.Equal(Path.Combine(n, e), ArchivosProyecto.Libre(n, "Lista"));
            File.WriteAllText(Path.Combine(n, e), "");
        }
    }
}
