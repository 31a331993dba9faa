/*
 * Runs the main window's embedded WhatsApp Web browser. PruebasAlIniciar is a self-check that uses
 * a throwaway browser profile: it switches the window to its active state, runs local pages and
 * scripts, records each pass or fail in result through PruebasInterfaz.Check, and ends by
 * returning the window to idle. PedirCuenta starts the real session: it creates the environment on
 * the persistent profile, configures and hooks the core, then navigates. The iniciandoWeb flag
 * keeps calls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace MultienviosPortable {
    public partial class Ventana : Form {
        async Task PruebasAlIniciar(List<string> result) {
            navegadorWeb=new WebView2{Dock=DockStyle.Fill};
            zonaWeb.Controls.Add(navegadorWeb);
            // A new GUID-named temp folder gives each self-check an empty profile separate from
            // the one PerfilNavegador returns.
            string perfilPrueba=Path.Combine(Path.GetTempPath(),"MWSP-Recuperacion-"+Guid.NewGuid().ToString("N"));
            CoreWebView2Environment entornoPrueba=await CoreWebView2Environment.CreateAsync(null,perfilPrueba,null);
            await navegadorWeb.EnsureCoreWebView2Async(entornoPrueba);
            // The no-op callback configures dialog handling but discards the notices.
            DialogosWeb.Configurar(navegadorWeb.CoreWebView2,aviso=>{});
            SetActivo(true);
            // SetActivo(true) simulates a running batch, during which the browser must stay
            // enabled.
            PruebasInterfaz.Check(navegadorWeb.Enabled,"El lote mantiene habilitado el navegador durante la navegación",result);
            // Counts open forms before navigating; the same count afterwards shows that no modal
            // form was opened.
            int vigilancia=System.Windows.Forms.Application.OpenForms.Count;
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the WebView2 event handler.
            var arranque=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<CoreWebView2NavigationCompletedEventArgs> alCargar=(s,a)=>arranque.TrySetResult(a.IsSuccess);
            navegadorWeb.CoreWebView2.NavigationCompleted+=alCargar;
            navegadorWeb.NavigateToString("<html><body>Prueba local de recuperación</body></html>");
            // Throws a timeout if the page hasn't loaded within 5000 ms. The handler is detached
            // afterwards so later navigations leave this source alone.
            await RespuestaWeb.Esperar(arranque.Task,Task.Delay,5000);
            navegadorWeb.CoreWebView2.NavigationCompleted-=alCargar;
            PruebasInterfaz.Check(System.Windows.Forms.Application.OpenForms.Count==vigilancia&&Enabled&&estado.Text.Contains("simulado"),"Error desde un callback web informa sin diálogo modal ni bloquear la ventana",result);
            // Puts login-screen text in the page, which LeerVinculacion should report as
            // "vincular"; the notice then shows and row 4 of contenidoVinculacion grows to 100.
            await navegadorWeb.ExecuteScriptAsync("document.body.innerHTML='<div>Escanea para iniciar sesión</div>';");
            string estadoVinculacion=await LeerVinculacion();
            MostrarEstadoVinculacion(estadoVinculacion);
            int mensajesAntes=licencias.Consultar().Mensajes;
            PruebasInterfaz.Check(estadoVinculacion=="vincular"&&avisoVinculacion.Visible&&contenidoVinculacion.RowStyles[4].Height==100,"Pantalla de QR muestra instrucciones de vinculación sin diálogo modal",result);
            // An element with id pane-side counts as a linked session. The notice hides, row 4
            // shrinks to 28, and the trial message count read earlier must not change.
            await navegadorWeb.ExecuteScriptAsync("document.body.innerHTML='<div id=\"pane-side\">Chats</div>';");
            estadoVinculacion=await LeerVinculacion();MostrarEstadoVinculacion(estadoVinculacion);
            PruebasInterfaz.Check(estadoVinculacion=="conectado"&&!avisoVinculacion.Visible&&contenidoVinculacion.RowStyles[4].Height==28&&licencias.Consultar().Mensajes==mensajesAntes,"Detectar vinculación retira el aviso sin consumir el cupo de prueba",result);
            int ticks=0;
            // At a 20 ms interval the timer can tick about 11 times during the 220 ms wait on a
            // task that never completes. Requiring at least 2 ticks shows the wait left the
            // message loop running.
            using(var reloj=new System.Windows.Forms.Timer{Interval=20}){reloj.Tick+=(s,a)=>ticks++;reloj.Start();bool vencio=false;try{await RespuestaWeb.Esperar(new TaskCompletionSource<string>().Task,Task.Delay,220);}catch(TimeoutException){vencio=true;}
            PruebasInterfaz.Check(vencio&&ticks>=2,"Operación sin respuesta vence y la interfaz sigue procesando eventos",result);}
            var core=navegadorWeb.CoreWebView2;bool avisoSalida=false;
            // Default script dialogs are turned off, so WebView2 raises ScriptDialogOpening
            // instead of showing a native dialog. Accepting the beforeunload prompt lets the
            // navigation go on.
            core.ScriptDialogOpening+=(s,a)=>{avisoSalida=true;if(a.Kind==CoreWebView2ScriptDialogKind.Beforeunload)a.Accept();};
            // A synthetic click sent through DevTools gives the page a user gesture, because
            // Chromium shows beforeunload prompts only on pages the user has interacted with.
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent","{\"type\":\"mousePressed\",\"x\":20,\"y\":20,\"button\":\"left\",\"clickCount\":1}");
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent","{\"type\":\"mouseReleased\",\"x\":20,\"y\":20,\"button\":\"left\",\"clickCount\":1}");
            await core.ExecuteScriptAsync("window.onbeforeunload=function(e){e.preventDefault();e.returnValue='Cambios pendientes';return 'Cambios pendientes';};");
            var salida=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<CoreWebView2NavigationCompletedEventArgs> alSalir=(s,a)=>salida.TrySetResult(a.IsSuccess);
            // BeginInvoke posts the navigation so it runs from the message loop after this method
            // has started awaiting salida.
            core.NavigationCompleted+=alSalir;BeginInvoke(new Action(()=>core.Navigate("about:blank")));
            // A timeout is rethrown with the dialog flag and the current URL, which show whether
            // the prompt fired or the navigation stalled.
            try{await RespuestaWeb.Esperar(salida.Task,Task.Delay,12000);}catch(Exception ex){throw new Exception("Prueba salida: evento="+avisoSalida+", URL="+core.Source,ex);}
            core.NavigationCompleted-=alSalir;PruebasInterfaz.Check(avisoSalida&&core.Source=="about:blank"&&!core.Settings.AreDefaultScriptDialogsEnabled,"Aviso real de salida se resuelve sin cuadro y la navegación continúa",result);
            bool cancelada=false;
            // The delay factory throws OperationCanceledException, and the check expects Esperar
            // to pass it on instead of reporting a timeout.
            try{await RespuestaWeb.Esperar(new TaskCompletionSource<string>().Task,ms=>{throw new OperationCanceledException();},12000);}catch(OperationCanceledException){cancelada=true;}
            PruebasInterfaz.Check(cancelada,"Una operación web pendiente permite cancelación",result);
            // Returning to idle should enable start, the table and the header reload, and disable
            // pause and stop.
            SetActivo(false);
            PruebasInterfaz.Check(iniciar.Enabled&&tabla.Enabled&&recargarCabecera.Enabled&&!pausar.Enabled&&!detener.Enabled,"Al terminar se recuperan los controles de campaña y recarga",result);
        }
        async void PedirCuenta() {
            // Returns at once in render mode, while a start is in progress, or once a core exists.
            // A control left without a core by a failed attempt is reused.
            if(VistaProducto.Render||iniciandoWeb||navegadorWeb!=null&&navegadorWeb.CoreWebView2!=null)return;
            // Set before the first await so a second call made during the awaits is rejected. The
            // outer finally clears it on every exit, including the early return after disposal.
            iniciandoWeb=true;
            try{
                try{
                    MostrarConexion("Conectando con WhatsApp Web…");
                    // Both catch blocks stop vigilanciaConexion; after a successful start it keeps
                    // running once this method returns.
                    vigilanciaConexion.Start();
                    // The control is created hidden, and nothing in this method makes it visible.
                    if(navegadorWeb==null){navegadorWeb=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=superficie};zonaWeb.Controls.Add(navegadorWeb);navegadorWeb.Visible=false;}
                    // Uses the persistent profile with a Spanish interface. Creating the
                    // environment and initializing the core each time out after 15000 ms, and a
                    // timeout ends in the generic connection message.
                    Microsoft.Web.WebView2.Core.CoreWebView2Environment env=await RespuestaWeb.Esperar(CoreWebView2Environment.CreateAsync(null,PerfilNavegador(),new CoreWebView2EnvironmentOptions("--lang=es")),Task.Delay,15000);
                    // The form may have closed during the await; in that case initialization is
                    // skipped.
                    if(IsDisposed)return;
                    await RespuestaWeb.Esperar(navegadorWeb.EnsureCoreWebView2Async(env),15000);
                    navegadorWeb.ZoomFactor=0.85;
                    CoreWebView2 core=navegadorWeb.CoreWebView2;core.Settings.AreDevToolsEnabled=false;core.Settings.IsStatusBarEnabled=false;core.Settings.IsBuiltInErrorPageEnabled=false;
                    DialogosWeb.Configurar(core,lh);
                    // Handlers are attached before Navigate so the events of the first navigation
                    // are received.
                    core.PermissionRequested+=li;core.NavigationStarting+=lj;core.NewWindowRequested+=lk;core.NavigationCompleted+=ll;
                    core.Navigate("https://web.whatsapp.com/");
                }catch(WebView2RuntimeNotFoundException){
                    vigilanciaConexion.Stop();
                    MostrarConexion("Falta el componente de navegador.\nInstala Microsoft Edge WebView2 Runtime y reinicia el programa.");
                }catch(Exception){
                    vigilanciaConexion.Stop();
                    MostrarConexion("No se pudo conectar con WhatsApp Web.\nRevisa tu conexión y vuelve a intentarlo.");
                }
            }finally{iniciandoWeb=false;}
        }
    }
}
