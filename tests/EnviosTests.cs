using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace MultienviosPortable.Pruebas
{
    /// <summary>
    /// Jobs 9 to 11 in the running window: Validar lista, Iniciar envíos against the WhatsApp Web
    /// stand-in started by .ci/probar.sh, and the linking notice.
    /// </summary>
    public class EnviosTests
    {
        static BindingList<Contacto> Filas(Form v) => Apoyo.Campo<BindingList<Contacto>>(v, "filas");
        static string Estado(Form v) => Apoyo.Campo<Label>(v, "estado").Text;

        /// <summary>
        /// Row i of the list gets the tuple's number, file and message in columns 1, 2 and 3, so
        /// the list must already have at least as many rows as tuples given.
        /// </summary>
        static void Poner(Form v, params (string numero, string archivo, string mensaje)[] filas)
        {
            var lista = Filas(v);
            for (int i = 0; i < filas.Length; i++) { Edicion.Poner(lista[i], 1, filas[i].numero); Edicion.Poner(lista[i], 2, filas[i].archivo); Edicion.Poner(lista[i], 3, filas[i].mensaje); }
        }

        /// <summary>
        /// Both conditions are needed: the run has ended and the status begins with fin. The
        /// timeout message holds the status as read just after the click, not the last one seen.
        /// </summary>
        static void Pulsar(Form v, string boton, string fin, int ms = 60000)
        {
            Apoyo.Campo<Button>(v, boton).PerformClick();
            Apoyo.Esperar(() => !Apoyo.Campo<bool>(v, "activo") && Estado(v).StartsWith(fin), ms, fin + " / " + Estado(v));
        }

        static void EsperarWhatsApp(Form v) =>
            Apoyo.Esperar(() => Apoyo.Campo<string>(v, "estadoVinculacion") == "conectado", 60000, "WhatsApp Web conectado");

        [Fact]
        public void ValidarListaCuentaSinAbrirChatYRespetaElLoteGratis()
        {
            Apoyo.Limpiar();
            var v = Apoyo.Ventana();
            try
            {
                // "12ab" is the only malformed number, which gives the expected 2 correct and 1
                // with errors.
                Poner(v, ("50555550101", "", "Hola"), ("12ab", "", "Hola"), ("50555550103", "", "Hola"));
                Pulsar(v, "simular", "Validación sin envíos");
                Assert.Contains("2 correctas, 1 con errores", Estado(v));
                Assert.Contains("No se abrió ningún chat", Estado(v));
                // Validation sends nothing, so all three rows stay "Pendiente".
                Assert.All(Filas(v).Take(3), c => Assert.Equal("Pendiente", c.Estado));
                // The trial validates ten rows of twelve and leaves the other two pending.
                Poner(v, Enumerable.Range(0, 12).Select(i => ("505555501" + (10 + i), "", "Texto")).ToArray());
                Pulsar(v, "simular", "Validación sin envíos");
                Assert.Contains("10 correctas, 0 con errores", Estado(v));
                Assert.Contains("Otras 2 filas pendientes", Estado(v));
            }
            finally { Apoyo.Cerrar(v); }
        }

        [Fact]
        public void IniciarEnviosMandaCadaFilaPorWhatsAppWeb()
        {
            Apoyo.Limpiar();
            string registro = Environment.GetEnvironmentVariable("WHATSAPP_REGISTRO");
            // Only the lines written after this count are compared, so earlier entries in the
            // shared log do not matter.
            int antes = File.Exists(registro) ? File.ReadAllLines(registro).Length : 0;
            string carpeta = Path.Combine(Apoyo.Bin, "adjuntos-prueba"); Directory.CreateDirectory(carpeta);
            string imagen = Path.Combine(carpeta, "Foto.png"), pdf = Path.Combine(carpeta, "Folleto.pdf");
            using (var b = new System.Drawing.Bitmap(4, 4)) b.Save(imagen);
            File.WriteAllText(pdf, "%PDF-1.4\n%%EOF");
            var v = Apoyo.Ventana();
            // Every modal dialog in the test is answered Yes until the timer is disposed in
            // finally.
            var respuestas = Apoyo.Responder(f => f.DialogResult = DialogResult.Yes);
            try
            {
                EsperarWhatsApp(v);
                // A one-second pause keeps the three sends within the two-minute wait.
                Apoyo.Campo<NumericUpDown>(v, "entre").Value = 1;
                Poner(v, ("50555550201", imagen, "Con foto"), ("50555550202", pdf, "Con folleto"), ("50555550203", "", "Solo texto"));
                Pulsar(v, "iniciar", "Lote terminado", 120000);
                Assert.Contains("3 correctas, 0 con errores", Estado(v));
                Assert.All(Filas(v).Take(3), c => Assert.Equal("Procesado", c.Estado));
                var enviados = File.ReadAllLines(registro).Skip(antes).Select(l => l.Split('\t')).ToList();
                // The third field is the attachment's file name: it is present for the image, and
                // the expected lines leave it empty for the PDF and the text-only row.
                Assert.Equal(new[] { "50555550201\tCon foto\tFoto.png", "50555550202\tCon folleto\t", "50555550203\tSolo texto\t" },
                    enviados.Select(c => string.Join("\t", c)));
                var historial = Directory.GetFiles(Path.Combine(Apoyo.Bin, ".Datos", "Historial"));
                Assert.Contains(historial, h => h.EndsWith(".csv"));
                // Single requires exactly one .log file; Limpiar emptied the history at the start,
                // so it belongs to this batch.
                Assert.Contains("50555550203", File.ReadAllText(historial.Single(h => h.EndsWith(".log"))));
                // Detener during the pause after a send ends the batch; that row stays processed, the next pending.
                Apoyo.Campo<NumericUpDown>(v, "entre").Value = 20;
                Poner(v, ("50555550204", "", "Uno"), ("50555550205", "", "Dos"));
                // The button is clicked directly rather than through Pulsar, because the wait here
                // is for the first row, not for the end of the batch.
                Apoyo.Campo<Button>(v, "iniciar").PerformClick();
                Apoyo.Esperar(() => Filas(v)[0].Estado == "Procesado", 60000, "primera fila");
                Apoyo.Campo<Button>(v, "detener").PerformClick();
                Apoyo.Esperar(() => !Apoyo.Campo<bool>(v, "activo"), 10000, "detener");
                Assert.StartsWith("Detenido.", Estado(v));
                Assert.Equal("Pendiente", Filas(v)[1].Estado);
                // Blanking both rows leaves the unknown number below as the only row to send.
                Poner(v, ("", "", ""), ("", "", ""));
                // A number the service does not know stops the batch for review, and nothing reaches it.
                Poner(v, ("5055555", "", "No existe"));
                Pulsar(v, "iniciar", "Detenido: ", 240000);
                Assert.StartsWith("Revisar: ", Filas(v)[0].Estado);
                // The whole log is searched, not only the lines after antes.
                Assert.DoesNotContain(File.ReadAllLines(registro), l => l.StartsWith("5055555\t"));
            }
            finally { respuestas.Dispose(); Apoyo.Cerrar(v); }
        }

        [Fact]
        public void AvisoDeVinculacionAparecePorQrYSeRetiraAlVincular()
        {
            Apoyo.Limpiar();
            string anterior = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            // The server script is found two folders above the bin. Its --sin-vincular flag starts
            // it unlinked, so the notice has to appear.
            string servidor = Path.GetFullPath(Path.Combine(Apoyo.Bin, "..", "..", "stubs", "whatsapp", "servidor.py"));
            var whatsapp = Process.Start(new ProcessStartInfo("python3", "\"" + servidor + "\" /dev/null --puerto 8444 --sin-vincular") { UseShellExecute = false });
            // This must be set before the window is made, because Chromium's arguments are read
            // when it starts. It maps web.whatsapp.com to the local server.
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--host-resolver-rules=MAP web.whatsapp.com:443 127.0.0.1:8444 --ignore-certificate-errors");
            var v = Apoyo.Ventana();
            try
            {
                var aviso = Apoyo.Campo<Control>(v, "avisoVinculacion");
                Apoyo.Esperar(() => aviso.Visible, 60000, "aviso de vinculación");
                // The local server's certificate is accepted whatever it is, so that WebClient can
                // request /vincular.
                ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) => true;
                new WebClient().DownloadString("https://127.0.0.1:8444/vincular");
                Apoyo.Esperar(() => !aviso.Visible && Apoyo.Campo<string>(v, "estadoVinculacion") == "conectado", 30000, "vinculado");
                // A navigation away from WhatsApp Web is cancelled, and the session stays in view.
                object web = Apoyo.Campo<Control>(v, "navegadorWeb");
                // Navigate is found by name and by its one argument on the window's CoreWebView2.
                Apoyo.Llamar(web.GetType().GetProperty("CoreWebView2").GetValue(web), "Navigate", "https://ejemplo.com/");
                Apoyo.Esperar(() => Apoyo.Campo<string>(v, "estadoVinculacion") == "conectado", 10000, "sesión tras el enlace");
                Assert.False(Apoyo.Campo<Control>(v, "vistaConexion").Visible);
            }
            finally
            {
                // The window closes before the variable is restored and the server is killed.
                Apoyo.Cerrar(v);
                Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", anterior);
                whatsapp.Kill(); whatsapp.Dispose();
            }
        }
    }
}
