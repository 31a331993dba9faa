/*
 * Drives WhatsApp Web inside an embedded WebView2 browser. It checks the licence against a web
 * service in the background, opens a purchase link in the default browser, and reads the
 * linked-device state by running a script in the page. To send, it navigates to a chat and hands
 * the message and attachment to MotorEnvioWeb. The flags consultandoWeb and revisandoVinculacion
 * stop each check from overlapping with itself, and Esperar is the shared pause- and cancel-aware
 * delay used while sending.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace MultienviosPortable {
    public partial class Ventana : Form {
        async Task ConsultarLicenciaWebSilencioso(){
            if(consultandoWeb||IsDisposed) return;
            consultandoWeb=true;
            try{
                // A full review is requested only when more than 30 minutes have passed; the
                // timestamp is set only after the call returns, so a failure leaves it old and the
                // next call retries.
                bool revisar=DateTime.UtcNow-ultimoEstadoWeb>TimeSpan.FromMinutes(30);
                bool desplegada=await Task.Run(()=>licencias.ConsultarWeb(revisar));
                if(revisar) ultimoEstadoWeb=DateTime.UtcNow;
                // The form may have closed during the await.
                if(IsDisposed)return;
                ActualizarLicencia();
                // Iterating a copy of OpenForms keeps forms that open or close during the loop
                // from disturbing the enumeration.
                if(desplegada)foreach(var f in Application.OpenForms.Cast<Form>().ToArray())if(f is DialogoLicencia d)d.MostrarEstado(licencias.Consultar(),"Compra confirmada. Licencia activada automáticamente.");
                }catch{}finally{consultandoWeb=false;}
        }
        async void ComprarLicencia(PlanComercial plan){
            // A failure to get the link and a failure to start the browser show the same message,
            // and the licence is left as it was.
            string link;try{link=await Task.Run(()=>licencias.IniciarCompraWeb(plan.Meses));}catch{MessageBox.Show(this,"No se pudo abrir la compra automática. Podés volver a intentarlo o escribir a soporte@multienvios.example. Tu licencia actual no cambia.","Code MWSP",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            try{var psi=new ProcessStartInfo(link){UseShellExecute=true};Process.Start(psi);}catch{MessageBox.Show(this,"No se pudo abrir la compra automática. Podés volver a intentarlo o escribir a soporte@multienvios.example. Tu licencia actual no cambia.","Code MWSP",MessageBoxButtons.OK,MessageBoxIcon.Information);}
        }
        async Task ComprobarVinculacion(){
            if(revisandoVinculacion||activo||IsDisposed||navegadorWeb==null||navegadorWeb.CoreWebView2==null||vistaConexion.Visible)return;
            revisandoVinculacion=true;try{MostrarEstadoVinculacion(await LeerVinculacion());}catch{}finally{revisandoVinculacion=false;}
        }
        /// <summary>
        /// ExecuteScriptAsync returns the script result as JSON, so a string comes back quoted and
        /// Deserialize&lt;string&gt; unquotes it.
        /// </summary>
        async Task<string> LeerVinculacion(){ string json=await RespuestaWeb.Esperar(navegadorWeb.ExecuteScriptAsync(ScriptVinculacion),Task.Delay,4000);return new JavaScriptSerializer().Deserialize<string>(json);}
        async Task GarantizarWhatsAppVinculado(){
            if(navegadorWeb==null||navegadorWeb.CoreWebView2==null)throw new Exception("WhatsApp Web todavía está cargando. Espera o recarga el navegador.");
            if(vistaConexion.Visible)throw new Exception("WhatsApp Web no está conectado. Pulsa Recargar y espera a que cargue.");
            if(!DestinoWhatsApp(navegadorWeb.CoreWebView2.Source))throw new Exception("Abre WhatsApp Web antes de iniciar envíos.");
            string estado=await LeerVinculacion();MostrarEstadoVinculacion(estado);
            // Any state other than "conectado" switches the panel to the linking view before
            // failing.
            if(estado!="conectado"){MostrarEstadoVinculacion("vincular");throw new Exception("Primero vincula tu WhatsApp: en tu teléfono abre Dispositivos vinculados y escanea el QR de la derecha.");}
        }
        async Task EnviarChat(string numero, string mensaje, string archivo){
            estado.Text="Abriendo +"+numero+" en WhatsApp Web…";
            var core=navegadorWeb.CoreWebView2;bool completed=false,success=false;
            // The handler only records the outcome; it is removed in finally so later navigations
            // don't touch these locals.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> done=(s,e)=>{completed=true;success=e.IsSuccess;};
            core.NavigationCompleted+=done;
            try{core.Navigate("https://web.whatsapp.com/send?phone="+Uri.EscapeDataString(numero));
                // At most 180 × 400 ms = 72 seconds, longer while paused; Esperar may throw on
                // cancel.
                for(int i=0;i<180&&!completed;i++)await Esperar(400);
                if(!completed||!success)throw new Exception("No se pudo abrir el chat. Comprueba la conexión a Internet.");
            }finally{core.NavigationCompleted-=done;}
            // The callback uses up one licence send, with archivo != "" marking an attachment, so
            // a null archivo also counts as one.
            var motor=new MotorEnvioWeb(navegadorWeb.ExecuteScriptAsync,core.CallDevToolsProtocolMethodAsync,Esperar,()=>{licencias.Consumir(archivo!="");ActualizarLicencia();},core);
            await motor.PrepararYEnviar(mensaje,archivo);
        }
        async Task Esperar(int ms){
            int resto=ms;
            while(resto>0||pausa){
                // The high bit 0x8000 of GetAsyncKeyState(27) means Escape is held down right now.
                if(cancelar||(Nativo.GetAsyncKeyState(27)&0x8000)!=0) throw new OperationCanceledException();
                if(pausa){await Task.Delay(100);continue;}
                // The wait goes in slices of up to 100 ms; for example, ms=250 sleeps 100, 100,
                // then 50.
                int paso=Math.Min(100,resto);await Task.Delay(paso);resto-=paso;
            }
            // With ms=0 and no pause the loop never runs, so cancellation is checked here as well.
            if(cancelar) throw new OperationCanceledException();
        }
    }
}
