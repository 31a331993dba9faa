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
    /// Returns one of three words. The chat list is checked first, so a page showing both the chat
    /// list and a QR code counts as "conectado". The text pattern matches Spanish and English login
    /// screens. Anything else reads as "cargando".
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

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    private void PrepararActivacionWeb()
    {
        if (VistaProducto.Render) return;
        relojLicenciaWeb = new System.Windows.Forms.Timer { Interval = 15000 };
        relojLicenciaWeb.Tick += async (_, _) =>
        {
            // Ticks do nothing while a send is running or the window is hidden.
            if (!IsDisposed && Visible && !activo) await SincronizarLicenciaWeb();
        };
        relojLicenciaWeb.Start();
        Shown += async (_, _) =>
        {
            if (!Visible || activo) return;
            try { await navegadorWeb.EnsureCoreWebView2Async(); }
            catch
            {
                estadoWeb.Text = "WebView2 no está disponible. Comprueba Windows Update o la instalación de la aplicación.";
                return;
            }
            navegadorWeb.CoreWebView2.PermissionRequested += (_, e) =>
            {
                // Only notification requests are granted. Every other permission keeps its default
                // handling.
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            navegadorWeb.CoreWebView2.NavigateToString(WebCatalogo.HtmlPlanes(Plan, Sesion, EsOscuro(), MultienviosGeneralSistema.Tema.GuardarAutomatico));
        };
        FormClosed += (_, _) =>
        {
            relojLicenciaWeb.Stop(); relojLicenciaWeb.Dispose();
        };
    }

    private async Task SincronizarLicenciaWeb()
    {
        // Guards against overlap, because the timer keeps ticking while a query is still awaited.
        // The flag is cleared in finally, so a failed query does not block later ones.
        if (consultandoWeb) return;
        consultandoWeb = true;
        try
        {
            var consulta = await Servidor.ConsultarLicencia(Sesion);
            // An unchanged response signature skips everything below. This avoids reloading the
            // plans page every 15 s.
            if (IsDisposed || !DatosVinculadosLicencia(consulta) || licencias.FirmaCache == consulta.Respuesta)
                return;
            ultimoEstadoWeb = licencias.Aplicar(consulta.Datos, consulta.Respuesta, "activa", false);
            // "multi" is tested before "profesional", so a plan named "Profesional Multi" maps to
            // "multi". Any other name maps to "individual".
            Plan = licencias.Estado.Plan.ToLowerInvariant().Contains("multi") ? "multi" : licencias.Estado.Plan.ToLowerInvariant().Contains("profesional") ? "profesional" : "individual";
            var etiqueta = licencias.Estado.Plan.Trim();
            lista.Controls["lblLicencia"]!.Text = etiqueta;
            plan.Text = etiqueta; plan.Visible = etiqueta != "";
            DibujarFusibles(licencias.Estado);
            ActualizarEstadoMensajes(licencias.Estado);
            navegadorWeb.CoreWebView2.NavigateToString(WebCatalogo.HtmlPlanes(Plan, Sesion, EsOscuro(), MultienviosGeneralSistema.Tema.GuardarAutomatico));
            if (licencias.Estado.Mostrar == MostrarEstado.LICENCIA_INVALIDA)
                await LicenciaInvalida(licencias.Estado.Mensaje,
                    VistaProducto.Oculto && licencias.Estado.Intentos >= 3);
        }
        catch { }
        finally { consultandoWeb = false; }
    }

    private async void ComprarEnWeb(PlanComercial plan)
    {
        // Buying the current plan again is allowed only while ModoLicencia is "servidor_caido" or
        // "sin_conexion_temporada".
        if (Plan == plan.Clave && ModoLicencia != "servidor_caido" &&
            ModoLicencia != "sin_conexion_temporada")
            return;
        var anterior = estadoWeb.Text;
        estadoWeb.Text = "Creando pago seguro…";
        var (abierto, mensaje) = await ArchivadorPro.AbrirCompraAsync(Sesion, plan.Clave);
        // When checkout does not open, the earlier status text comes back and the server message
        // is shown.
        estadoWeb.Text = abierto ? "Pago abierto. Cuando termine, vuelve a comprobarlo." : anterior;
        if (!abierto) MessageBox.Show(mensaje, plan.Producto,
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void InstalarAvisoVinculacion(TableLayoutPanel contenido)
    {
        contenidoVinculacion = contenido;
        // origen moves into zonaQr so that it shares the cell with the notice.
        // MostrarEstadoVinculacion shows one or the other.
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
        // Docking follows reverse add order. Adding the Fill label before the Top title lets the
        // title keep its strip and the steps fill the rest.
        avisoVinculacion.Controls.Add(pasos);
        avisoVinculacion.Controls.Add(titulo);
        zonaQr.Controls.Add(avisoVinculacion);
        contenido.Controls.Add(zonaQr, 0, 4);
        revisarVinculacion = new System.Windows.Forms.Timer { Interval = 2500 };
        revisarVinculacion.Tick += async (_, _) => await ComprobarVinculacion();
        Disposed += (_, _) => revisarVinculacion.Dispose();
    }

    private void MostrarEstadoVinculacion(string value)
    {
        if (IsDisposed || avisoVinculacion == null) return;
        // Read before estadoVinculacion is overwritten. The success message appears only on a
        // change from "vincular" to "conectado", not when the page is linked from the start.
        bool reconectado = estadoVinculacion == "vincular";
        estadoVinculacion = value;
        bool mostrar = value == "vincular";
        avisoVinculacion.Visible = mostrar;
        origen.Visible = !mostrar;
        // Row 4 is the cell that holds zonaQr in InstalarAvisoVinculacion, so the two indexes must
        // stay in step. It grows to 100 for the steps and goes back to 28 for the hint line.
        contenidoVinculacion!.RowStyles[4].Height = mostrar ? 100 : 28;
        if (mostrar) avisoVinculacion.BringToFront();
        if (reconectado && value == "conectado" && !activo)
        {
            origen.Text = "Ctrl+V pegar · Ctrl+D repetir · Arrastra para copiar";
            estado.Text = "WhatsApp vinculado. Ya puedes iniciar tus envíos.";
        }
        ColorearAvisoVinculacion();
    }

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

    private async Task<string> LeerVinculacion()
    {
        if (webWhatsApp?.CoreWebView2 == null) return "cargando";
        try
        {
            var json = await webWhatsApp.CoreWebView2.ExecuteScriptAsync(ScriptVinculacion);
            // ExecuteScriptAsync hands back the result as JSON, so a string arrives wrapped in
            // quotes and must be deserialized. A null result, or any failure, reads as "cargando",
            // which never shows the linking notice.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(json) ?? "cargando";
        }
        catch { return "cargando"; }
    }

    private async Task ComprobarVinculacion()
    {
        // Same overlap guard as the licence check, for the 2.5 s ticks.
        if (revisandoVinculacion || IsDisposed) return;
        revisandoVinculacion = true;
        try { MostrarEstadoVinculacion(await LeerVinculacion()); }
        finally { revisandoVinculacion = false; }
    }

    private IEnumerable<string> ProyectosBusqueda()
    {
        var rutas = Directory.Exists(ProyectosDir)
            ? Directory.GetFiles(ProyectosDir, "*.mwp").OrderByDescending(p => File.GetLastWriteTimeUtc(p)).ToList()
            : new List<string>();
        // The active project is always offered, placed first, even when it is not among the saved
        // files or the folder does not exist. Files are listed newest first.
        if (!rutas.Any(p => p.Equals(proyectoActivo, StringComparison.OrdinalIgnoreCase))) rutas.Insert(0, proyectoActivo);
        return rutas;
    }
    private void AbrirBuscadorPulido()
    {
        if (activo) return;
        string? elegido = null;
        using var fondo = new FondoBusqueda(this);
        using var buscador = new BuscadorSuave(EsOscuro(), ProyectosBusqueda(), path => elegido = path);
        fondo.Show(this);
        // The dimmed background is closed and the main window reactivated even if the dialog
        // throws.
        try { buscador.ShowDialog(fondo); }
        finally { fondo.Close(); Activate(); }
        // The project opens only after both dialogs have closed.
        if (elegido != null) AbrirProyecto(elegido);
    }
    public void RenderizarPulido(string path, string kind)
    {
        if (kind == "perfil") { using var popup = CrearPerfilPopup(); popup.Renderizar(path); return; }
        if (kind == "menu")
        {
            // Needs at least one project row in the list, because First() throws otherwise.
            var fila = listaProyectos.Elementos.OfType<FilaProyecto>().First();
            ContextMenuStrip menu;
            using (var popup = CrearMenuRedondo(fila, out menu))
                popup.Renderizar(path);
            // The menu comes from the out parameter and is not covered by the using block, so it
            // is disposed here.
            menu.Dispose();
            return;
        }
        using var buscador = new BuscadorSuave(EsOscuro(), new[] { "Campaña de bienvenida.mwp", "Clientes de noviembre.mwp", "Recordatorios.mwp" }, _ => { });
        buscador.Renderizar(path);
    }

    private string ProyectosDir => Path.Combine(baseDir, "Proyectos");

    private string PreferenciasPath => Path.Combine(baseDir, ".Datos", "Preferencias.xml");
}
