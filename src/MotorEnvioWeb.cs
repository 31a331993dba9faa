/*
 * Drives a chat web page hosted in WebView2 to send one message, with optional text and an
 * optional attachment, and proves it was sent. Every page step runs through a JavaScript bridge
 * loaded from an embedded resource, and file upload and typing use DevTools protocol calls.
 * PrepararYEnviar checks the chat and draft, attaches the file, inserts the caption or text and
 * verifies it. It then clicks send and waits for a new outgoing id. Any failed check throws before
 * the send click, except the final confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MultienviosPortable
{
	public class MotorEnvioWeb
	{
		private readonly Func<string, Task<string>> script;

		private readonly Func<string, string, Task<string>> cdp;

		private readonly Func<int, Task> esperar;

		private readonly Action consumir;

		/// <summary>
		/// Bridge script text, read once in the constructor and prepended to every evaluation.
		/// </summary>
		private readonly string bridge;

		private readonly Microsoft.Web.WebView2.Core.CoreWebView2 browserCore;

		/// <summary>
		/// Builds DevTools parameter JSON from anonymous objects, e.g. new { text = "hi" } gives
		/// {"text":"hi"}.
		/// </summary>
		public static string Json(object value)
		{
			return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value);
		}

		public MotorEnvioWeb(Func<string, Task<string>> eval, Func<string, string, Task<string>> protocol, Func<int, Task> wait, Action quota, Microsoft.Web.WebView2.Core.CoreWebView2 core = null)
		{
			this.browserCore = core;
			this.script = ((string js) => RespuestaWeb.Esperar<string>(eval(js), wait, 12000));
			this.cdp = ((string name, string data) => RespuestaWeb.Esperar<string>(protocol(name, data), wait, 12000));
			this.esperar = wait;
			this.consumir = quota;
			using (System.IO.Stream stream = typeof(MotorEnvioWeb).Assembly.GetManifestResourceStream("MULTIENVIOS.MotorWeb.js"))
			{
				using (System.IO.StreamReader streamReader = new System.IO.StreamReader(stream))
				{
					this.bridge = streamReader.ReadToEnd();
				}
			}
		}

		private async Task<T> Eval<T>(string call)
		{
			// Prepending the bridge means window.__mwsp is redefined in the same evaluation as the
			// call, so each call has it even if the page reloaded.
			string value = await this.script(this.bridge + "\nwindow.__mwsp." + call);
			return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(value);
		}

		/// <summary>
		/// Polls a boolean bridge call up to attempts times, 400 ms apart. For example, 150
		/// attempts is about 60 s of pauses, after which it throws with error as the message.
		/// </summary>
		private async Task Until(string call, string error, int attempts)
		{
			for (int i = 0; i < attempts; i++)
			{
				await this.esperar(0);
				if (await this.Eval<bool>(call))
				{
					return;
				}
				await this.esperar(400);
			}
			throw new Exception(error);
		}

		public async Task PrepararYEnviar(string texto, string archivo)
		{
			await this.Until("chat()", "No se abrió el chat. Comprueba el número y la conexión; no se pulsó Enviar.", 150);
			// Re-checks the chat after a pause, so a page that matched chat() briefly and then
			// changed is caught before anything is typed.
			await this.esperar(800);
			if (!(await this.Eval<bool>("chat()")))
			{
				throw new Exception("WhatsApp muestra un aviso o no abrió el chat. Revísalo antes de reintentar.");
			}
			string text = await this.Eval<string>("draft()");
			string text2 = text;
			// A leftover draft would be sent mixed with this message, so any non-blank draft stops
			// the row.
			if (!string.IsNullOrWhiteSpace(text2))
			{
				throw new Exception("Ese chat tiene un borrador. Revísalo y bórralo antes de volver a intentar esta fila.");
			}
			bool flag = !string.IsNullOrEmpty(archivo);
			if (flag)
			{
				if (!File.Exists(archivo))
				{
					throw new Exception("No se encontró el adjunto.");
				}
				// The result selects the media path or the document path in both upload branches
				// and in send().
				bool image = PoliticaLote.EsMultimedia(archivo);
				if (!(await this.Eval<bool>("attach()")))
				{
					throw new Exception("No se encontró el botón de adjuntar de WhatsApp Web.");
				}
				if (this.browserCore != null)
				{
					await this.CargarAdjunto(image, archivo);
				}
				else
				{
					// Without a CoreWebView2, the bridge must expose an input with id
					// mwsp-file-input. The code finds it from the document root and fills it with
					// the absolute file path.
					await this.Until("fileInput(" + (image ? "true" : "false") + ")", "No se encontró un selector de archivo compatible en WhatsApp Web.", 20);
					System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
					string root = await this.cdp("DOM.getDocument", "{}");
					Dictionary<string, object> dictionary = ser.Deserialize<Dictionary<string, object>>(root);
					Dictionary<string, object> dictionary2 = (Dictionary<string, object>)dictionary["root"];
					System.Web.Script.Serialization.JavaScriptSerializer ser2 = new System.Web.Script.Serialization.JavaScriptSerializer();
					string node = await this.cdp("DOM.querySelector", MotorEnvioWeb.Json(new
					{
						nodeId = Convert.ToInt32(dictionary2["nodeId"]),
						selector = "#mwsp-file-input"
					}));
					Dictionary<string, object> dictionary3 = ser2.Deserialize<Dictionary<string, object>>(node);
					// DOM.querySelector reports nodeId 0 when nothing matches, so both a missing
					// key and 0 mean the input is gone.
					if (!dictionary3.ContainsKey("nodeId") || Convert.ToInt32(dictionary3["nodeId"]) == 0)
					{
						throw new Exception("El selector de adjunto dejó de estar disponible.");
					}
					await this.cdp("DOM.setFileInputFiles", MotorEnvioWeb.Json(new
					{
						nodeId = Convert.ToInt32(dictionary3["nodeId"]),
						files = new string[]
						{
							Path.GetFullPath(archivo)
						}
					}));
				}
				bool preview = false;
				// Checks for an upload error before the preview on each pass, up to 150 passes 400
				// ms apart.
				for (int num = 0; num < 150; num++)
				{
					string uploadError = await this.Eval<string>("uploadError()");
					string text3 = uploadError;
					if (!string.IsNullOrWhiteSpace(text3))
					{
						throw new Exception("WhatsApp rechazó el archivo: " + text3);
					}
					if (await this.Eval<bool>("preview()"))
					{
						preview = true;
						break;
					}
					await this.esperar(400);
				}
				if (!preview)
				{
					throw new Exception("WhatsApp no mostró la vista previa del archivo. Revisa su formato, tamaño y la conexión antes de reintentar.");
				}
			}
			if (!string.IsNullOrWhiteSpace(texto))
			{
				if (!(await this.Eval<bool>(flag ? "focusCaption()" : "focus()")))
				{
					throw new Exception("No se encontró el campo de mensaje o pie del adjunto. No se pulsó Enviar.");
				}
				// Insert the text as typed input into the focused field, then read it back and
				// compare the normalized forms. This catches text that landed in the wrong field
				// or was changed.
				await this.cdp("Input.insertText", MotorEnvioWeb.Json(new
				{
					text = texto
				}));
				string text4 = await this.Eval<string>(flag ? "captionText()" : "text()");
				string text5 = text4;
				string preparado = text5;
				if (MotorEnvioWeb.Normalizar(preparado) != MotorEnvioWeb.Normalizar(texto))
				{
					throw new Exception("El texto preparado no coincide con el mensaje. Revisa el borrador; no se pulsó Enviar.");
				}
			}
			await this.Until("canSend(" + (flag ? "true" : "false") + ")", "WhatsApp Web no habilitó el botón Enviar. Revisa el borrador.", 30);
			// Snapshot of outgoing message ids taken before the click. Success later means any id
			// not in this set.
			string[] previous = await this.Eval<string[]>("outgoing()");
			await this.esperar(0);
			// The quota is consumed only after every check has passed and just before the click. A
			// failure after this point still counts.
			this.consumir();
			if (!(await this.Eval<bool>("send(" + (flag ? "true" : "false") + ")")))
			{
				throw new Exception("No se encontró un único botón Enviar. Revisa el chat antes de reintentar.");
			}
			// Attachments get 750 passes (about 300 s) and plain text 100 passes (about 40 s) to
			// show the new message.
			for (int num2 = 0; num2 < (flag ? 750 : 100); num2++)
			{
				await this.esperar(400);
				string[] array = await this.Eval<string[]>("outgoing()");
				string[] array2 = array;
				if (array2.Any((string id) => !previous.Contains(id)))
				{
					return;
				}
			}
			throw new Exception("Se pulsó Enviar, pero no se detectó el mensaje nuevo. Revisa el chat antes de reintentar.");
		}

		/// <summary>
		/// Intercepts the native file chooser instead of showing it. The Page.fileChooserOpened
		/// event gives the backendNodeId of the input, and the file is set on that node.
		/// </summary>
		private async Task CargarAdjunto(bool image, string archivo)
		{
			int backend = 0;
			EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs> evento = delegate(object sender, Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
			{
				System.Web.Script.Serialization.JavaScriptSerializer javaScriptSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
				Dictionary<string, object> dictionary = javaScriptSerializer.Deserialize<Dictionary<string, object>>(e.ParameterObjectAsJson);
				if (dictionary.ContainsKey("backendNodeId"))
				{
					backend = Convert.ToInt32(dictionary["backendNodeId"]);
				}
			};
			Microsoft.Web.WebView2.Core.CoreWebView2DevToolsProtocolEventReceiver receptor = this.browserCore.GetDevToolsProtocolEventReceiver("Page.fileChooserOpened");
			receptor.DevToolsProtocolEventReceived += evento;
			// Any failure is held until the handler is removed and interception is turned off, so
			// the browser is restored on every path before the error is rethrown.
			Exception ex = null;
			try
			{
				await this.cdp("Page.enable", "{}");
				await this.cdp("Page.setInterceptFileChooserDialog", "{\"enabled\":true}");
				if (!(await this.Eval<bool>("chooseAttachment(" + (image ? "true" : "false") + ")")))
				{
					throw new Exception("No se encontró la opción de " + (image ? "fotos y videos" : "documento") + " en WhatsApp Web.");
				}
				int num = 0;
				// The event handler sets backend, and this loop waits up to 30 × 200 ms = 6 s for
				// it.
				while (backend == 0 && num < 30)
				{
					await this.esperar(200);
					num++;
				}
				if (backend == 0)
				{
					throw new Exception("WhatsApp Web no abrió el selector de archivo.");
				}
				await this.cdp("DOM.setFileInputFiles", MotorEnvioWeb.Json(new
				{
					backendNodeId = backend,
					files = new string[]
					{
						Path.GetFullPath(archivo)
					}
				}));
			}
			catch (Exception ex2)
			{
				ex = ex2;
			}
			receptor.DevToolsProtocolEventReceived -= evento;
			await this.cdp("Page.setInterceptFileChooserDialog", "{\"enabled\":false}");
			if (ex != null)
			{
				throw ex;
			}
		}

		public static string Normalizar(string s)
		{
			return (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\u00A0", " ").Trim();
		}
	}
}
