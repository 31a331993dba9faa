/*
 * This code sends saved campaign projects to an archive or the local trash, and embeds WhatsApp
 * Web next to the editing panel. InstalarWhatsAppWeb rebuilds the form's layout as a fixed split:
 * the existing content on the left, a web area on the right. It also restyles the toolbar and the
 * table's compact status column. IniciarWeb creates a WebView2 that keeps its session in a
 * per-install folder under the local application data folder. It only lets the view navigate to
 * WhatsApp Web over HTTPS. VerificarWeb runs interface self-checks on that setup and on the theme,
 * then puts the original theme back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace MultienviosPortable {
    public partial class Ventana : Form {
        /// <summary>
        /// Does nothing while activo is set. When the moved file is the open project, it is saved
        /// first so recent edits travel with it. The first remaining project is then loaded, or a
        /// new empty campaign is created if none is left.
        /// </summary>
        void MoverProyecto(string path, bool papelera) {
            if (activo) return;
            if (papelera && MessageBox.Show(this, "¿Enviar «" + Path.GetFileNameWithoutExtension(path) + "» a la papelera local?", "Enviar a la papelera", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            bool actual = path == proyectoActivo;
            if (actual) GuardarAutomatico();
            ArchivosProyecto.Mover(path, papelera ? Path.Combine(ProyectosDir, "Papelera") : ArchivoProyectos);
            // The pinned set is keyed by bare file name, so the entry is dropped to keep it from
            // pointing at a moved file.
            fijados.Remove(Path.GetFileName(path));
            if (actual) {
                // Uses the default string ordering of full paths, so the alphabetically first .mwp
                // file in ProyectosDir becomes active.
                string siguiente = Directory.GetFiles(ProyectosDir, "*.mwp").OrderBy(p => p).FirstOrDefault();
                if (siguiente != null) {
                    proyectoActivo = siguiente;
                    Cargar(siguiente);
                } else {
                    // The cargando flag stays true while rows, message and attachment are reset,
                    // and is cleared before the new file is autosaved.
                    cargando = true; filas.Clear(); mensajeComun.Text = ""; imagenComun = ""; imagenElegida.Text = "Sin adjunto";
                    proyectoActivo = ArchivosProyecto.Libre(ProyectosDir, "Nueva campaña");
                    inicio.Value = 2; Edicion.Asegurar(filas, 30); cargando = false; GuardarAutomatico();
                    Actualizar();
                }
            }
            firmaProyectos = ""; RefrescarProyectos(); GuardarPreferencias();
            estado.Text = papelera ? "Proyecto enviado a la papelera local." : "Proyecto archivado. Puedes restaurarlo desde Ver archivados.";
        }
        /// <summary>
        /// Takes the content panel out of shell column 3, row 0, and puts a SplitContainer in that
        /// cell. The panel goes on its left side and the web area on its right. A placeholder label
        /// shows until the browser replaces it.
        /// </summary>
        void InstalarWhatsAppWeb(TableLayoutPanel contenido) {
            shell.Controls.Remove(contenido);
            navegadorDivisor = new SplitContainer { Dock = DockStyle.Fill, Margin = Padding.Empty, SplitterWidth = 6, IsSplitterFixed = true, Panel1MinSize = 0, Panel2MinSize = 0 };
            shell.Controls.Add(navegadorDivisor, 3, 0);
            navegadorDivisor.Panel1.Controls.Add(contenido);
            zonaWeb = new Panel { Dock = DockStyle.Fill, Padding = Padding.Empty, Margin = Padding.Empty };
            navegadorDivisor.Panel2.Controls.Add(zonaWeb);
            estadoWeb = new Label { Dock = DockStyle.Fill, Text = "Conectando con WhatsApp Web…", TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(18) };
            zonaWeb.Controls.Add(estadoWeb);
            InstalarConexionWeb(contenido);
            navegadorDivisor.SizeChanged += delegate { AjustarVistaFija(); };
            guardar.Text = "Exportar";
            contenido.Padding = new Padding(17, 18, 17, 12);
            origen.Text = "Ctrl+V pegar · Ctrl+D repetir · Arrastra para copiar";
            // The widths follow the button order below. adjuntar gets width 0, so it takes no room
            // in the toolbar row.
            int[] widths = new[] { 128, 0, 92, 90, 100 }; int idx = 0;
            foreach (Button b in new[] { nuevo, adjuntar, guardar, importar, reset }) { b.Width = widths[idx++]; b.Margin = new Padding(0, 0, 3, 0); b.Padding = new Padding(4, 0, 4, 0); b.Font = Tipografia.Crear(9.5f, System.Drawing.FontStyle.Regular); }
            foreach (Button b in new[] { iniciar, simular, pausar, detener }) {
                b.AutoSize = false; b.Width = b == iniciar ? 116 : b == simular ? 106 : b == pausar ? 82 : 86; b.Margin = new Padding(0, 0, 5, 0); b.Padding = new Padding(3, 0, 3, 0); b.Font = Tipografia.Crear(9.5f, b == iniciar ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
            }
            pausar.Text = "Pausar"; detener.Text = "Detener";
            ayuda.SetToolTip(pausar, "Pausar o continuar · F8"); ayuda.SetToolTip(detener, "Detener lote · F9 o Esc");
            tabla.Columns[2].HeaderText = "Adjunto";
            // Assumes the action buttons are a FlowLayoutPanel at column 0, row 6; any other
            // control there makes this cast throw.
            FlowLayoutPanel acciones = (FlowLayoutPanel)contenido.GetControlFromPosition(0, 6);
            // Wrapping with a break after detener puts resumen on its own line. The taller row 6
            // leaves room for both lines.
            acciones.WrapContents = true; acciones.SetFlowBreak(detener, true); resumen.Margin = new Padding(0, 6, 0, 0);
            contenido.RowStyles[6].Height = 100f;
            tabla.Columns[0].Width = 38; tabla.Columns[1].Width = 112; tabla.Columns[2].Width = 112; tabla.Columns[3].MinimumWidth = 70;
            // Column 4 turns into a fixed 30-pixel indicator whose cells PintarIndicador draws as
            // a dot, not text.
            tabla.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; tabla.Columns[4].Width = 30; tabla.Columns[4].MinimumWidth = 30; tabla.Columns[4].Resizable = DataGridViewTriState.False; tabla.Columns[4].HeaderText = ""; tabla.Columns[4].ToolTipText = "Estado: gris pendiente · verde procesado · ámbar revisar. Procesado no confirma entrega.";
            tabla.CellPainting += PintarIndicador;
            InstalarAvisoVinculacion(contenido);
            // Shown applies the split again because AjustarVistaFija does nothing until the
            // divider is at least 10 pixels wide. Closing the form disposes the browser if it was
            // created.
            plegada = true; ActualizarPanel(); AjustarVistaFija(); Shown += delegate { AjustarVistaFija(); PedirCuenta(); }; FormClosed += delegate { if (navegadorWeb != null) navegadorWeb.Dispose(); };
        }
        /// <summary>
        /// Gives the left panel 42% of the width: for a width of 1000, SplitterDistance is 420 and
        /// the rest, minus the 6-pixel splitter, goes to the web view.
        /// </summary>
        void AjustarVistaFija() { if (navegadorDivisor == null || navegadorDivisor.Width < 10) return; navegadorDivisor.SplitterDistance = Math.Max(0, (int)(navegadorDivisor.Width * 0.42)); }
        /// <summary>
        /// Exactly "Procesado" is green. Any text starting with "Revisar" or "Error" is amber.
        /// Everything else, including an empty value, is gray.
        /// </summary>
        static Color ColorIndicador(string state) { return state == "Procesado" ? Color.FromArgb(35, 196, 123) : state.StartsWith("Revisar") || state.StartsWith("Error") ? Color.FromArgb(224, 163, 57) : Color.FromArgb(116, 126, 135); }
        void PintarIndicador(object sender, DataGridViewCellPaintingEventArgs e) {
            // Draws only the background, border and selection so the state text never shows.
            // Handled is set at the end to stop the default cell painting.
            if (e.ColumnIndex != 4 || e.RowIndex < 0) return; e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
            string state = Convert.ToString(e.Value); Color c = ColorIndicador(state);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Centers a 9-pixel dot; in a 30×22 cell at the origin, x is 10 and y is 6. The
            // 15-pixel halo drawn 3 pixels up and left shares the dot's center.
            int x = e.CellBounds.X + (e.CellBounds.Width - 9) / 2, y = e.CellBounds.Y + (e.CellBounds.Height - 9) / 2;
            if (state == "Procesado") { using (SolidBrush halo = new SolidBrush(Color.FromArgb(45, c))) e.Graphics.FillEllipse(halo, x - 3, y - 3, 15, 15); }
            using (SolidBrush b = new SolidBrush(c)) e.Graphics.FillEllipse(b, x, y, 9, 9);
            e.Handled = true;
        }
        /// <summary>
        /// Requires an absolute https URI whose host equals web.whatsapp.com, ignoring case. Plain
        /// http and look-alike hosts such as web.whatsapp.com.ejemplo.com fail.
        /// </summary>
        static bool DestinoWhatsApp(string address) { Uri uri; return Uri.TryCreate(address, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host.Equals("web.whatsapp.com", StringComparison.OrdinalIgnoreCase); }
        string PerfilNavegador() {
            // Hashes the upper-cased full path of baseDir and keeps 24 hex characters. Each
            // install location gets its own browser profile, and differences in path case map to
            // the same folder.
            string huella; using (SHA256 sha = SHA256.Create()) huella = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(baseDir).ToUpperInvariant()))).Replace("-", "").Substring(0, 24);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultienviosWSP", "Navegador", huella);
        }
        async void IniciarWeb() {
            // A failed license sync is swallowed so the browser still starts.
            try { await SincronizarLicenciaWeb(); } catch { }
            // Any failure while creating or setting up the WebView2, such as a missing runtime, is
            // shown in the placeholder label along with the exception message.
            try {
                navegadorWeb = new WebView2 { Dock = DockStyle.Fill, AllowExternalDrop = false, DefaultBackgroundColor = tema == "Oscuro" ? Color.FromArgb(18, 38, 58): Color.White };
                zonaWeb.Controls.Add(navegadorWeb); navegadorWeb.BringToFront();
                // A null browser folder lets WebView2 use its installed runtime; user data goes to
                // the per-install profile folder.
                await navegadorWeb.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, PerfilNavegador()));
                var settings = navegadorWeb.CoreWebView2.Settings;
                settings.IsBuiltInErrorPageEnabled = false; settings.IsStatusBarEnabled = false; settings.AreDefaultContextMenusEnabled = false;
                settings.AreHostObjectsAllowed = false; settings.AreDevToolsEnabled = false;
                // Every permission request the page makes is refused.
                navegadorWeb.CoreWebView2.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
                // Each navigation shows the loading state and starts the connection watch timer.
                // Anything other than WhatsApp Web or about:blank is cancelled with a tooltip.
                navegadorWeb.CoreWebView2.NavigationStarting += (s, e) => { MostrarEstadoVinculacion("cargando"); vigilanciaConexion.Start(); if (!DestinoWhatsApp(e.Uri) && e.Uri != "about:blank") { e.Cancel = true; ayuda.Show("Abre ese enlace desde tu navegador habitual.", this, 3000); } };
                // Popups and new windows are always suppressed rather than opened.
                navegadorWeb.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; ayuda.Show("Abre ese enlace desde tu navegador habitual.", this, 3000); };
                navegadorWeb.CoreWebView2.NavigationCompleted += (s, e) => {
                    vigilanciaConexion.Stop();
                    // Cancelled navigations, including those blocked by the filter above, are not
                    // reported as a lost connection.
                    if (e.IsSuccess) { vistaConexion.Visible = false; navegadorWeb.Visible = true; navegadorWeb.BringToFront(); revisarVinculacion.Start(); }
                    else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) MostrarConexion("No hay conexión a Internet.\nRevisa tu conexión y vuelve a intentarlo.");
                };
                navegadorWeb.Source = new Uri("https://web.whatsapp.com/");
            } catch (Exception ex) { estadoWeb.Text = "WhatsApp Web necesita WebView2.\n" + ex.Message; }
        }
        /// <summary>
        /// Runs the license checks on a thread-pool thread so the UI stays responsive. The purchase
        /// result is discarded, and revisar also refreshes the web license state.
        /// </summary>
        async Task SincronizarLicenciaWeb(bool revisar = false) { await Task.Run(() => { bool comprada = licencias.RevisarCompraWeb(); if (revisar) licencias.RevisarEstadoWeb(); return comprada; }); }
        void AfinarContraste() { bool oscuro = EsOscuro(); tabla.AlternatingRowsDefaultCellStyle.BackColor = oscuro ? superficie : Color.FromArgb(232, 240, 245); }
        /// <summary>
        /// Appends pass/fail entries to result. It moves the splitter and switches the theme to
        /// Claro for its checks, then restores the previous theme.
        /// </summary>
        void VerificarWeb(List<string> result) {
            PruebasInterfaz.Check(DestinoWhatsApp("https://web.whatsapp.com/") && !DestinoWhatsApp("https://web.whatsapp.com.ejemplo.com/") && !DestinoWhatsApp("http://web.whatsapp.com/"), "Navegador restringe navegación a WhatsApp Web HTTPS", result);
            PruebasInterfaz.Check(!navegadorDivisor.Panel2Collapsed && navegadorDivisor.IsSplitterFixed && zonaWeb.Padding == Padding.Empty, "WhatsApp Web permanece visible sin franjas ni divisor arrastrable", result);
            PruebasInterfaz.Check(!PerfilNavegador().StartsWith(baseDir, StringComparison.OrdinalIgnoreCase), "Sesión web queda fuera de la carpeta portable", result);
            AjustarVistaFija();
            // Allows 2 pixels of slack because SplitterDistance is the truncated integer of the
            // 42% share.
            PruebasInterfaz.Check(Math.Abs(navegadorDivisor.SplitterDistance - navegadorDivisor.Width * 0.42) < 2, "Distribución fija reserva 58% del espacio para WhatsApp Web", result);
            PruebasInterfaz.Check(tabla.Columns[4].Width == 30 && ColorIndicador("Procesado").G > 150 && ColorIndicador("Pendiente") != ColorIndicador("Procesado"), "Estado compacto conserva diferencia entre procesado y pendiente", result);
            string temaOriginal = tema; tema = "Claro"; AplicarTema();
            PruebasInterfaz.Check(fondo.B != fondo.R && borde.R < 200 && suave.R < 90, "Modo claro con fondo celeste, bordes y texto secundario definidos", result);
            // Applying the same theme a second time must leave the message font size unchanged.
            float claroContador = mensajeComun.Font.Size; AplicarTema(); PruebasInterfaz.Check(mensajeComun.Font.Size == claroContador, "Cambiar tema no aumenta repetidamente el tamaño de la fuente", result);
            tema = temaOriginal; AplicarTema();
        }
    }
}
