/*
 * Builds the main window's layout around the existing content grid: a four-column shell holding a
 * collapsed icon rail, a project side panel, a drag splitter and the content, then restyles the
 * grid's buttons, message editor and table. Preferences (theme, collapsed state, panel width,
 * pinned projects, active project) are read from XML before the columns are built, because plegada
 * and anchoLateral size them, and are written back on toggle, splitter release and close, except
 * in preview render mode. AplicarTema sets the palette fields from EsOscuro, then Pintar walks the
 * control tree assigning colors by each control's Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MultienviosPortable
{
    public partial class Ventana : Form
    {
        /// <summary>
        /// Expects contenido to already sit in the form's Controls, with a Label at cell (0,0), a
        /// TableLayoutPanel at (0,2) and at least five rows, since it reads and rewrites those
        /// cells and RowStyles 0 to 4.
        /// </summary>
        private void InicializarComercial(TableLayoutPanel contenido)
        {
            Text = "Code MWSP · SANDBOX";
            var area = Screen.PrimaryScreen.WorkingArea;
            // Outside render mode the size is capped by the working area, e.g. a 1366x728 area
            // gives min(1440,1346)=1346 by min(860,718)=718.
            Size = VistaProducto.Render ? new Size(1440, 900) : new Size(Math.Min(1440, area.Width - 20), Math.Min(860, area.Height - 10));
            MinimumSize = new Size(1160, 740);
            // The active project is chosen in rising priority: the default campaign, then
            // Mi-lista.mwp in baseDir if present, then the stored project from LeerPreferencias if
            // it exists in ProyectosDir.
            proyectoActivo = Path.Combine(ProyectosDir, "Mi primera campaña.mwp");
            if (File.Exists(Path.Combine(baseDir, "Mi-lista.mwp"))) proyectoActivo = Path.Combine(baseDir, "Mi-lista.mwp");
            LeerPreferencias();
            // VistaProducto settings are applied after LeerPreferencias, so they override the
            // stored theme, collapsed state and width.
            if (VistaProducto.Tema != "") tema = VistaProducto.Tema;
            if (VistaProducto.Compacta == "compacto" || VistaProducto.Compacta == "hover") plegada = true;
            if (VistaProducto.Compacta == "ancho-min") anchoLateral = 240;
            if (VistaProducto.Compacta == "ancho-max") anchoLateral = 360;
            licencias = VistaProducto.Render ? new MotorLicencias(baseDir, Path.Combine(baseDir, ".Datos", "VistaPrevia"), "PREVIEW", "PREVIEW", null) : new MotorLicencias(baseDir, null, null, null, null);
            // contenido is taken off the form here and added back as the shell's fourth column
            // further down.
            Controls.Remove(contenido);
            // Column widths must match ActualizarPanel: 0 is the 58 px rail (collapsed only), 1
            // the side panel at anchoLateral and 2 the 6 px splitter (both expanded only), 3 takes
            // the rest.
            shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, plegada ? 58 : 0));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, plegada ? 0 : anchoLateral));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, plegada ? 0 : 6));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(shell);
            rail = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 12, 8, 12), Tag = "lateral", Visible = plegada };
            shell.Controls.Add(rail, 0, 0);
            emblema = new MarcaPlegable { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(42, 42), Location = new Point(7, 5), Cursor = Cursors.Hand };
            emblema.Click += (_, __) => AlternarPanel();
            rail.Controls.Add(emblema);
            ayuda.SetToolTip(emblema, "Mostrar proyectos · Ctrl+Shift+S");
            // Created here but placed in the project header further down; its position is set by
            // the header's SizeChanged handler.
            mostrar = new BotonPanel { Text = "", Size = new Size(30, 30), AutoSize = false, Padding = Padding.Empty, Tag = "fantasma", Anchor = AnchorStyles.Top | AnchorStyles.Right };
            mostrar.Click += (_, __) => AlternarPanel();
            ayuda.SetToolTip(mostrar, "Ocultar proyectos · Ctrl+Shift+S");
            var nuevoRail = new BotonIcono { Tipo = "nuevo", Text = "", AutoSize = false, Tag = "fantasma", Padding = Padding.Empty };
            nuevoRail.SetBounds(9, 59, 38, 36);
            nuevoRail.Click += (_, __) => NuevoProyecto();
            rail.Controls.Add(nuevoRail);
            ayuda.SetToolTip(nuevoRail, "Nuevo proyecto");
            controlesShell.Add(nuevoRail);
            var buscarRail = new BotonIcono { Tipo = "buscar", Text = "", AutoSize = false, Tag = "fantasma", Padding = Padding.Empty };
            buscarRail.SetBounds(9, 103, 38, 36);
            buscarRail.Click += (_, __) => BuscarProyectos();
            rail.Controls.Add(buscarRail);
            ayuda.SetToolTip(buscarRail, "Buscar proyectos · Ctrl+K");
            controlesShell.Add(buscarRail);
            lateral = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 20, 16, 16), Tag = "lateral", Visible = !plegada };
            shell.Controls.Add(lateral, 1, 0);
            separador = new Panel {
                Dock = DockStyle.Fill,
                Cursor = Cursors.VSplit,
                Visible = !plegada,
                Margin = Padding.Empty
            };
            shell.Controls.Add(separador, 2, 0);
            ayuda.SetToolTip(separador, "Arrastra para ajustar el ancho de proyectos");
            // Only the left button starts a drag; the starting screen X and width are kept so each
            // move is measured from the press, and Capture keeps MouseMove arriving when the
            // pointer leaves the 6 px splitter.
            separador.MouseDown += (_, e) => {
                if (e.Button != MouseButtons.Left) return;
                arrastrandoLateral = true;
                inicioArrastre = Cursor.Position.X;
                anchoArrastre = anchoLateral;
                separador.Capture = true;
            };
            separador.MouseMove += (_, __) => {
                if (!arrastrandoLateral) return;
                // New width is the start width plus the cursor's travel, e.g. start 300, pressed
                // at X=500, now at 540, gives 340 before AnchoPanel.Acotar limits it against the
                // client width.
                anchoLateral = AnchoPanel.Acotar(anchoArrastre + Cursor.Position.X - inicioArrastre, ClientSize.Width);
                ActualizarPanel();
            };
            // Preferences are saved once when the button is released rather than on every move.
            separador.MouseUp += (_, __) => {
                arrastrandoLateral = false;
                separador.Capture = false;
                GuardarPreferencias();
            };
            // Shrinking the window re-clamps the side panel width so it stays within what
            // AnchoPanel.Acotar allows for the new client width.
            SizeChanged += (_, __) => {
                if (shell == null) return;
                anchoLateral = AnchoPanel.Acotar(anchoLateral, ClientSize.Width);
                ActualizarPanel();
            };
            InstalarPerfil();

            var cabecera = new Panel { Dock = DockStyle.Top, Height = 88, Tag = "lateral" };
            cabeceraProyectos = cabecera;
            marca = new Label { Text = "Code MWSP", Font = Tipografia.Crear(10, FontStyle.Bold), Location = new Point(0, 0), Size = new Size(130, 32) };
            cabecera.Controls.Add(marca);
            cabecera.Controls.Add(mostrar);
            lupa = new BotonIcono { Tipo = "buscar", Text = "", AutoSize = false, Tag = "fantasma", Padding = Padding.Empty, Size = new Size(30, 30), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            lupa.Click += (_, __) => BuscarProyectos();
            cabecera.Controls.Add(lupa);
            ayuda.SetToolTip(lupa, "Buscar proyectos · Ctrl+K");
            controlesShell.Add(lupa);
            // The search box starts hidden at Top 39, under the brand row, and spans the header
            // width set by the header's SizeChanged handler.
            zonaBuscar = new Panel { Tag = "editor", Height = 32, Visible = false, Padding = new Padding(8, 5, 8, 4), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            zonaBuscar.Top = 39;
            filtroProyectos = new TextoRendalia { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = Tipografia.Crear(9.5f) };
            filtroProyectos.AccessibleName = "Buscar proyectos";
            // Each edit clears firmaProyectos and refreshes the list; Escape closes the search and
            // suppresses the key so it goes no further.
            filtroProyectos.TextChanged += (_, __) => { firmaProyectos = ""; RefrescarProyectos(); };
            filtroProyectos.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { CerrarBusqueda(); e.SuppressKeyPress = true; } };
            zonaBuscar.Controls.Add(filtroProyectos);
            cabecera.Controls.Add(zonaBuscar);
            // Lays the header out from its right edge: mostrar at width-30, lupa at width-66, and
            // the brand label keeps what is left after 78 px, never under 70; e.g. width 328 puts
            // mostrar at 298, lupa at 262 and the label at 250.
            cabecera.SizeChanged += (_, __) => { mostrar.Location = new Point(cabecera.ClientSize.Width - 30, 0); lupa.Location = new Point(cabecera.ClientSize.Width - 66, 0); marca.Width = Math.Max(70, cabecera.ClientSize.Width - 78); zonaBuscar.Width = cabecera.ClientSize.Width; };
            var nuevoBoton = new BotonTextoIcono { Tipo = "nuevo", Text = "Nuevo proyecto", AutoSize = false, Height = 36, Dock = DockStyle.Bottom, Tag = "fantasma", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(32, 0, 8, 0), Font = Tipografia.Crear(9.5f) };
            nuevoBoton.Click += (_, __) => NuevoProyecto();
            cabecera.Controls.Add(nuevoBoton);
            controlesShell.Add(nuevoBoton);
            lateral.Controls.Add(cabecera);
            listaProyectos = new ListaVertical { Dock = DockStyle.Fill, Tag = "lateral" };
            lateral.Controls.Add(listaProyectos);
            // Docking is done from the back of the z-order, so bringing the Fill list to the front
            // lets the Top-docked header claim its 88 px first.
            listaProyectos.BringToFront();
            contenido.Padding = new Padding(26, 18, 26, 14);
            shell.Controls.Add(contenido, 3, 0);
            tituloProyecto = contenido.GetControlFromPosition(0, 0) as Label;
            tituloProyecto.Font = Tipografia.Crear(18);
            contenido.RowStyles[0].Height = 62;
            nuevo.Text = "Pegar números";
            adjuntar.Text = "Imagen para todos";
            guardar.Text = "Exportar proyecto";
            importar.Text = "Importar";
            reset.Text = "Reintentar";
            // Widths pair by position with the button array below: nuevo 124, adjuntar 142,
            // guardar 140, importar 82, reset 92; both arrays must keep the same length and order.
            var anchos = new[] { 124, 142, 140, 82, 92 };
            int i = 0;
            foreach (var b in new[] { nuevo, adjuntar, guardar, importar, reset })
            {
                b.AutoSize = false; b.Size = new Size(anchos[i++], 32); b.Tag = "fantasma"; b.Padding = new Padding(7, 0, 7, 0); b.Font = Tipografia.Crear(9.5f);
            }
            // Row 3's old control is taken out and hidden, and a footer with the country code
            // field and the settings button is put in its place.
            var antiguoCampaña = contenido.GetControlFromPosition(0, 3);
            contenido.Controls.Remove(antiguoCampaña);
            antiguoCampaña.Visible = false;
            var accionesPie = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            accionesPie.Controls.Add(new Label { Text = "Código país", AutoSize = true, Margin = new Padding(0, 6, 12, 0) });
            pais.Width = 70; pais.Margin = new Padding(0, 0, 18, 0);
            accionesPie.Controls.Add(pais);
            var configurar = Boton("Configuración de envío", (_, __) => Ajustes());
            accionesPie.Controls.Add(configurar);
            controlesShell.Add(configurar);
            contenido.Controls.Add(accionesPie, 0, 3);
            contenido.RowStyles[3].Height = 48;
            configurar.Tag = "fantasma"; configurar.Padding = new Padding(7, 0, 7, 0); configurar.Height = 32;
            contenido.RowStyles[2].Height = 112;
            contenido.RowStyles[4].Height = 28;
            // The message box loses its border and is moved into a padded "editor" panel at column
            // 0, row 1 of the nested row, so the frame supplies the surface color and spacing.
            var fila = contenido.GetControlFromPosition(0, 2) as TableLayoutPanel;
            fila.Controls.Remove(mensajeComun);
            var mensajeMarco = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 9, 12, 9), Tag = "editor" };
            mensajeComun.BorderStyle = BorderStyle.None;
            mensajeMarco.Controls.Add(mensajeComun);
            fila.Controls.Add(mensajeMarco, 0, 1);
            AfinarCompositor(fila, contenido);
            iniciar.Text = "Iniciar envíos"; iniciar.Tag = "principal"; iniciar.Font = Tipografia.Crear(10, FontStyle.Bold);
            simular.Text = "Validar lista";
            // These widths are replaced after the table is wrapped in TablaConScroll; the second
            // set below is the one that remains.
            tabla.Columns[0].Width = 48; tabla.Columns[1].Width = 153; tabla.Columns[2].Width = 180; tabla.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; tabla.Columns[3].MinimumWidth = 180; tabla.Columns[4].Width = 180;
            tabla.ColumnHeadersHeight = 39; tabla.RowTemplate.Height = 32; tabla.CellBorderStyle = DataGridViewCellBorderStyle.Single; tabla.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None; tabla.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            contenido.Controls.Remove(tabla);
            contenido.Controls.Add(new TablaConScroll(tabla) { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 5);
            tabla.Columns[0].Width = 44; tabla.Columns[1].Width = 140; tabla.Columns[2].Width = 155; tabla.Columns[3].MinimumWidth = 140; tabla.Columns[4].Width = 145;
            // Column 0 is frozen, read-only and fixed in width, so it stays visible when the grid
            // scrolls sideways.
            tabla.Columns[0].Resizable = DataGridViewTriState.False; tabla.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None; tabla.Columns[0].ReadOnly = true; tabla.Columns[0].Frozen = true;
            tabla.AllowUserToResizeRows = false; tabla.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing; tabla.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            tabla.DefaultCellStyle.WrapMode = DataGridViewTriState.False; tabla.RowTemplate.Height = 32; tabla.RowTemplate.MinimumHeight = 32;
            // RowIndex is checked against filas so header cells (-1) and rows without a backing
            // entry get no tooltip; columns 2, 3 and 4 show the image name, message and status,
            // others nothing.
            tabla.CellToolTipTextNeeded += (sender, e) => { if (e.RowIndex >= 0 && e.RowIndex < filas.Count) e.ToolTipText = e.ColumnIndex == 2 ? NombreImagen(filas[e.RowIndex].Archivo) : e.ColumnIndex == 3 ? filas[e.RowIndex].Mensaje : e.ColumnIndex == 4 ? filas[e.RowIndex].Estado : ""; };
            InstalarWhatsAppWeb(contenido);
            // Controls added before this point are colored by AplicarTema's tree walk, so
            // InstalarWhatsAppWeb must run first.
            AplicarTema();
            RefrescarProyectos();
            ActualizarLicencia();
            PrepararActivacionWeb();
            HandleCreated += (_, __) => AplicarMarco();
            if (!VistaProducto.Render)
            {
                // SystemEvents is static and keeps its subscribers alive, so the handler is
                // detached when the form closes.
                Microsoft.Win32.SystemEvents.UserPreferenceChanged += CambioTemaWindows;
                FormClosed += (_, __) => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= CambioTemaWindows;
            }
            FormClosed += (_, __) => GuardarPreferencias();
        }
        /// <summary>
        /// Flips between rail and side panel and saves the new state at once.
        /// </summary>
        private void AlternarPanel()
        {
            plegada = !plegada;
            ActualizarPanel();
            GuardarPreferencias();
        }
        /// <summary>
        /// Returns early until the shell and all three side columns exist; the width is re-clamped
        /// and column changes are made under SuspendLayout so the shell lays out once, then the
        /// project list redistributes for its new size.
        /// </summary>
        private void ActualizarPanel()
        {
            if (shell == null || rail == null || lateral == null || separador == null) return;
            anchoLateral = AnchoPanel.Acotar(anchoLateral, ClientSize.Width);
            shell.SuspendLayout();
            shell.ColumnStyles[0].Width = plegada ? 58 : 0;
            shell.ColumnStyles[1].Width = plegada ? 0 : anchoLateral;
            shell.ColumnStyles[2].Width = plegada ? 0 : 6;
            rail.Visible = plegada;
            lateral.Visible = separador.Visible = !plegada;
            shell.ResumeLayout(true);
            if (listaProyectos != null) listaProyectos.Distribuir();
        }
        /// <summary>
        /// Handled at form level so the shortcuts work whichever child has focus; returning true
        /// consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message m, Keys key)
        {
            if (key == (Keys.K | Keys.Control)) { BuscarProyectos(); return true; }
            if (key == (Keys.S | Keys.Control | Keys.Shift)) { AlternarPanel(); return true; }
            return base.ProcessCmdKey(ref m, key);
        }
        /// <summary>
        /// A missing file leaves the defaults; any error is swallowed, so values read before the
        /// failing element are kept.
        /// </summary>
        private void LeerPreferencias()
        {
            try
            {
                if (!File.Exists(PreferenciasPath)) return;
                var d = XDocument.Load(PreferenciasPath).Root;
                var fija = d.Element("Fijados") == null ? Enumerable.Empty<XElement>() : d.Element("Fijados").Elements("Proyecto");
                // Pinned entries are kept only when they are bare file names, so an entry with a
                // directory part is skipped.
                foreach (var e in fija) { var name = e.Value; if (Path.GetFileName(name) == name) fijados.Add(name); }
                string t = (string)d.Element("Tema");
                // A Tema value other than Claro, Oscuro or Sistema, or a missing element, leaves
                // the current theme.
                if (new[] { "Claro", "Oscuro", "Sistema" }.Contains(t)) tema = t;
                // Anything other than "1", including a missing element, means expanded.
                plegada = (string)d.Element("Plegada") == "1";
                int ancho; string proyecto;
                if (int.TryParse((string)d.Element("AnchoPanel"), out ancho)) anchoLateral = AnchoPanel.Acotar(ancho, ClientSize.Width);
                proyecto = (string)d.Element("Proyecto");
                // The stored project is used only when it is a bare name of a file that exists in
                // ProyectosDir; otherwise the earlier choice stays.
                if (!string.IsNullOrWhiteSpace(proyecto) && Path.GetFileName(proyecto) == proyecto && File.Exists(Path.Combine(ProyectosDir, proyecto))) proyectoActivo = Path.Combine(ProyectosDir, proyecto);
            }
            catch { }
        }
        /// <summary>
        /// Nothing is written in render mode; errors while creating the folder or saving are
        /// swallowed.
        /// </summary>
        private void GuardarPreferencias()
        {
            if (VistaProducto.Render) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferenciasPath));
                // Only the active project's file name is stored, so a project outside ProyectosDir
                // is ignored on the next read unless a file of that name exists there.
                new XDocument(new XElement("Preferencias",
                    new XElement("Tema", tema), new XElement("Plegada", plegada ? "1" : "0"),
                    new XElement("AnchoPanel", anchoLateral),
                    new XElement("Fijados", fijados.Select(n => new XElement("Proyecto", n))),
                    new XElement("Proyecto", Path.GetFileName(proyectoActivo)))).Save(PreferenciasPath);
            }
            catch { }
        }
        /// <summary>
        /// Oscuro and Claro are fixed; with Sistema the AppsUseLightTheme registry value decides,
        /// where a missing key or value (defaulting to 1) means light and 0 means dark.
        /// </summary>
        private bool EsOscuro()
        {
            if (tema != "Sistema") return tema == "Oscuro";
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize")) return k != null && Convert.ToInt32(k.GetValue("AppsUseLightTheme", 1)) == 0;
        }
        /// <summary>
        /// Paints recursively, parent before children, so a child inheriting its parent's BackColor
        /// gets the already updated color; reads the palette fields, so AplicarTema must set them
        /// first.
        /// </summary>
        private void Pintar(Control control)
        {
            Tipografia.Instalar(control);
            if (control is Form) { ScrollModerno.InstalarTextos(control); TematizarMarco((Form)control); }
            var oscuro = EsOscuro();
            control.ForeColor = texto;
            // Tag "lateral" gets the fixed sidebar color, "editor" the surface color, and
            // everything else copies its parent's background, or fondo when it has no parent.
            control.BackColor = Convert.ToString(control.Tag) == "lateral" ? (oscuro ? Color.FromArgb(24,25,27) : Color.FromArgb(218,230,239)) : Convert.ToString(control.Tag) == "editor" ? superficie : (control.Parent != null ? control.Parent.BackColor : fondo);
            if (Convert.ToString(control.Tag) == "suave") control.ForeColor = suave;
            var b = control as Button;
            if (b != null)
            {
                b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
                // "principal" buttons are green with white text, "fantasma" buttons blend into
                // their parent, and untagged buttons use the surface color.
                b.BackColor = Convert.ToString(b.Tag) == "principal" ? Color.FromArgb(0,128,104) : (Convert.ToString(b.Tag) == "fantasma" && b.Parent != null ? b.Parent.BackColor : superficie);
                b.ForeColor = Convert.ToString(b.Tag) == "principal" ? Color.White : texto;
                b.FlatAppearance.MouseOverBackColor = oscuro ? Color.FromArgb(61,64,68) : Color.FromArgb(221,228,232);
                b.FlatAppearance.MouseDownBackColor = oscuro ? Color.FromArgb(73,77,82) : Color.FromArgb(208,220,223);
            }
            if (control is TextBoxBase || control is ComboBox || control is NumericUpDown) { control.BackColor = superficie; control.ForeColor = texto; }
            var fila = control as FilaProyecto;
            if (fila != null) { fila.Oscuro = oscuro; fila.Invalidate(); }
            // The table is not walked; AplicarTema styles its cells and headers directly.
            if (control is DataGridView) return;
            foreach (Control c in control.Controls) Pintar(c);
        }
        private void AplicarTema()
        {
            var oscuro = EsOscuro();
            // Sets the shared palette fields; every later call in this method, and Pintar, read
            // them.
            fondo = oscuro ? Color.FromArgb(32,33,35) : Color.FromArgb(232,240,246); superficie = oscuro ? Color.FromArgb(44,46,49) : Color.FromArgb(247,250,253); texto = oscuro ? Color.FromArgb(235,236,238) : Color.FromArgb(24,37,49); borde = oscuro ? Color.FromArgb(61,64,68) : Color.FromArgb(183,202,216); suave = oscuro ? Color.FromArgb(153,158,166) : Color.FromArgb(70,89,106);
            Pintar(this); BackColor = fondo;
            shell.BackColor = fondo; Pintar(shell);
            tabla.BackgroundColor = superficie; tabla.GridColor = oscuro ? Color.FromArgb(82,89,98) : Color.FromArgb(156,179,197);
            tabla.DefaultCellStyle.BackColor = superficie; tabla.DefaultCellStyle.ForeColor = texto; tabla.DefaultCellStyle.Font = Tipografia.Crear(10); tabla.DefaultCellStyle.SelectionBackColor = oscuro ? Color.FromArgb(26,91,79) : Color.FromArgb(205,234,225); tabla.DefaultCellStyle.SelectionForeColor = texto;
            tabla.ColumnHeadersDefaultCellStyle.BackColor = oscuro ? Color.FromArgb(39,41,44) : Color.FromArgb(208,224,235); tabla.ColumnHeadersDefaultCellStyle.ForeColor = suave; tabla.ColumnHeadersDefaultCellStyle.Font = Tipografia.Crear(9, FontStyle.Bold);
            tabla.RowHeadersDefaultCellStyle.BackColor = superficie; tabla.RowHeadersDefaultCellStyle.ForeColor = suave; tabla.RowHeadersDefaultCellStyle.SelectionBackColor = oscuro ? Color.FromArgb(26,91,79) : Color.FromArgb(205,234,225);
            origen.ForeColor = suave; estado.ForeColor = suave; marca.ForeColor = texto;
            resumen.ForeColor = suave;
            var nombreIcono = oscuro ? "RENDALIA.oscuro.ico" : "RENDALIA.claro.ico";
            // The icon is cloned and the emblem copied into a new Bitmap so the resource streams
            // can be disposed; an image from Image.FromStream needs its stream kept open. The old
            // emblem image is disposed only after the new one is in place.
            using (var stream = typeof(Ventana).Assembly.GetManifestResourceStream(nombreIcono))
            using (var original = new Icon(stream)) Icon = (Icon)original.Clone();
            var nombreEmblema = oscuro ? "RENDALIA.oscuro.png" : "RENDALIA.claro.png";
            if (emblema != null) using (var stream = typeof(Ventana).Assembly.GetManifestResourceStream(nombreEmblema))
            using (var original = Image.FromStream(stream)) { var vieja = emblema.Image; emblema.Image = new Bitmap(original); if (vieja != null) vieja.Dispose(); }
            // Highlights the theme button whose Name equals the current tema.
            foreach (var b in botonesTema) if (b.Name == tema) { b.BackColor = oscuro ? Color.FromArgb(57,65,65) : Color.FromArgb(212,229,225); b.ForeColor = oscuro ? Color.FromArgb(130,222,197) : Color.FromArgb(0,100,78); }
            ColorearPulido();
            ColorearConexion();
            ColorearAvisoVinculacion();
            AfinarContraste();
            AplicarMarco();
            Invalidate(true);
        }

        /// <summary>
        /// marcos.Add is true only the first time a form is seen, so each form gets its
        /// HandleCreated and Disposed handlers once; disposal removes it from the set.
        /// </summary>
        private void TematizarMarco(Form form)
        {
            if (marcos.Add(form)) {
                form.HandleCreated += (_, __) => AplicarMarco(form);
                form.Disposed += (_, __) => marcos.Remove(form);
            }
            AplicarMarco(form);
        }

        /// <summary>
        /// Parameterless overload used by this form's HandleCreated handler and at the end of
        /// AplicarTema.
        /// </summary>
        private void AplicarMarco()
        {
            AplicarMarco(this);
        }
    }
}
