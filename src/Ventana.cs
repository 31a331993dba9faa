/*
 * Main window of a bulk WhatsApp sender: it lays out a seven-row editor of contacts, shared
 * message, timing settings, hint or link notice, a grid bound to filas, and run controls, then
 * lets InicializarComercial reshape it. Edits, pastes and fills go through Edicion and schedule a
 * debounced autosave, while closing saves at once. An embedded WebView2 page is confined to
 * WhatsApp destinations by the navigation handlers, and after each successful load a 2.5-second
 * timer checks whether the page is linked. The resulting state swaps the hint label for a purple
 * notice in row 4. A separate 15-second timer polls the licence only while the form is visible and
 * no run is active.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace MultienviosPortable;

public partial class Ventana : Form
{
    /// <summary>
    /// Returns one of three strings. It returns 'conectado' when a chat list element exists. It
    /// returns 'vincular' when a QR element or a Spanish or English login text is found. Otherwise
    /// it returns 'cargando'. The connected test runs first, so it wins if both kinds of element
    /// are present, and a missing body is read as empty text.
    /// </summary>
    private const string ScriptVinculacion =
        "(function(){" +
        "if(document.querySelector('#pane-side')||document.querySelector('[data-testid=\"chat-list\"]'))return 'conectado';" +
        "if(document.querySelector('[data-ref]')||document.querySelector('[data-testid=\"qrcode\"]')||/Escanea para iniciar sesión|Escanea el código QR|Escanear código QR|Iniciar sesión con número de teléfono|Scan.*log in|Log into WhatsApp|Scan this QR/i.test(document.body?document.body.innerText:''))" +
        "return 'vincular';" +
        "return 'cargando';" +
        "})()";

    private System.Windows.Forms.Timer? relojLicenciaWeb;
    private bool consultandoWeb;
    private DateTime ultimoEstadoWeb;
    private System.Windows.Forms.Timer? revisarVinculacion;
    private SuperficieSuave? avisoVinculacion;
    private TableLayoutPanel? contenidoVinculacion;
    private bool revisandoVinculacion;
    /// <summary>
    /// Starts as a value that is none of the three script results, so the first state reported is
    /// never treated as a transition away from 'vincular'.
    /// </summary>
    private string estadoVinculacion = "desconocido";
    private TableLayoutPanel shell;
    private Panel lateral;
    private Panel rail;
    private Panel separador;
    private ListaVertical listaProyectos;
    private Label tituloProyecto;
    private Label plan;
    private Label marca;
    private Button mostrar;
    private PictureBox emblema;
    private int anchoLateral;
    private int inicioArrastre;
    private int anchoArrastre;
    private bool arrastrandoLateral;
    private MotorLicencias licencias;
    private string proyectoActivo;
    private string tema;
    private string firmaProyectos;
    private bool plegada;
    private List<Button> botonesTema;
    private List<Control> controlesShell;
    private Color fondo;
    private Color superficie;
    private Color texto;
    private Color borde;
    private Color suave;
    private readonly HashSet<Form> marcos;
    private System.Windows.Forms.Timer vigilanciaConexion;
    private Panel vistaConexion;
    private Label mensajeConexion;
    private PictureBox logoConexion;
    private Button recargarCabecera;
    private BindingList<Contacto> filas;
    private Hoja tabla;
    private TextBox mensajeComun;
    private Label imagenElegida;
    private string imagenComun;
    private List<Control> extras;
    private Dictionary<string, string> archivosCache;
    private System.Windows.Forms.Timer autoGuardar;
    private bool cargando;
    private ToolTip ayuda;
    private Label resumen;
    private Label estado;
    private Label origen;
    private ProgressBar progreso;
    private NumericUpDown inicio;
    private NumericUpDown chat;
    private NumericUpDown buscar;
    private NumericUpDown cargar;
    private NumericUpDown entre;
    private TextBox pais;
    private Button importar;
    private Button guardar;
    private Button adjuntar;
    private Button nuevo;
    private Button iniciar;
    private Button simular;
    private Button reset;
    private Button pausar;
    private Button detener;
    private CheckBox omitir;
    private CheckBox soloTexto;
    private bool activo;
    private bool pausa;
    private bool cancelar;
    private string sesion;
    private string log;
    private readonly string baseDir;
    private SuperficieSuave compositor;
    private PerfilLocal perfil;
    private PerfilLocal perfilRail;
    private ChipAdjunto chip;
    private BotonIcono masAdjunto;
    private Panel pieCompositor;
    private Panel cabeceraProyectos;
    private Panel zonaBuscar;
    private TextBox filtroProyectos;
    private Button lupa;
    private Button aplicarCompacto;
    private bool verArchivados;
    private bool verPapelera;
    private HashSet<string> fijados;
    private SplitContainer navegadorDivisor;
    private Panel zonaWeb;
    private WebView2 navegadorWeb;
    private Label estadoWeb;
    private bool iniciandoWeb;

    /// <summary>
    /// Win32 desktop window manager call that sets one attribute of a window handle; value is
    /// passed by reference with its size in bytes, and the int result is an HRESULT.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Skipped entirely when VistaProducto.Render is set. Each tick is async, and it skips the
    /// query while the form is disposed, hidden, or a run is active, so polling never competes with
    /// sending. The timer is stopped and disposed when the form closes.
    /// </summary>
    private void PrepararActivacionWeb()
    {
        if (VistaProducto.Render) return;
        relojLicenciaWeb = new System.Windows.Forms.Timer { Interval = 15000 };
        relojLicenciaWeb.Tick += async (_, _) =>
        {
            if (!IsDisposed && Visible && !activo) await ConsultarLicenciaWebSilencioso();
        };
        relojLicenciaWeb.Start();
        FormClosed += (_, _) =>
        {
            relojLicenciaWeb.Stop(); relojLicenciaWeb.Dispose();
        };
    }

    /// <summary>
    /// Takes origen out of row 4 and puts it in a new panel together with the hidden notice, so
    /// both share the cell and MostrarEstadoVinculacion only toggles their visibility.
    /// </summary>
    private void InstalarAvisoVinculacion(TableLayoutPanel contenido)
    {
        contenidoVinculacion = contenido;
        contenido.Controls.Remove(origen);
        var zonaQr = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        origen.Dock = DockStyle.Fill;
        zonaQr.Controls.Add(origen);
        avisoVinculacion = new SuperficieSuave
        {
            Dock = DockStyle.Fill, Radio = 12,
            Padding = new Padding(12, 9, 12, 9), Visible = false
        };
        var titulo = new Label
        {
            Text = "Antes de enviar, vincula tu WhatsApp",
            Dock = DockStyle.Top, Height = 24,
            Font = Tipografia.Seminegrita(10.5f)
        };
        var pasos = new Label
        {
            Text = "En tu teléfono: WhatsApp → Dispositivos vinculados → Vincular un dispositivo. Escanea el QR de la derecha.",
            Dock = DockStyle.Fill,
            Font = Tipografia.Crear(9f, FontStyle.Regular)
        };
        // pasos is added before titulo, so the Top-docked title is laid out first and the Fill
        // label takes the space left below it.
        avisoVinculacion.Controls.Add(pasos);
        avisoVinculacion.Controls.Add(titulo);
        zonaQr.Controls.Add(avisoVinculacion);
        contenido.Controls.Add(zonaQr, 0, 4);
        // Created but not started here; ll starts it after a successful navigation, and it is
        // disposed with the form.
        revisarVinculacion = new System.Windows.Forms.Timer { Interval = 2500 };
        revisarVinculacion.Tick += async (_, _) => await ComprobarVinculacion();
        Disposed += (_, _) => revisarVinculacion.Dispose();
    }

    /// <summary>
    /// Shows the notice and grows row 4 to 100 pixels only for 'vincular'; any other state restores
    /// origen and the 28-pixel row.
    /// </summary>
    private void MostrarEstadoVinculacion(string value)
    {
        if (IsDisposed || avisoVinculacion == null) return;
        // Read before the field is overwritten. If the state is 'vincular' and the new value is
        // 'conectado', the ready message appears. A 'cargando' in between, which lj sends on every
        // navigation, clears that transition.
        bool reconectado = estadoVinculacion == "vincular";
        estadoVinculacion = value;
        bool mostrar = value == "vincular";
        avisoVinculacion.Visible = mostrar;
        origen.Visible = !mostrar;
        contenidoVinculacion!.RowStyles[4].Height = mostrar ? 100 : 28;
        if (mostrar) avisoVinculacion.BringToFront();
        if (reconectado && value == "conectado" && !activo)
        {
            origen.Text = "Ctrl+V pegar · Ctrl+D repetir · Arrastra para copiar";
            estado.Text = "WhatsApp vinculado. Ya puedes iniciar tus envíos.";
        }
        ColorearAvisoVinculacion();
    }

    /// <summary>
    /// Picks a dark or light purple fill and border. It gives the surface the form background so
    /// the area outside its rounded corners blends in, and gives each child label the fill colour
    /// so text sits on the rounded panel.
    /// </summary>
    private void ColorearAvisoVinculacion()
    {
        if (avisoVinculacion == null) return;
        bool oscuro = EsOscuro();
        var relleno = oscuro ? Color.FromArgb(48, 41, 69) : Color.FromArgb(238, 232, 255);
        avisoVinculacion.Relleno = relleno;
        avisoVinculacion.Borde = oscuro
            ? Color.FromArgb(124, 101, 190) : Color.FromArgb(168, 143, 226);
        avisoVinculacion.BackColor = fondo;
        foreach (Control control in avisoVinculacion.Controls)
        {
            control.BackColor = relleno;
            control.ForeColor = texto;
        }
        avisoVinculacion.Invalidate();
    }

    /// <summary>
    /// Lists .mwp projects newest first by UTC write time, or nothing when the folder is missing.
    /// The active project is put at the front if no path matches it case-insensitively, so it
    /// always appears.
    /// </summary>
    private IEnumerable<string> ProyectosBusqueda()
    {
        var rutas = Directory.Exists(ProyectosDir)
            ? Directory.GetFiles(ProyectosDir, "*.mwp").OrderByDescending(p => File.GetLastWriteTimeUtc(p)).ToList()
            : new List<string>();
        if (!rutas.Any(p => p.Equals(proyectoActivo, StringComparison.OrdinalIgnoreCase))) rutas.Insert(0, proyectoActivo);
        return rutas;
    }
    /// <summary>
    /// Ignored during a run. The overlay is shown owned by this form and the search dialog is modal
    /// over it. The finally block closes the overlay and reactivates the window even if the dialog
    /// throws. The chosen path is captured by the callback and opened only after the overlay is
    /// gone.
    /// </summary>
    private void AbrirBuscadorPulido()
    {
        if (activo) return;
        string? elegido = null;
        using var fondo = new FondoBusqueda(this);
        using var buscador = new BuscadorSuave(EsOscuro(), ProyectosBusqueda(), path => elegido = path);
        fondo.Show(this);
        try { buscador.ShowDialog(fondo); }
        finally { fondo.Close(); Activate(); }
        if (elegido != null) AbrirProyecto(elegido);
    }
    /// <summary>
    /// Renders a popup to an image path by kind: 'perfil', 'menu', or otherwise the search box with
    /// three sample names. The menu case needs at least one FilaProyecto in the list, because First
    /// throws on none. It also disposes the menu returned alongside the popup.
    /// </summary>
    public void RenderizarPulido(string path, string kind)
    {
        if (kind == "perfil") { using var popup = CrearPerfilPopup(); popup.Renderizar(path); return; }
        if (kind == "menu")
        {
            var fila = listaProyectos.Elementos.OfType<FilaProyecto>().First();
            ContextMenuStrip menu;
            using (var popup = CrearMenuRedondo(fila, out menu))
                popup.Renderizar(path);
            menu.Dispose();
            return;
        }
        using var buscador = new BuscadorSuave(EsOscuro(), new[] { "Campaña de bienvenida.mwp", "Clientes de noviembre.mwp", "Recordatorios.mwp" }, _ => { });
        buscador.Renderizar(path);
    }

    /// <summary>
    /// All data paths hang off the application directory, with preferences and cache under a .Datos
    /// subfolder.
    /// </summary>
    private string ProyectosDir => Path.Combine(baseDir, "Proyectos");

    private string PreferenciasPath => Path.Combine(baseDir, ".Datos", "Preferencias.xml");

    private string Cache => Path.Combine(baseDir, ".Datos", "Cache");

    /// <summary>
    /// Builds the base layout that InicializarComercial reshapes. A file given on the command line
    /// is opened as a new project once the window is shown.
    /// </summary>
    public Ventana(string archivo)
    {
        baseDir = AppDomain.CurrentDomain.BaseDirectory;
        marcos = new HashSet<Form>();
        fijados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        botonesTema = new List<Button>(); controlesShell = new List<Control>(); extras = new List<Control>();
        archivosCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        filas = new BindingList<Contacto>();
        tema = "Sistema"; anchoLateral = 280; firmaProyectos = ""; imagenComun = ""; sesion = ""; log = "";
        ayuda = new ToolTip();
        Font = Tipografia.Crear(9.5f);
        StartPosition = FormStartPosition.CenterScreen;
        var contenido = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
        // A 0 in the list marks the one percent row. With heights 40, 40, 120, 60, 28, fill and
        // 40, row 5 (the grid) takes all leftover height, and row 4 is the one
        // MostrarEstadoVinculacion later resizes.
        foreach (var alto in new[] { 40f, 40f, 120f, 60f, 28f, 0f, 40f })
            contenido.RowStyles.Add(alto == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, alto));
        tituloProyecto = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        contenido.Controls.Add(tituloProyecto, 0, 0);
        nuevo = Boton("Pegar números", (_, _) => PegarNumeros());
        adjuntar = Boton("Imagen para todos", (_, _) => ElegirAdjunto(true));
        guardar = Boton("Exportar", (_, _) => GuardarLista());
        importar = Boton("Importar", (_, _) => Importar());
        reset = Boton("Reintentar", (_, _) => Restablecer());
        var barra = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        barra.Controls.AddRange(new Control[] { nuevo, adjuntar, guardar, importar, reset });
        contenido.Controls.Add(barra, 0, 1);
        var zona = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        zona.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); zona.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        zona.RowStyles.Add(new RowStyle(SizeType.Absolute, 24)); zona.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        imagenElegida = new Label { Text = "Sin adjunto", Dock = DockStyle.Fill };
        mensajeComun = new TextoRendalia { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = Tipografia.Crear(10) };
        var aplicar = Boton("Aplicar a todos", (_, _) => AplicarMensaje());
        extras.Add(aplicar);
        zona.Controls.Add(new Label { Text = "Mensaje común", Dock = DockStyle.Fill }, 0, 0);
        zona.Controls.Add(imagenElegida, 1, 0); zona.Controls.Add(mensajeComun, 0, 1); zona.Controls.Add(aplicar, 1, 1);
        contenido.Controls.Add(zona, 0, 2);
        // These ranges clamp the values Datos copies into Lista; inicio cannot go below 2.
        inicio = new NumericUpDown { Minimum = 2, Maximum = 1000000, Value = 2 };
        chat = new NumericUpDown { Minimum = 1, Maximum = 600, Value = 5 };
        buscar = new NumericUpDown { Minimum = 1, Maximum = 600, Value = 5 };
        cargar = new NumericUpDown { Minimum = 1, Maximum = 600, Value = 10 };
        entre = new NumericUpDown { Minimum = 1, Maximum = 600, Value = 5 };
        pais = new TextoRendalia();
        // Only the country and shared-message text schedule an autosave here; the numeric fields
        // are not wired in this constructor.
        pais.TextChanged += (_, _) => ProgramarGuardado();
        mensajeComun.TextChanged += (_, _) => ProgramarGuardado();
        omitir = new CheckBox { Text = "Omitir filas ya procesadas o por revisar", Checked = true, AutoSize = true };
        soloTexto = new CheckBox { Text = "Si falta el adjunto, enviar solo el texto", AutoSize = true };
        var campaña = new FlowLayoutPanel { Dock = DockStyle.Fill };
        campaña.Controls.AddRange(new Control[] { inicio, chat, buscar, cargar, entre, pais, omitir, soloTexto });
        contenido.Controls.Add(campaña, 0, 3);
        origen = new Label { Dock = DockStyle.Fill };
        contenido.Controls.Add(origen, 0, 4);
        tabla = new Hoja { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BorderStyle = BorderStyle.None };
        foreach (var (titulo, dato) in new[] { ("Fila", "Fila"), ("Número", "Numero"), ("Imagen / archivo", "Archivo"), ("Mensaje", "Mensaje"), ("Estado", "Estado") })
            tabla.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = titulo, DataPropertyName = dato, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Fila and Estado are read-only, so columns 1 to 3 are the only editable ones, the same
        // range the handlers below accept.
        tabla.Columns[0].ReadOnly = tabla.Columns[4].ReadOnly = true;
        // A typed value goes through Edicion.Poner, so the row returns to Pendiente.
        tabla.CellValueChanged += (_, e) =>
        {
            // cargando suppresses this during loads, and the bounds limit it to existing rows and
            // the Número, archivo and Mensaje columns.
            if (cargando || e.RowIndex < 0 || e.RowIndex >= filas.Count || e.ColumnIndex < 1 || e.ColumnIndex > 3) return;
            Edicion.Poner(filas[e.RowIndex], e.ColumnIndex, Edicion.Valor(filas[e.RowIndex], e.ColumnIndex));
            ProgramarGuardado();
        };
        // Repaints the grid and recounts the summary once an edit is committed.
        tabla.CellEndEdit += (_, _) => { tabla.Refresh(); Actualizar(); };
        // The double click also opens the cell editor, which would write the old text back.
        tabla.CellDoubleClick += (_, e) => { if (e.ColumnIndex == 2 && e.RowIndex >= 0) { tabla.CancelEdit(); tabla.EndEdit(); ElegirAdjunto(false); } };
        // Taking focus on any click makes the grid's keyboard shortcuts work without first
        // clicking into a cell.
        tabla.MouseDown += (_, _) => { if (!tabla.Focused) tabla.Focus(); };
        tabla.Pegar = PegarEnTabla; tabla.Copiar = CopiarTabla; tabla.CopiarAbajo = CopiarSeleccion;
        // Blanks only editable cells of real rows and does nothing during a run; Cambio then
        // handles the after-effects once for the whole selection.
        tabla.Borrar = () =>
        {
            if (activo) return;
            foreach (DataGridViewCell celda in tabla.SelectedCells)
                if (celda.ColumnIndex >= 1 && celda.ColumnIndex <= 3 && celda.RowIndex < filas.Count) Edicion.Poner(filas[celda.RowIndex], celda.ColumnIndex, "");
            Cambio();
        };
        // Drag-fill copies from the start row over the range through Edicion.Rellenar, also
        // blocked during a run.
        tabla.Arrastrar = (columna, desde, hasta) => { if (activo) return; Edicion.Rellenar(filas, columna, desde, hasta); Cambio(); };
        contenido.Controls.Add(tabla, 0, 5);
        iniciar = Boton("Iniciar envíos", async (_, _) => await Comenzar(false));
        simular = Boton("Validar lista", async (_, _) => await Comenzar(true));
        // Pausar and Detener only flip the pausa and cancelar fields; both start disabled.
        pausar = Boton("Pausar", (_, _) => { pausa = !pausa; PausaTexto(); });
        detener = Boton("Detener", (_, _) => cancelar = true);
        pausar.Enabled = detener.Enabled = false;
        resumen = new Label { AutoSize = true };
        progreso = new ProgressBar { Width = 120, Height = 14, Margin = new Padding(8, 10, 8, 0) };
        estado = new Label { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        var acciones = new FlowLayoutPanel { Dock = DockStyle.Fill };
        acciones.Controls.AddRange(new Control[] { iniciar, simular, pausar, detener, resumen, progreso, estado });
        contenido.Controls.Add(acciones, 0, 6);
        Controls.Add(contenido);
        // Bound after the columns exist and with AutoGenerateColumns off, so only the five mapped
        // properties are shown.
        tabla.DataSource = filas;
        autoGuardar = new System.Windows.Forms.Timer { Interval = 1500 };
        // The tick stops the timer before saving, so each start of the timer produces at most one
        // save.
        autoGuardar.Tick += (_, _) => { autoGuardar.Stop(); GuardarAutomatico(); };
        Disposed += (_, _) => autoGuardar.Dispose();
        InicializarComercial(contenido);
        // proyectoActivo is not assigned earlier in this constructor, so this relies on what
        // InicializarComercial sets; with no saved file the list is padded with
        // Edicion.Asegurar(filas, 30).
        if (File.Exists(proyectoActivo)) Cargar(proyectoActivo); else Edicion.Asegurar(filas, 30);
        Actualizar();
        // Commits any open cell edit and cancels the pending timer before saving, so the last
        // keystrokes are written and no second save follows.
        FormClosing += (_, _) => { tabla.EndEdit(); autoGuardar.Stop(); GuardarAutomatico(); };
        // Deferred to Shown so notices and the command-line import appear over a visible window.
        Shown += (_, _) =>
        {
            AvisarLicenciaTrasladada();
            if (!string.IsNullOrEmpty(archivo)) ImportarComercial(archivo);
        };
    }

    /// <summary>
    /// Snapshot for saving or sending: filas is copied with ToList and each numeric control is
    /// truncated to int.
    /// </summary>
    private Lista Datos() => new Lista
    {
        Filas = filas.ToList(), Inicio = (int)inicio.Value, Chat = (int)chat.Value, Buscar = (int)buscar.Value,
        Cargar = (int)cargar.Value, Entre = (int)entre.Value, Pais = pais.Text
    };

    /// <summary>
    /// Counts only rows with a non-blank number. For example, three numbered rows marked Procesado,
    /// Pendiente and "Error …" give "3 números · 1 procesados · 1 pendientes · 1 con error"; states
    /// starting with Revisar also count as errors.
    /// </summary>
    private void Actualizar()
    {
        var numeros = filas.Where(c => !string.IsNullOrWhiteSpace(c.Numero)).ToList();
        resumen.Text = numeros.Count + " números · " + numeros.Count(c => c.Estado == "Procesado") + " procesados · "
            + numeros.Count(c => c.Estado == "Pendiente") + " pendientes · "
            + numeros.Count(c => c.Estado.StartsWith("Error") || c.Estado.StartsWith("Revisar")) + " con error";
    }

    /// <summary>
    /// Shows only the exception message, with the window title as caption.
    /// </summary>
    private void Error(Exception ex) => MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Keeps the text after the last slash or backslash. For example, "C:\fotos\a.png" gives
    /// "a.png", and null gives an empty string.
    /// </summary>
    private static string NombreImagen(string ruta) => (ruta ?? "").Split('\\', '/').Last();

    private Button Boton(string texto, EventHandler click)
    {
        var boton = new BotonRendalia { Text = texto, AutoSize = true };
        boton.Click += click;
        return boton;
    }

    // Handlers of the WhatsApp Web core started by PedirCuenta. A page dialog only reaches the
    // status line.
    private void lh(string aviso) => estado.Text = aviso;

    /// <summary>
    /// Every permission the page asks for, such as camera or notifications, is refused.
    /// </summary>
    private void li(object? sender, CoreWebView2PermissionRequestedEventArgs e) => e.State = CoreWebView2PermissionState.Deny;

    /// <summary>
    /// Each navigation resets the link state to 'cargando' and starts the connection watchdog.
    /// Targets that are neither a WhatsApp destination nor about:blank are cancelled with a
    /// three-second tooltip.
    /// </summary>
    private void lj(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        MostrarEstadoVinculacion("cargando"); vigilanciaConexion.Start();
        if (!DestinoWhatsApp(e.Uri) && e.Uri != "about:blank") { e.Cancel = true; ayuda.Show("Abre ese enlace desde tu navegador habitual.", this, 3000); }
    }

    /// <summary>
    /// Marking the request handled stops WebView2 from opening any popup window.
    /// </summary>
    private void lk(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true; ayuda.Show("Abre ese enlace desde tu navegador habitual.", this, 3000);
    }

    /// <summary>
    /// Stops the watchdog either way. Success reveals the page and starts link polling. Any failure
    /// except OperationCanceled, which includes the cancellations made in lj, shows the
    /// no-connection view.
    /// </summary>
    private void ll(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        vigilanciaConexion.Stop();
        if (e.IsSuccess) { vistaConexion.Visible = false; navegadorWeb.Visible = true; navegadorWeb.BringToFront(); revisarVinculacion!.Start(); }
        else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) MostrarConexion("No hay conexión a Internet.\nRevisa tu conexión y vuelve a intentarlo.");
    }
}
