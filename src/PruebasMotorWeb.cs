/*
 * Runs an end-to-end check of MotorEnvioWeb against a real WebView2 control loaded with a small
 * simulated chat page, then writes one result line per check, or an error text, to the given
 * output file. Ejecutar builds a hidden form and a timer, and once the form is shown it creates a
 * WebView2 environment in a fresh temporary profile folder. Each scenario reloads the page through
 * Load, arranges the DOM, calls PrepararYEnviar and reads window.sent back through script. The
 * counter consumed is shared by the engines built with make and by the cancel scenario, so the
 * expected counts 1 to 4 hold only while the scenarios run in this order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MultienviosPortable
{
    // Corre pruebas del motor web con WebView2 real y un WhatsApp Web simulado,
    // escribiendo el resultado en un archivo.
    public static class PruebasMotorWeb
    {
        /// <summary>
        /// The page mimics the chat flow. The plus button reveals two file inputs and a menu whose
        /// items click them, and choosing a file opens a dialog with a caption box and a send
        /// button. send increments window.sent and stores the sent text, appends a row with a
        /// data-id and an "Enviado" label unless window.emit is false, then removes the dialog or
        /// clears the editor. Each reload resets window.sent to 0.
        /// </summary>
        private const string Html =
            "<!doctype html><html><body>" +
            "<aside id='pane-side'></aside>" +
            "<div id='main'><div id='messages'></div>" +
            "<footer><div id='ed' role='textbox' contenteditable='true' " +
            "style='width:400px;height:60px'></div>" +
            "<button onclick='attach()'><span data-icon='plus-rounded'>+</span></button>" +
            "<button onclick='send(false)'><span data-icon='send'>Send</span></button></footer></div>" +
            "<div id='files' hidden>" +
            "<input type='file' accept='image/*,video/*' onchange='preview()'>" +
            "<input type='file' accept='*' onchange='preview()'></div>" +
            "<script>\r\n" +
            "window.sent=0;window.last='';window.emit=true;\r\n" +
            "function attach(){document.getElementById('files').hidden=false;" +
            "let m=document.getElementById('menu');if(m)m.remove();" +
            "m=document.createElement('div');m.id='menu';" +
            "m.innerHTML='<button role=menuitem aria-label=\"Fotos y videos\" onclick=\"document.querySelector(\\'input[accept*=image]\\').click()\">Foto</button>" +
            "<button role=menuitem aria-label=Documento onclick=\"document.querySelectorAll(\\'input[type=file]\\')[1].click()\">Documento</button>';" +
            "document.body.appendChild(m);}\r\n" +
            "function preview(){const d=document.createElement('div');d.setAttribute('role','dialog');" +
            "d.innerHTML='<div id=caption role=textbox contenteditable=true style=width:400px;height:60px></div>" +
            "<div role=button aria-label=\"Enviar 1 seleccionado\" onclick=send(true)>Send</div>';" +
            "document.body.appendChild(d);}\r\n" +
            "function send(file){window.sent++;window.last=document.getElementById(file?'caption':'ed').innerText;" +
            "if(window.emit){const d=document.createElement('div');d.setAttribute('data-id','id_'+window.sent);" +
            "d.innerHTML='<span aria-label=\" Enviado \"></span>';document.getElementById('messages').appendChild(d);}" +
            "if(file)document.querySelector('[role=dialog]').remove();else document.getElementById('ed').innerText='';}\r\n" +
            "</script></body></html>";

    /// <summary>
    /// The handler is attached before NavigateToString so a fast completion is not missed, and it
    /// is removed in finally so repeated loads do not pile up handlers. TrySetResult ignores any
    /// extra completion events.
    /// </summary>
    static async Task Load(WebView2 browser)
    {
        var done = new TaskCompletionSource<bool>();
        EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = (s, e) => done.TrySetResult(true);
        browser.CoreWebView2.NavigationCompleted += handler;
        try
        {
            browser.NavigateToString(Html);
            await done.Task;
        }
        finally { browser.CoreWebView2.NavigationCompleted -= handler; }
    }

    /// <summary>
    /// Blocks the calling thread inside Application.Run until finish closes the form, and
    /// overwrites output with the result text.
    /// </summary>
    public static void Ejecutar(string output)
    {
        var results = new List<string>();
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own folder and
        // browser profile.
        var folder = Path.Combine(Path.GetTempPath(), "MWSP-MotorTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Opacity 0 and no taskbar entry keep the window out of sight, but it is still shown, so
        // Shown fires and WebView2 gets a real window. The WinForms timer ticks on the UI thread
        // after 100000 ms, that is 100 seconds.
        using (var form = new Form { ShowInTaskbar = false, Opacity = 0, Width = 900, Height = 700 })
        using (var browser = new WebView2 { Dock = DockStyle.Fill })
        using (var timeout = new Timer { Interval = 100000 })
        {
            form.Controls.Add(browser);
            // finish can be reached from the timeout tick, from the normal end and from the catch
            // block, and ended makes sure only the first of these writes the file.
            var ended = false;
            Action<string> finish = text =>
            {
                if (ended) return;
                ended = true;
                File.WriteAllText(output, text);
                timeout.Stop();
                form.Close();
            };
            timeout.Tick += (s, e) => finish("ERROR: Tiempo agotado en pruebas del motor web.");
            form.Shown += async (s, e) =>
            {
                timeout.Start();
                try
                {
                    // A null browser folder uses the installed WebView2 runtime, and the user data
                    // goes into the run's own Perfil folder.
                    var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "Perfil"));
                    await browser.EnsureCoreWebView2Async(env);
                    // With the control disabled, nothing can be clicked by hand, so the engine has
                    // to act through script and DevTools calls.
                    browser.Enabled = false;
                    var consumed = 0;
                    // Caps every pause the engine asks for at 25 ms, so a requested 2000 ms delay
                    // becomes 25 ms and the run stays short.
                    Func<int, Task> wait = ms => Task.Delay(Math.Min(ms, 25));
                    // Engines from make count each consumption in consumed and get no
                    // CoreWebView2, which lets the checks below track cumulative counts.
                    Func<MotorEnvioWeb> make = () => new MotorEnvioWeb(
                        browser.ExecuteScriptAsync,
                        (method, data) => browser.CoreWebView2.CallDevToolsProtocolMethodAsync(method, data),
                        wait,
                        () => consumed++, null);
                    await Load(browser);
                    // The emoji, line break, double quote and ñ check that the text survives
                    // escaping into the editor.
                    var message = "Hola 👋\nTexto con tildes, comillas \" y ñ.";
                    await make().PrepararYEnviar(message, "");
                    var sent = await browser.ExecuteScriptAsync("window.sent");
                    PruebasInterfaz.Check(sent == "1" && consumed == 1,
                        "Texto Unicode y saltos de línea por el navegador con un solo clic", results);
                    await Load(browser);
                    // A role dialog notice marked aria-modal is added, and the engine is expected
                    // to still type and send past it.
                    await browser.ExecuteScriptAsync(
                        "const notice=document.createElement('div');notice.setAttribute('role','dialog');" +
                        "notice.setAttribute('aria-modal','true');notice.textContent='Ahora puedes hacer llamadas y videollamadas en WhatsApp Web.';" +
                        "document.body.appendChild(notice);");
                    // This engine's consume callback does nothing, so consumed stays at 1 through
                    // the next two scenarios.
                    MotorEnvioWeb version = new MotorEnvioWeb(
                        browser.ExecuteScriptAsync,
                        (method, data) => browser.CoreWebView2.CallDevToolsProtocolMethodAsync(method, data),
                        wait, () => { }, null);
                    await version.PrepararYEnviar("Aviso informativo presente", "");
                    sent = await browser.ExecuteScriptAsync("window.sent");
                    PruebasInterfaz.Check(sent == "1", "Aviso de llamadas con role dialog no impide escribir y enviar", results);
                    await Load(browser);
                    // An alertdialog with the invalid-number text must make PrepararYEnviar throw
                    // before the send function runs.
                    await browser.ExecuteScriptAsync(
                        "const modal=document.createElement('div');modal.setAttribute('role','alertdialog');" +
                        "modal.setAttribute('aria-modal','true');modal.textContent='El número de teléfono no es válido';" +
                        "document.body.appendChild(modal);");
                    var blocked = false;
                    try { await version.PrepararYEnviar("No debe enviarse", ""); }
                    catch (Exception) { blocked = true; }
                    // "?" makes the check fail without another script call when no exception was
                    // thrown.
                    var rejected = blocked ? await browser.ExecuteScriptAsync("window.sent") : "?";
                    PruebasInterfaz.Check(blocked && rejected == "0", "Diálogo real de número inválido mantiene el bloqueo del envío", results);
                    var path = Path.Combine(folder, "Emblema de prueba.png");
                    // A 5 by 5 bitmap saved as PNG gives the image scenario a real image file.
                    using (var bitmap = new Bitmap(5, 5)) bitmap.Save(path, ImageFormat.Png);
                    await Load(browser);
                    await make().PrepararYEnviar("Imagen con pie", path);
                    sent = await browser.ExecuteScriptAsync("window.sent");
                    // consumed reaches 2 here, because the previous two scenarios used the engine
                    // with the no-op callback.
                    PruebasInterfaz.Check(sent == "1" && consumed == 2, "Archivo de imagen y pie mediante el selector del navegador", results);
                    var document = Path.Combine(folder, "Documento de prueba.pdf");
                    // Writes a minimal PDF header and end marker as the document to attach.
                    File.WriteAllText(document, "%PDF-1.4\n%%EOF");
                    await Load(browser);
                    await make().PrepararYEnviar("Documento adjunto", document);
                    sent = await browser.ExecuteScriptAsync("window.sent");
                    PruebasInterfaz.Check(sent == "1" && consumed == 3, "Documento por el selector de archivos y mensaje adjunto", results);
                    // Each extension gets its own file and a fresh page, and a no-op callback
                    // keeps consumed at 3.
                    foreach (var extension in new[] { ".mp3", ".wav", ".mp4", ".mov" })
                    {
                        var media = Path.Combine(folder, "Medio de ensayo" + extension);
                        File.WriteAllText(media, "archivo local de ensayo de selección");
                        await Load(browser);
                        var localMotor = new MotorEnvioWeb(browser.ExecuteScriptAsync,
                            (method, data) => browser.CoreWebView2.CallDevToolsProtocolMethodAsync(method, data),
                            wait, () => { }, null);
                        await localMotor.PrepararYEnviar("Adjunto " + extension, media);
                        sent = await browser.ExecuteScriptAsync("window.sent");
                        PruebasInterfaz.Check(sent == "1", "Flujo de selección, pie y envío en ensayo local: " + extension, results);
                    }
                    await Load(browser);
                    // Unlike the other engines, this one receives the CoreWebView2 instance as its
                    // last argument, and it reuses the PNG from the image scenario.
                    var nativeMotor = new MotorEnvioWeb(browser.ExecuteScriptAsync,
                        (method, data) => browser.CoreWebView2.CallDevToolsProtocolMethodAsync(method, data),
                        wait, () => { }, browser.CoreWebView2);
                    await nativeMotor.PrepararYEnviar("Selector nativo", path);
                    sent = await browser.ExecuteScriptAsync("window.sent");
                    PruebasInterfaz.Check(sent == "1", "Selector real interceptado funciona con el navegador bloqueado para interacción manual", results);
                    await Load(browser);
                    // A prefilled editor stands for a user's draft, so the engine must throw
                    // before clicking and without consuming, leaving consumed at 3 and sent at 0.
                    await browser.ExecuteScriptAsync("document.getElementById('ed').innerText='Borrador del usuario'");
                    var unsafeDraft = false;
                    try { await make().PrepararYEnviar("Nuevo", ""); } catch (Exception) { unsafeDraft = true; }
                    sent = unsafeDraft && consumed == 3 ? await browser.ExecuteScriptAsync("window.sent") : "?";
                    PruebasInterfaz.Check(unsafeDraft && consumed == 3 && sent == "0", "Borrador existente detiene el envío sin consumir prueba", results);
                    await Load(browser);
                    // With emit off, send still runs but no new message row appears, so the engine
                    // must throw after exactly one click: consumed 4, sent 1 and not 2.
                    await browser.ExecuteScriptAsync("window.emit=false");
                    var unverified = false;
                    try { await make().PrepararYEnviar("Sin confirmación", ""); } catch (Exception) { unverified = true; }
                    sent = unverified && consumed == 4 ? await browser.ExecuteScriptAsync("window.sent") : "?";
                    PruebasInterfaz.Check(unverified && consumed == 4 && sent == "1", "Falta de mensaje nuevo detiene sin repetir el clic", results);
                    await Load(browser);
                    // The first pause throws, so cancellation must surface before any click or
                    // consumption and consumed stays at 4.
                    Func<int, Task> cancelWait = _ => { throw new OperationCanceledException(); };
                    var canceled = false;
                    var motor = new MotorEnvioWeb(browser.ExecuteScriptAsync,
                        (method, data) => browser.CoreWebView2.CallDevToolsProtocolMethodAsync(method, data),
                        cancelWait, () => consumed++, null);
                    try { await motor.PrepararYEnviar("Cancelado", ""); }
                    catch (OperationCanceledException) { canceled = true; }
                    sent = canceled && consumed == 4 ? await browser.ExecuteScriptAsync("window.sent") : "?";
                    PruebasInterfaz.Check(canceled && consumed == 4 && sent == "0", "Cancelar detiene antes de enviar o consumir cuota", results);
                    finish(string.Join(Environment.NewLine, results));
                }
                catch (Exception ex) { finish("ERROR: " + ex + Environment.NewLine + string.Join(Environment.NewLine, results)); }
            };
            // Runs the message loop on which the async Shown handler and its awaits continue, and
            // returns once finish closes the form.
            Application.Run(form);
        }
    }
    }
}
