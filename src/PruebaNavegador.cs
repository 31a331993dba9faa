/*
 * Opens an invisible WebView2 window with a throwaway profile folder in the temp directory,
 * navigates to WhatsApp Web and writes one OK or ERROR line to the output file without sending
 * anything. Whichever comes first decides the result and closes the form, which ends the loop
 * started by Application.Run: a finished navigation, an exception or the 45-second timer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MultienviosPortable
{
	public static class PruebaNavegador
	{
		public static void Ejecutar(string output)
		{
			string profile = Path.Combine(Path.GetTempPath(), "MultienviosWebTest-" + Guid.NewGuid().ToString("N"));
			using (Form form = new Form())
			using (WebView2 browser = new WebView2 { Dock = DockStyle.Fill })
			using (Timer timer = new Timer { Interval = 45000 })
			{
				bool ended = false;
				// The ended flag makes finish act once, so a timer tick after a completed
				// navigation cannot overwrite the result file or close the form again.
				Action<string> finish = delegate(string result)
				{
					if (ended) return;
					ended = true;
					File.WriteAllText(output, result);
					timer.Stop();
					form.Close();
				};
				form.ShowInTaskbar = false;
				form.Opacity = 0;
				form.Width = 800;
				form.Height = 650;
				form.Controls.Add(browser);
				timer.Tick += delegate { finish("ERROR: Tiempo agotado al cargar WhatsApp Web."); };
				form.Shown += async delegate(object sender, EventArgs e)
				{
					// The timer starts only once the form is shown, so the 45 s covers environment
					// creation as well as navigation.
					timer.Start();
					try
					{
						CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile);
						await browser.EnsureCoreWebView2Async(env);
						browser.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs args)
						{
							// Success needs both IsSuccess and the host web.whatsapp.com, so a
							// successful redirect to any other host is reported as an error.
							finish(args.IsSuccess && browser.Source.Host == "web.whatsapp.com" ?
								"OK: WebView2 inició y cargó https://web.whatsapp.com/ sin enviar mensajes. Runtime " + env.BrowserVersionString :
								"ERROR: Navegación: " + args.WebErrorStatus);
						};
						browser.CoreWebView2.Navigate("https://web.whatsapp.com/");
					}
					catch(Exception ex)
					{
						finish("ERROR: " + ex);
					}
				};
				Application.Run(form);
			}
		}
	}
}
