// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core): not Microsoft's code. It hands the
// work to Debian's Chromium: one CoreWebView2 is one Chromium page target, driven through the Chrome
// DevTools protocol (see Entorno.cs). Only the members the program calls exist.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, ServerUnreachable, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled }

    public class CoreWebView2Settings
    {
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus estado) { IsSuccess = ok; WebErrorStatus = estado; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        internal bool Aceptado;
        internal CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind, string message) { Kind = kind; Message = message; }
        public CoreWebView2ScriptDialogKind Kind { get; }
        public string Message { get; }
        public void Accept() { Aceptado = true; }
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) { ParameterObjectAsJson = json; }
        public string ParameterObjectAsJson { get; }
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
        internal void Recibir(object emisor, string json) => DevToolsProtocolEventReceived?.Invoke(emisor, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(json));
    }

    public class CoreWebView2
    {
        readonly CoreWebView2Environment entorno;
        readonly Canal canal;
        readonly string destino, sesion;
        readonly SynchronizationContext contexto;
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receptores = new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        bool paginaError, cerrada;
        string ventanaPedida;
        CoreWebView2WebErrorStatus errorNavegacion;

        internal CoreWebView2(CoreWebView2Environment entorno, Canal canal, string destino, string sesion, SynchronizationContext contexto)
        {
            this.entorno = entorno; this.canal = canal; this.destino = destino; this.sesion = sesion; this.contexto = contexto;
            canal.Evento += AlEvento;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The main frame's URL (a data: URL after NavigateToString).</summary>
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning disable CS0067 // Chromium's DevTools protocol reports no permission prompts to answer.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;

        public void Navigate(string uri) => Ir(uri, "Page.navigate", Canal.Json(new { url = uri }));

        public void NavigateToString(string htmlContent)
        {
            string url = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent));
            Ir(url, "Page.navigate", Canal.Json(new { url }));
        }

        public void Reload() => Ir(Source, "Page.reload", "{}");

        /// <summary>Raises NavigationStarting (Cancel stops it and completes it as OperationCanceled), then sends the navigation without waiting.
        /// A failed navigation's error text is read on the reading thread, before the error page's load
        /// event, so NavigationCompleted can report it.</summary>
        void Ir(string uri, string metodo, string parametros)
        {
            var inicio = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, inicio);
            if (inicio.Cancel) { Subir(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled))); return; }
            errorNavegacion = CoreWebView2WebErrorStatus.Unknown;
            canal.Enviar(metodo, parametros, sesion, r => { if (r.TryGetValue("errorText", out object e) && e is string t && t != "") errorNavegacion = Estado(t); });
        }

        static CoreWebView2WebErrorStatus Estado(string error)
        {
            if (error.Contains("NAME_NOT_RESOLVED") || error.Contains("NAME_RESOLUTION")) return CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (error.Contains("CERT")) return CoreWebView2WebErrorStatus.CertificateIsInvalid;
            if (error.Contains("TIMED_OUT")) return CoreWebView2WebErrorStatus.Timeout;
            if (error.Contains("CONNECTION_RESET")) return CoreWebView2WebErrorStatus.ConnectionReset;
            if (error.Contains("CONNECTION_ABORTED")) return CoreWebView2WebErrorStatus.ConnectionAborted;
            if (error.Contains("CONNECTION_CLOSED") || error.Contains("INTERNET_DISCONNECTED")) return CoreWebView2WebErrorStatus.Disconnected;
            if (error.Contains("CONNECTION_REFUSED") || error.Contains("CONNECTION_FAILED")) return CoreWebView2WebErrorStatus.CannotConnect;
            if (error.Contains("UNREACHABLE")) return CoreWebView2WebErrorStatus.ServerUnreachable;
            if (error.Contains("ERR_ABORTED")) return CoreWebView2WebErrorStatus.OperationCanceled;
            return CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>Runtime.evaluate with a user gesture; the value comes back as JSON ("null" when
        /// undefined), and a thrown exception faults the task.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            Dictionary<string, object> r;
            try { r = await canal.Enviar("Runtime.evaluate", Canal.Json(new { expression = javaScript, returnByValue = true, userGesture = true, awaitPromise = false }), sesion).ConfigureAwait(false); }
            catch (Exception ex) when (ex.Message.Contains("by value") || ex.Message.Contains("reference chain")) { return "null"; } // ran, but its value is no JSON
            if (r.TryGetValue("exceptionDetails", out object d))
            {
                var detalle = d as Dictionary<string, object>;
                var excepcion = detalle != null && detalle.TryGetValue("exception", out object x) ? x as Dictionary<string, object> : null;
                throw new Exception((excepcion != null && excepcion.TryGetValue("description", out object t) ? t : detalle?["text"]) as string ?? "Error de script.");
            }
            return r.TryGetValue("result", out object v) && v is Dictionary<string, object> valor && valor.TryGetValue("value", out object dato) ? Canal.Json(dato) : "null";
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
            => Canal.Json(await canal.Enviar(methodName, parametersAsJson, sesion).ConfigureAwait(false));

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            lock (receptores)
            {
                if (!receptores.TryGetValue(eventName, out var r)) receptores[eventName] = r = new CoreWebView2DevToolsProtocolEventReceiver();
                return r;
            }
        }

        void Subir(Action accion)
        {
            if (contexto == null) accion();
            else contexto.Post(_ => { if (!cerrada) accion(); }, null);
        }

        static string Texto(Dictionary<string, object> d, string clave) => d != null && d.TryGetValue(clave, out object v) ? v as string : null;

        /// <summary>Runs on the reading thread; every handler is raised on the UI thread.</summary>
        void AlEvento(string deSesion, string metodo, Dictionary<string, object> p)
        {
            if (metodo == "Target.targetCreated")
            {
                var info = p["targetInfo"] as Dictionary<string, object>;
                if (Texto(info, "openerId") != destino || Texto(info, "type") != "page") return;
                string id = Texto(info, "targetId");
                Subir(() =>
                {
                    // A new window's target often has no URL yet; Page.windowOpen names it.
                    string url = Texto(info, "url");
                    var a = new CoreWebView2NewWindowRequestedEventArgs(string.IsNullOrEmpty(url) || url == "about:blank" ? ventanaPedida ?? url : url);
                    NewWindowRequested?.Invoke(this, a);
                    if (a.Handled) canal.Enviar("Target.closeTarget", Canal.Json(new { targetId = id }), null);
                });
                return;
            }
            if (deSesion != sesion) return;
            switch (metodo)
            {
                case "Page.frameNavigated":
                    var marco = p["frame"] as Dictionary<string, object>;
                    if (marco == null || marco.ContainsKey("parentId")) break;
                    paginaError = marco.ContainsKey("unreachableUrl");
                    Source = paginaError ? Texto(marco, "unreachableUrl") : Texto(marco, "url") + Texto(marco, "urlFragment");
                    break;
                case "Page.windowOpen":
                    ventanaPedida = Texto(p, "url");
                    break;
                case "Page.navigatedWithinDocument":
                    if (Texto(p, "frameId") == destino) Source = Texto(p, "url");
                    break;
                case "Page.loadEventFired":
                    bool ok = !paginaError;
                    var estado = ok ? CoreWebView2WebErrorStatus.Unknown : errorNavegacion;
                    Subir(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, estado)));
                    break;
                case "Page.javascriptDialogOpening":
                    string tipo = Texto(p, "type");
                    var clase = tipo == "beforeunload" ? CoreWebView2ScriptDialogKind.Beforeunload : tipo == "confirm" ? CoreWebView2ScriptDialogKind.Confirm :
                        tipo == "prompt" ? CoreWebView2ScriptDialogKind.Prompt : CoreWebView2ScriptDialogKind.Alert;
                    Subir(() =>
                    {
                        // Accept() accepts; any other answer dismisses (no dialog is ever shown).
                        var a = new CoreWebView2ScriptDialogOpeningEventArgs(clase, Texto(p, "message"));
                        ScriptDialogOpening?.Invoke(this, a);
                        canal.Enviar("Page.handleJavaScriptDialog", Canal.Json(new { accept = a.Aceptado }), sesion);
                    });
                    break;
            }
            CoreWebView2DevToolsProtocolEventReceiver receptor;
            lock (receptores) receptores.TryGetValue(metodo, out receptor);
            if (receptor != null)
            {
                string json = Canal.Json(p);
                Subir(() => receptor.Recibir(this, json));
            }
        }

        /// <summary>Closes the page; Chromium itself closes with the environment's last page.</summary>
        internal void Cerrar()
        {
            if (cerrada) return;
            cerrada = true;
            canal.Evento -= AlEvento;
            canal.Enviar("Target.closeTarget", Canal.Json(new { targetId = destino }), null);
            entorno.Soltar();
        }
    }
}
