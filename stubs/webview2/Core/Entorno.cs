// Stand-in for Microsoft's WebView2 (Microsoft.Web.WebView2.Core): not Microsoft's code. It hands the
// work to Debian's Chromium (/usr/bin/chromium, headless) and speaks the Chrome DevTools protocol to it
// over a WebSocket. Only the members the program calls exist.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>One Chromium per environment (its user data folder). It is closed when the last view
    /// closes and at process exit, and started again if a new view asks for it.</summary>
    public class CoreWebView2Environment
    {
        static readonly List<CoreWebView2Environment> vivos = new List<CoreWebView2Environment>();
        static CoreWebView2Environment()
        {
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { lock (vivos) foreach (var v in vivos.ToArray()) v.Cerrar(); };
        }

        readonly string programa, carpeta, extra;
        readonly SemaphoreSlim arranque = new SemaphoreSlim(1);
        Process proceso;
        int vistas;
        internal Canal Canal;

        CoreWebView2Environment(string programa, string carpeta, string extra) { this.programa = programa; this.carpeta = carpeta; this.extra = extra; }

        public string BrowserVersionString { get; private set; }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // A given browserExecutableFolder must hold a file named chromium here, while in
            // WebView2 it names a folder with a fixed-version WebView2 runtime.
            string programa = browserExecutableFolder == null ? "/usr/bin/chromium" : Path.Combine(browserExecutableFolder, "chromium");
            string carpeta = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "WebView2") + ".WebView2"));
            var entorno = new CoreWebView2Environment(programa, carpeta, options?.AdditionalBrowserArguments);
            var version = await (await entorno.Arrancar().ConfigureAwait(false)).Enviar("Browser.getVersion", "{}", null).ConfigureAwait(false);
            string producto = version["product"] as string ?? "";
            // Unlike WebView2, which reports the runtime's version, this gives the part of the
            // DevTools product string after its first slash, or the whole string if it has none.
            entorno.BrowserVersionString = producto.Substring(producto.IndexOf('/') + 1);
            return entorno;
        }

        /// <summary>Splits extra arguments before each " --" outside double quotes, and drops the quotes, so
        /// "--host-resolver-rules=MAP a:443 b:8443 --ignore-certificate-errors" gives two arguments.</summary>
        static IEnumerable<string> Partir(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return new string[0];
            return Regex.Split(texto.Trim(), "\\s+(?=--(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(a => a.Replace("\"", ""));
        }

        internal async Task<Canal> Arrancar()
        {
            await arranque.WaitAsync().ConfigureAwait(false);
            try
            {
                if (proceso != null && !proceso.HasExited && Canal.Abierto) return Canal;
                Cerrar();
                if (!File.Exists(programa)) throw new WebView2RuntimeNotFoundException("No se encontró Chromium en " + programa + ".");
                Directory.CreateDirectory(carpeta);
                // A Chromium left behind by a program that was killed still holds the profile: end it first.
                if (Directory.Exists("/proc"))
                    foreach (var dir in Directory.GetDirectories("/proc"))
                        try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("--user-data-dir=" + carpeta + "\0")) Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill(); } catch { }
                string puerto = Path.Combine(carpeta, "DevToolsActivePort");
                File.Delete(puerto);
                var argumentos = new List<string> { "--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update",
                    "--disable-sync", "--no-first-run", "--remote-debugging-port=0", "--user-data-dir=" + carpeta };
                argumentos.AddRange(Partir(extra));
                argumentos.AddRange(Partir(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")));
                // Headless Chromium leaves the pages' language (navigator.language, Accept-Language) out of --lang.
                argumentos.AddRange(argumentos.Where(a => a.StartsWith("--lang=")).Select(a => "--accept-lang=" + a.Substring(7)).ToList());
                var inicio = new ProcessStartInfo(programa, string.Join(" ", argumentos.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                try { proceso = Process.Start(inicio); }
                catch (Exception ex) { throw new WebView2RuntimeNotFoundException("No se pudo iniciar Chromium: " + ex.Message); }
                proceso.OutputDataReceived += (s, e) => { };
                proceso.ErrorDataReceived += (s, e) => { };
                proceso.BeginOutputReadLine();
                proceso.BeginErrorReadLine();
                lock (vivos) vivos.Add(this);
                // Chromium writes the port and the browser's WebSocket path once it listens.
                string[] lineas = null;
                for (int i = 0; i < 300 && (lineas == null || lineas.Length < 2); i++)
                {
                    if (proceso.HasExited) throw new Exception("Chromium terminó al iniciar (código " + proceso.ExitCode + ").");
                    await Task.Delay(100).ConfigureAwait(false);
                    try { if (File.Exists(puerto)) lineas = File.ReadAllLines(puerto); } catch (IOException) { }
                }
                if (lineas == null || lineas.Length < 2) throw new TimeoutException("Chromium no abrió el puerto de depuración.");
                Canal = new Canal();
                await Canal.Conectar(new Uri("ws://127.0.0.1:" + lineas[0].Trim() + lineas[1].Trim())).ConfigureAwait(false);
                await Canal.Enviar("Target.setDiscoverTargets", "{\"discover\":true}", null).ConfigureAwait(false);
                return Canal;
            }
            catch { Cerrar(); throw; }
            finally { arranque.Release(); }
        }

        internal async Task<CoreWebView2> CrearVista()
        {
            // Events go to the thread that asked for the view (the UI thread).
            var contexto = SynchronizationContext.Current;
            var canal = await Arrancar().ConfigureAwait(false);
            var destino = await canal.Enviar("Target.createTarget", "{\"url\":\"about:blank\"}", null).ConfigureAwait(false);
            string id = (string)destino["targetId"];
            var sesion = await canal.Enviar("Target.attachToTarget", Canal.Json(new { targetId = id, flatten = true }), null).ConfigureAwait(false);
            var vista = new CoreWebView2(this, canal, id, (string)sesion["sessionId"], contexto);
            await vista.CallDevToolsProtocolMethodAsync("Page.enable", "{}").ConfigureAwait(false);
            Interlocked.Increment(ref vistas);
            return vista;
        }

        internal void Soltar() { if (Interlocked.Decrement(ref vistas) <= 0) Cerrar(); }

        /// <summary>Asks Chromium to close (so the profile is saved), then kills it if it is still there.</summary>
        void Cerrar()
        {
            var p = proceso; var c = Canal;
            proceso = null; Canal = null;
            lock (vivos) vivos.Remove(this);
            if (p == null) return;
            try
            {
                if (!p.HasExited && c != null && c.Abierto) c.Enviar("Browser.close", "{}", null);
                if (!p.WaitForExit(3000)) p.Kill();
                p.WaitForExit(2000);
            }
            catch (Exception) { }
            c?.Dispose();
            p.Dispose();
        }
    }

    /// <summary>The DevTools WebSocket: numbered commands with their answers, and events.</summary>
    internal sealed class Canal : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim envio = new SemaphoreSlim(1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> pendientes = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly ConcurrentDictionary<int, Action<Dictionary<string, object>>> previos = new ConcurrentDictionary<int, Action<Dictionary<string, object>>>();
        int ultimo;

        /// <summary>sessionId (null for the browser), method, params.</summary>
        public event Action<string, string, Dictionary<string, object>> Evento;

        public bool Abierto => socket.State == WebSocketState.Open;

        public static JavaScriptSerializer Serializador() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        public static string Json(object valor) => Serializador().Serialize(valor);

        public async Task Conectar(Uri direccion)
        {
            await socket.ConnectAsync(direccion, CancellationToken.None).ConfigureAwait(false);
            Leer();
        }

        /// <summary>Sends a command; antes, when given, sees the result on the reading thread, in order with
        /// the events.</summary>
        public async Task<Dictionary<string, object>> Enviar(string metodo, string parametros, string sesion, Action<Dictionary<string, object>> antes = null)
        {
            int id = Interlocked.Increment(ref ultimo);
            var respuesta = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            pendientes[id] = respuesta;
            if (antes != null) previos[id] = antes;
            string mensaje = "{\"id\":" + id + ",\"method\":" + Json(metodo) + ",\"params\":" + (string.IsNullOrWhiteSpace(parametros) ? "{}" : parametros) +
                (sesion == null ? "" : ",\"sessionId\":" + Json(sesion)) + "}";
            await envio.WaitAsync().ConfigureAwait(false);
            try { await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(mensaje)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            catch { pendientes.TryRemove(id, out respuesta); previos.TryRemove(id, out antes); throw; }
            finally { envio.Release(); }
            return await respuesta.Task.ConfigureAwait(false);
        }

        async void Leer()
        {
            var bloque = new byte[1 << 16];
            var mensaje = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(new ArraySegment<byte>(bloque), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    mensaje.Write(bloque, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string texto = Encoding.UTF8.GetString(mensaje.GetBuffer(), 0, (int)mensaje.Length);
                    mensaje.SetLength(0);
                    try { Procesar(Serializador().Deserialize<Dictionary<string, object>>(texto)); } catch (Exception) { }
                }
            }
            catch (Exception) { }
            foreach (int id in pendientes.Keys.ToArray())
                if (pendientes.TryRemove(id, out var p)) p.TrySetException(new Exception("Chromium cerró la conexión de DevTools."));
        }

        void Procesar(Dictionary<string, object> m)
        {
            if (m.TryGetValue("id", out object id))
            {
                if (!pendientes.TryRemove(Convert.ToInt32(id), out var p)) return;
                var resultado = m.TryGetValue("result", out object r) ? r as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
                if (previos.TryRemove(Convert.ToInt32(id), out var antes)) antes(resultado);
                if (m.TryGetValue("error", out object error)) p.TrySetException(new Exception("DevTools: " + ((error as Dictionary<string, object>)?["message"] ?? error)));
                else p.TrySetResult(resultado);
            }
            else if (m.TryGetValue("method", out object metodo))
            {
                m.TryGetValue("sessionId", out object sesion);
                m.TryGetValue("params", out object p);
                Evento?.Invoke(sesion as string, (string)metodo, p as Dictionary<string, object> ?? new Dictionary<string, object>());
            }
        }

        public void Dispose()
        {
            try { socket.Abort(); } catch (Exception) { }
            socket.Dispose();
        }
    }
}
