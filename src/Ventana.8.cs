/*
 * Runs a batch of contact rows through the embedded WhatsApp Web, either for real or as a dry
 * validation pass, and retries UI actions that fail transiently. Comenzar picks the eligible rows,
 * trims them with PoliticaLote according to the license, and saves the list to a timestamped
 * session file. It then walks the selection row by row, recording each outcome in the row's Estado
 * and in the journal. The shared flags activo, pausa and cancelar, together with the F8/F9
 * hotkeys, tie the loop to the pause and stop controls. A finally block always restores the idle
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MultienviosPortable
{
    public partial class Ventana : Form
    {
        async Task Comenzar(bool validar)
        {
            List<Contacto> lote;
            // Guards against re-entry while a batch is running; EndEdit commits any pending grid
            // edit so the filter sees the latest values.
            if (activo) return;
            tabla.EndEdit();

            // Validación rápida de filas antes de abrir/forzar WhatsApp Web.
            bool completa = licencias.Consultar().Completa;
            lote = filas.Where(Elegible).ToList();
            List<Contacto> seleccion = PoliticaLote.Seleccionar(lote, completa);
            // Rows the policy held back stay pending; with 25 eligible rows and 10 selected,
            // diferidas is 15.
            int diferidas = lote.Count - seleccion.Count;
            if (!seleccion.Any())
            {
                // The free-version message is shown only when eligible rows existed but the policy
                // selected none of them; otherwise nothing was eligible at all.
                Error(new Exception(!completa && lote.Count > 0
                    ? "En la versión gratuita solo la fila 2 puede enviar un adjunto. Añade texto a las demás filas para enviarlas."
                    : "No hay filas pendientes desde la fila inicial. Pega tus números o selecciona filas y usa Preparar reintento si deseas repetirlas."));
                return;
            }

            // In validation mode the WhatsApp link check, the license quota check and the
            // confirmation dialog are all skipped.
            if (!validar)
            {
                try { await GarantizarWhatsAppVinculado(); }
                catch (Exception ex) { Error(ex); return; }
                await Task.Delay(1);
            }
            if (!validar)
            {
                // ComprobarLote receives both the row count and the attachment count, so the quota
                // covers both limits; on failure the license display is refreshed before aborting.
                try { GuardarAutomatico(); licencias.ComprobarLote(seleccion.Count, seleccion.Count(PoliticaLote.ConAdjunto)); }
                catch (Exception ex) { Error(ex); ActualizarLicencia(); return; }
            }
            if (!validar)
            {
                if (MessageBox.Show(this,
                    "Se procesarán " + seleccion.Count + " filas en el WhatsApp Web integrado." +
                    (completa ? "" : "\nVersión gratuita: hasta 10 por lote. Solo la fila 2 enviará un adjunto; las demás enviarán únicamente texto.") +
                    (diferidas > 0 ? "\nOtras " + diferidas + " filas permanecerán pendientes." : "") +
                    "\n\nNo uses ese WhatsApp durante el lote. Puedes ver el progreso aquí mismo.\n\nF8 pausa · F9 o Esc detiene. ¿Iniciar?",
                    "Iniciar lote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            try
            {
                autoGuardar.Stop(); GuardarAutomatico();
                string hist = Path.Combine(baseDir, ".Datos", "Historial");
                Directory.CreateDirectory(hist);
                // A validation run reuses an existing session path, so a later validation after a
                // real run does not create a new history file; a real run always starts a new one.
                if (!validar || sesion == "")
                    sesion = Path.Combine(hist, "Lista-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".csv");
                log = Path.ChangeExtension(sesion, ".log");
                Archivos.Guardar(sesion, filas);
                licencias.ComenzarLote();
                activo = true; pausa = cancelar = false; SetActivo(true);
                progreso.Maximum = seleccion.Count; progreso.Value = 0;
                if (!validar)
                {
                // Win32 hotkeys with MOD_NOREPEAT (0x4000): id 1 is F8 (0x77) and id 2 is F9
                // (0x78), matching the pause and stop keys named in the prompt.
                Nativo.RegisterHotKey(Handle, 1, 0x4000, 0x77); Nativo.RegisterHotKey(Handle, 2, 0x4000, 0x78);
                await Esperar(100);
                }

                int ok = 0, fail = 0;
                try
                {
                    foreach (var c in seleccion)
                    {
                        // Awaiting Esperar between rows lets pause and cancel take effect before
                        // the next row begins.
                        await Esperar(100);
                        string adj = PoliticaLote.Adjunto(c, completa);
                        string tel;
                        try
                        {
                            tel = Archivos.Numero(c.Numero, pais.Text);
                            if (adj != "" && !File.Exists(adj))
                            {
                                if (soloTexto.Checked && !string.IsNullOrWhiteSpace(c.Mensaje)) adj = "";
                                else throw new Exception("No se encontró el adjunto: " + adj);
                            }
                            // A missing attachment is dropped only when "solo texto" is checked
                            // and the row has text; a row left with neither text nor attachment is
                            // always an error.
                            if (adj == "" && string.IsNullOrWhiteSpace(c.Mensaje))
                                throw new Exception("La fila no contiene mensaje ni adjunto válido.");
                        }
                        catch (Exception ex)
                        {
                            // Preparation errors count as failures and move on to the next row,
                            // but a validation pass never changes Estado or writes to the journal.
                            if (!validar) { c.Estado = "Error: " + ex.Message; Diario(c, c.Estado); }
                            fail++; estado.Text = "Fila " + c.Fila + ": " + ex.Message; tabla.Refresh(); progreso.Value++; continue;
                        }
                        if (validar) { ok++; estado.Text = "Validada fila " + c.Fila + " → +" + tel; progreso.Value++; continue; }
                        // The row is marked for review before sending, so an interruption never
                        // leaves it looking unsent or successful.
                        c.Estado = "Revisar: envío en curso";
                        Diario(c, c.Estado);
                        tabla.Refresh();
                        try
                        {
                            await EnviarChat(tel, c.Mensaje, adj);
                            c.Estado = "Procesado"; Diario(c, "Mensaje nuevo detectado en WhatsApp Web; entrega no confirmada"); ok++;
                            tabla.Refresh(); Actualizar(); progreso.Value++;
                            await Esperar((int)entre.Value * 1000);
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancel during the post-send wait keeps "Procesado"; otherwise the
                            // row is flagged as possibly partially sent. Rethrowing ends the whole
                            // batch.
                            if (c.Estado != "Procesado") { c.Estado = "Revisar: detenido, posible envío parcial"; Diario(c, c.Estado); }
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any send failure also stops the batch rather than continuing to the
                            // next row.
                            c.Estado = "Revisar: " + ex.Message; Diario(c, c.Estado); throw;
                        }
                    }
                    estado.Text = (validar ? "Validación sin envíos: " : "Lote terminado: ") + ok + " correctas, " + fail + " con errores. " + (validar ? "No se abrió ningún chat." : "Procesado no confirma recepción.") + (diferidas > 0 ? " Otras " + diferidas + " filas pendientes." : "");
                }
                catch (OperationCanceledException)
                {
                    estado.Text = "Detenido. Revisa la última fila antes de volver a marcarla pendiente.";
                }
                catch (Exception ex)
                {
                    estado.Text = "Detenido: " + ex.Message; Error(ex);
                }
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            finally
            {
                // Runs even when setup fails partway, so the hotkeys are unregistered and the form
                // returns to idle in every case.
                Nativo.UnregisterHotKey(Handle, 1); Nativo.UnregisterHotKey(Handle, 2);
                activo = false; SetActivo(false); pausa = false; PausaTexto();
                Activate();
                tabla.Refresh(); Actualizar();
            }
        }

        async Task PausarBotonAsync(Action action)
        {
            // Makes up to five attempts, retrying ExternalException with 200 ms waits after
            // attempts 0–3. An exception on the fifth attempt propagates to the caller.
            for (int attempt = 0; ; attempt++)
            {
                try { action(); return; }
                catch (ExternalException) when (attempt < 4) { await Esperar(200); }
            }
        }
    }
}
