// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.WinForms): not Microsoft's code. It hands the
// work to Debian's Chromium (headless, through Microsoft.Web.WebView2.Core's stand-in). The control
// paints DefaultBackgroundColor and, about once a second while shown, a screenshot of the page.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Task inicio;
        Uri pendiente;
        Color fondo = Color.White;
        Image captura;
        bool capturando;
        readonly Timer reloj = new Timer { Interval = 1000 };

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            reloj.Tick += async (s, e) => await Capturar();
        }

        /// <summary>Sizes the headless page to the control and keeps its latest screenshot to paint.</summary>
        async Task Capturar()
        {
            if (capturando || CoreWebView2 == null || !Visible || Width < 10 || Height < 10) return;
            capturando = true;
            try
            {
                await CoreWebView2.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", "{\"width\":" + Width + ",\"height\":" + Height + ",\"deviceScaleFactor\":1,\"mobile\":false}");
                string json = await CoreWebView2.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", "{\"format\":\"png\"}");
                var datos = System.Text.RegularExpressions.Regex.Match(json, "\"data\":\"([^\"]+)\"").Groups[1].Value.Replace("\\/", "/");
                var anterior = captura;
                using (var png = Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(datos)))) captura = new Bitmap(png);
                anterior?.Dispose();
                Invalidate();
            }
            catch { }
            finally { capturando = false; }
        }

        [Browsable(false)]
        public CoreWebView2 CoreWebView2 { get; private set; }
        public bool AllowExternalDrop { get; set; } = true;
        public double ZoomFactor { get; set; } = 1.0;
        public Color DefaultBackgroundColor { get => fondo; set { fondo = value; Invalidate(); } }

        /// <summary>The current page; set before the core exists, it is opened once the core is ready.</summary>
        public Uri Source
        {
            get => CoreWebView2 == null ? pendiente : Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out Uri u) ? u : null;
            set { pendiente = value; if (CoreWebView2 != null && value != null) CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        /// <summary>Creates the core once (a failed start can be retried). Without an environment, one is
        /// made with the user data folder beside the program.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            if (inicio == null) inicio = Iniciar(environment);
            try { await inicio; }
            catch { inicio = null; throw; }
        }

        async Task Iniciar(CoreWebView2Environment entorno)
        {
            if (entorno == null) entorno = await CoreWebView2Environment.CreateAsync();
            var vista = await entorno.CrearVista();
            if (IsDisposed) { vista.Cerrar(); throw new ObjectDisposedException(nameof(WebView2)); }
            CoreWebView2 = vista;
            reloj.Start();
            if (pendiente != null) vista.Navigate(pendiente.AbsoluteUri);
        }

        CoreWebView2 Vista => CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 todavía no está inicializado.");
        public Task<string> ExecuteScriptAsync(string script) => Vista.ExecuteScriptAsync(script);
        public void NavigateToString(string htmlContent) => Vista.NavigateToString(htmlContent);
        public void Reload() => Vista.Reload();

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(fondo);
            if (captura != null) e.Graphics.DrawImage(captura, new Rectangle(Point.Empty, captura.Size));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { reloj.Dispose(); captura?.Dispose(); }
            if (disposing && CoreWebView2 != null) { CoreWebView2.Cerrar(); CoreWebView2 = null; }
            base.Dispose(disposing);
        }
    }
}
