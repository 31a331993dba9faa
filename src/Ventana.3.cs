/*
 * Extends the main window with window-frame theming, project create/open/import, a settings
 * dialog, licence display and rendering, and the WhatsApp Web connection panel. Most user actions
 * return early while `activo` is set, and `BloquearShell` disables the shell controls for that
 * same period. Project switches follow one order: commit pending grid edits, save the current
 * project, change `proyectoActivo`, then refresh the project list and save preferences.
 * `InstalarConexionWeb` builds the connection panel and its watchdog timer. `RecargarWeb`,
 * `MostrarConexion` and `ColorearConexion` then use those fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MultienviosPortable
{
	public partial class Ventana : Form
	{
		/// <summary>
		/// Sets the title-bar attributes through DWM. It returns early if the form has no handle,
		/// because reading `form.Handle` would create one. It also returns early when
		/// `VistaProducto.Render` is set.
		/// </summary>
		private void AplicarMarco(Form form)
		{
			if (!form.IsHandleCreated || VistaProducto.Render)
			{
				return;
			}
			// DWM reads this as a 4-byte int passed by reference: 1 when the theme is dark, 0
			// otherwise.
			int value = (EsOscuro() ? 1 : 0);
			DwmSetWindowAttribute(form.Handle, 20, ref value, 4);
			Color backColor = form.BackColor;
			Color texto = this.texto;
			// Packs each colour as 0x00BBGGRR. For example R=255, G=128, B=0 gives 255 | 32768 | 0
			// = 33023.
			int value2 = backColor.R | (backColor.G << 8) | (backColor.B << 16);
			int value3 = texto.R | (texto.G << 8) | (texto.B << 16);
			DwmSetWindowAttribute(form.Handle, 35, ref value2, 4);
			DwmSetWindowAttribute(form.Handle, 36, ref value3, 4);
		}
		/// <summary>
		/// Only reacts when the app follows the system theme. `BeginInvoke` queues `AplicarTema` on
		/// the form's thread and needs a live handle, which is why the handle check comes first.
		/// </summary>
		private void CambioTemaWindows(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
		{
			if (!IsDisposed && IsHandleCreated && tema == "Sistema")
			{
				BeginInvoke(new Action(AplicarTema));
			}
		}
		/// <summary>
		/// Does nothing before the project list exists. The title shows the active file name
		/// without its `.mwp` extension.
		/// </summary>
		private void RefrescarProyectos()
		{
			if (listaProyectos != null)
			{
				tituloProyecto.Text = Path.GetFileNameWithoutExtension(proyectoActivo);
				tituloProyecto.AutoEllipsis = true;
				RellenarListaProyectos();
			}
		}
		/// <summary>
		/// Ignored while a run is active. `EndEdit` commits any cell being edited so the first save
		/// includes it for the project being left.
		/// </summary>
		private void NuevoProyecto()
		{
			if (activo)
			{
				return;
			}
			try
			{
				PrepararListaGeneral();
				tabla.EndEdit();
				GuardarAutomatico();
				Directory.CreateDirectory(ProyectosDir);
				// Takes the first free number starting at 1. If "Nueva campaña 1.mwp" and "Nueva
				// campaña 2.mwp" exist, the new file is "Nueva campaña 3.mwp".
				int i = 1;
				string text;
				do
				{
					text = Path.Combine(ProyectosDir, "Nueva campaña " + i++ + ".mwp");
				}
				while (File.Exists(text));
				// `cargando` stays set while the fields are reset. The catch clears it again, so a
				// failure cannot leave it set.
				cargando = true;
				filas.Clear();
				mensajeComun.Text = "";
				imagenComun = "";
				imagenElegida.Text = "Sin imagen común";
				proyectoActivo = text;
				// The starting row goes back to 2, the same value the settings dialog edits as
				// "Comenzar en la fila".
				inicio.Value = 2m;
				Edicion.Asegurar(filas, 30);
				sesion = "";
				cargando = false;
				Actualizar();
				// This second save runs after `proyectoActivo` points at the new file. The first
				// save ran while the previous project was still active.
				GuardarAutomatico();
				RefrescarProyectos();
				GuardarPreferencias();
				estado.Text = "Nuevo proyecto. Pega tus números para comenzar.";
			}
			catch (Exception ex)
			{
				cargando = false;
				Error(ex);
			}
		}
		/// <summary>
		/// Ignored during a run or when the path is already open. If `Proyecto.Leer` throws,
		/// `proyectoActivo` has not yet changed and the previous project stays active.
		/// </summary>
		private void AbrirProyecto(string path)
		{
			if (activo || path == proyectoActivo)
			{
				return;
			}
			try
			{
				tabla.EndEdit();
				GuardarAutomatico();
				Proyecto.Leer(path, Cache);
				proyectoActivo = path;
				Cargar(path);
				RefrescarProyectos();
				GuardarPreferencias();
			}
			catch (Exception ex)
			{
				Error(ex);
			}
		}
		/// <summary>
		/// Turns text into a file name. Invalid characters become spaces, then surrounding spaces
		/// and trailing dots are removed. For example "Ventas: julio." becomes "Ventas  julio". It
		/// throws if the result is empty or longer than 90 characters.
		/// </summary>
		private string NombreSeguro(string value)
		{
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			foreach (char oldChar in invalidFileNameChars)
			{
				value = value.Replace(oldChar, ' ');
			}
			value = value.Trim().TrimEnd('.');
			if (value.Length == 0 || value.Length > 90)
			{
				throw new Exception("Escribe un nombre entre 1 y 90 caracteres.");
			}
			return value;
		}
		/// <summary>
		/// Returns the typed text when the user confirms, or null when the dialog closes any other
		/// way. The text is read before `using` disposes the form.
		/// </summary>
		private string PedirTexto(string title, string initial)
		{
			using Form form = new Form
			{
				Icon = Icon,
				Text = title,
				Size = new Size(490, 190),
				StartPosition = FormStartPosition.CenterParent,
				Font = Font,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false,
				MinimizeBox = false
			};
			TextBox textBox = new TextBox
			{
				Text = initial,
				Left = 20,
				Top = 20,
				Width = 430
			};
			Button button = new Button
			{
				Text = "Guardar",
				DialogResult = DialogResult.OK,
				Left = 330,
				Top = 75,
				Width = 120
			};
			form.Controls.Add(textBox);
			form.Controls.Add(button);
			// Pressing Enter clicks the button, and its `DialogResult` of OK closes the modal
			// dialog.
			form.AcceptButton = button;
			Pintar(form);
			return form.ShowDialog(this) == DialogResult.OK ? textBox.Text : null;
		}
		/// <summary>
		/// Reads the source first (as a project for `.mwp`, otherwise through `Archivos.Leer`), so
		/// an unreadable file throws before the name or the active project changes.
		/// </summary>
		private void ImportarComercial(string path)
		{
			if (activo)
			{
				return;
			}
			try
			{
				PrepararListaGeneral();
				GuardarAutomatico();
				if (Path.GetExtension(path).Equals(".mwp", StringComparison.OrdinalIgnoreCase))
				{
					Proyecto.Leer(path, Cache);
				}
				else
				{
					Archivos.Leer(path);
				}
				Directory.CreateDirectory(ProyectosDir);
				string text = NombreSeguro(Path.GetFileNameWithoutExtension(path));
				string text2 = Path.Combine(ProyectosDir, text + ".mwp");
				// Picks a free name. "Lista" gives "Lista.mwp", then "Lista (2).mwp", "Lista
				// (3).mwp" and so on.
				int num = 2;
				while (File.Exists(text2))
				{
					text2 = Path.Combine(ProyectosDir, text + " (" + num++ + ").mwp");
				}
				// Loads from the source path. `proyectoActivo` is only pointed at the new name
				// afterwards, so the following save runs with the copy's name active.
				Cargar(path);
				proyectoActivo = text2;
				GuardarAutomatico();
				RefrescarProyectos();
				GuardarPreferencias();
			}
			catch (Exception ex)
			{
				Error(ex);
			}
		}
		/// <summary>
		/// Edits copies of the live controls. The originals only change when the dialog returns OK,
		/// so cancelling leaves every setting untouched.
		/// </summary>
		private void Ajustes()
		{
			if (activo)
			{
				return;
			}
			using Form form = new Form
			{
				Icon = Icon,
				Text = "Configuración de envío",
				Size = new Size(550, 340),
				StartPosition = FormStartPosition.CenterParent,
				Font = Font,
				MaximizeBox = false,
				MinimizeBox = false,
				FormBorderStyle = FormBorderStyle.FixedDialog
			};
			TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				Padding = new Padding(24),
				ColumnCount = 2,
				RowCount = 8
			};
			tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70f));
			tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30f));
			List<NumericUpDown> list = new List<NumericUpDown>();
			// `array`, `array2` and `list` share indices, so the j-th copy is written back to the
			// j-th original.
			NumericUpDown[] array = new NumericUpDown[2] { inicio, entre };
			string[] array2 = new string[2] { "Comenzar en la fila", "Pausa entre envíos (segundos)" };
			for (int i = 0; i < array.Length; i++)
			{
				tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
				tableLayoutPanel.Controls.Add(new Label
				{
					Text = array2[i],
					Dock = DockStyle.Fill
				}, 0, i);
				// Each copy takes the original's `Minimum` and `Maximum`, so copying the value
				// back stays within range.
				NumericUpDown numericUpDown = new NumericUpDown
				{
					Minimum = array[i].Minimum,
					Maximum = array[i].Maximum,
					Value = array[i].Value,
					Dock = DockStyle.Top
				};
				list.Add(numericUpDown);
				tableLayoutPanel.Controls.Add(numericUpDown, 1, i);
			}
			CheckBox checkBox = new CheckBox
			{
				Text = "Omitir filas ya procesadas o por revisar",
				Checked = omitir.Checked,
				AutoSize = true
			};
			CheckBox checkBox2 = new CheckBox
			{
				Text = "Si falta el adjunto, enviar solo el texto",
				Checked = soloTexto.Checked,
				AutoSize = true
			};
			tableLayoutPanel.Controls.Add(checkBox, 0, 2);
			tableLayoutPanel.SetColumnSpan(checkBox, 2);
			tableLayoutPanel.Controls.Add(checkBox2, 0, 3);
			tableLayoutPanel.SetColumnSpan(checkBox2, 2);
			// Setting `DialogResult` closes the modal dialog with OK.
			Button value = Boton("Guardar configuración", delegate
			{
				form.DialogResult = DialogResult.OK;
			});
			tableLayoutPanel.Controls.Add(value, 0, 4);
			tableLayoutPanel.SetColumnSpan(value, 2);
			form.Controls.Add(tableLayoutPanel);
			Pintar(form);
			if (form.ShowDialog(this) == DialogResult.OK)
			{
				for (int j = 0; j < array.Length; j++)
				{
					array[j].Value = list[j].Value;
				}
				omitir.Checked = checkBox.Checked;
				soloTexto.Checked = checkBox2.Checked;
				// Only an accepted dialog schedules a save.
				ProgramarGuardado();
			}
		}
		/// <summary>
		/// Does nothing until both `licencias` and `plan` exist. Without a full licence, the label
		/// shows the fixed free-plan limits and the tooltip still shows `Detalle`.
		/// </summary>
		private void ActualizarLicencia()
		{
			if (licencias != null && !(plan == null))
			{
				EstadoLicencia estadoLicencia = licencias.Consultar();
				plan.Text = (estadoLicencia.Completa ? estadoLicencia.Detalle : "VERSIÓN GRATUITA\nHasta 10 mensajes por lote\nUn adjunto en la fila 2");
				ayuda.SetToolTip(plan, estadoLicencia.Detalle);
				RefrescarPerfil();
			}
		}
		/// <summary>
		/// Only prompts when a licence file exists at `RutaLicencia` but the queried state is not
		/// complete. The user is then taken straight to activation.
		/// </summary>
		private void AvisarLicenciaTrasladada()
		{
			if (!VistaProducto.Render && File.Exists(licencias.RutaLicencia) && !licencias.Consultar().Completa)
			{
				MessageBox.Show(this, licencias.Consultar().Detalle + "\n\nNecesitas una activación válida para esta ubicación.", "Activación necesaria", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				Activacion();
			}
		}
		private void Activacion()
		{
			if (!activo)
			{
				using Form form = CrearVentanaLicencia();
				Pintar(form);
				form.ShowDialog(this);
			}
		}
		/// <summary>
		/// Uses `vista` when given, otherwise the live licence state. The callbacks refresh the
		/// licence label after changes and theme any form the dialog opens. The caller owns and
		/// disposes the returned form.
		/// </summary>
		private Form CrearVentanaLicencia(EstadoLicencia vista = null)
		{
			DialogoLicencia dialogoLicencia = new DialogoLicencia(licencias, vista ?? licencias.Consultar(), delegate
			{
				ActualizarLicencia();
			}, delegate(Form f)
			{
				Pintar(f);
			}, CrearPlanes, emblema.Image, null);
			dialogoLicencia.Icon = Icon;
			dialogoLicencia.Font = Font;
			return dialogoLicencia;
		}
		/// <summary>
		/// Builds a sample licence state from `VistaProducto.Compacta`. "estandar", "plus" and
		/// "pro" replace the default free trial, and any other value keeps it. The first child
		/// control is then saved as an image at `path`.
		/// </summary>
		public void RenderizarLicencia(string path)
		{
			EstadoLicencia estadoLicencia = new EstadoLicencia
			{
				Completa = false,
				Detalle = "Prueba gratuita",
				Mensajes = 10,
				Adjuntos = 1
			};
			if (VistaProducto.Compacta == "estandar")
			{
				estadoLicencia = new EstadoLicencia
				{
					Completa = true,
					DuracionMeses = 1,
					Tipo = "1 mes",
					VenceUtc = DateTime.UtcNow.AddMonths(1),
					Cliente = "Cliente de ejemplo"
				};
			}
			if (VistaProducto.Compacta == "plus")
			{
				estadoLicencia = new EstadoLicencia
				{
					Completa = true,
					DuracionMeses = 12,
					Tipo = "12 meses",
					VenceUtc = DateTime.UtcNow.AddMonths(12)
				};
			}
			if (VistaProducto.Compacta == "pro")
			{
				estadoLicencia = new EstadoLicencia
				{
					Completa = true,
					Tipo = "Permanente"
				};
			}
			using Form form = CrearVentanaLicencia(estadoLicencia);
			Pintar(form);
			Control control = form.Controls[0];
			control.Font = form.Font;
			// The control is detached from the form and resized to the client area, so it lays out
			// on its own before being drawn.
			form.Controls.Remove(control);
			control.Dock = DockStyle.None;
			control.Size = form.ClientSize;
			control.CreateControl();
			control.PerformLayout();
			// Mono's DrawToBitmap leaves out child controls, so each control is drawn in turn.
			PopupRedondo.Guardar(control, 0, path);
			// Because the control was removed from the form, disposing the form would not dispose
			// it, so it is disposed here.
			control.Dispose();
		}
		/// <summary>
		/// Disables every shell control and the project list while `running` is true, and enables
		/// them again when it is false.
		/// </summary>
		private void BloquearShell(bool running)
		{
			foreach (Control item in controlesShell)
			{
				item.Enabled = !running;
			}
			if (listaProyectos != null)
			{
				listaProyectos.Enabled = !running;
			}
		}
		/// <summary>
		/// Writes one line per control: type, text, bounds, font and colour. Parents come before
		/// their children, depth first. Newlines in text become spaces so each control stays on one
		/// line.
		/// </summary>
		private void DiagnosticoVista(Control root, string path)
		{
			List<string> lines = new List<string>();
			// `visit` is declared before it is assigned so the delegate can call itself
			// recursively.
			Action<Control> visit = null;
			visit = delegate(Control c)
			{
				lines.Add(c.GetType().Name + " | " + c.Text.Replace("\n", " ") + " | " + c.Bounds + " | " + c.Font + " | " + c.ForeColor);
				foreach (Control control in c.Controls)
				{
					visit(control);
				}
			};
			visit(root);
			File.WriteAllLines(path, lines);
		}
		/// <summary>
		/// Replaces the `estadoWeb` placeholder with the connection panel, sets up the watchdog
		/// timer, and moves `tituloProyecto` into a header row next to a reload button.
		/// </summary>
		private void InstalarConexionWeb(TableLayoutPanel contenido)
		{
			zonaWeb.Controls.Remove(estadoWeb);
			estadoWeb.Dispose();
			// Runs once per start: after 25000 ms (25 s) the tick stops the timer, cancels any
			// active run and shows the no-response message. `RecargarWeb` starts it.
			vigilanciaConexion = new Timer
			{
				Interval = 25000
			};
			vigilanciaConexion.Tick += delegate
			{
				vigilanciaConexion.Stop();
				if (activo)
				{
					cancelar = true;
				}
				MostrarConexion("WhatsApp Web no responde.\nRevisa tu conexión y pulsa Volver a intentar.");
			};
			Disposed += delegate
			{
				vigilanciaConexion.Dispose();
			};
			// Panel de conexión con logo, mensaje y reintento
			vistaConexion = new Panel
			{
				Dock = DockStyle.Fill
			};
			TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 1,
				RowCount = 5,
				Padding = new Padding(25)
			};
			// The two 50% rows split the spare height, which keeps the logo (100), message (85)
			// and button (40) rows vertically centred.
			tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
			tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 100f));
			tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 85f));
			tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
			tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
			logoConexion = new PictureBox
			{
				SizeMode = PictureBoxSizeMode.Zoom,
				Size = new Size(80, 80),
				Anchor = AnchorStyles.None
			};
			tableLayoutPanel.Controls.Add(logoConexion, 0, 1);
			mensajeConexion = new Label
			{
				Text = "Conectando con WhatsApp Web…",
				TextAlign = ContentAlignment.MiddleCenter,
				Dock = DockStyle.Fill,
				Font = Tipografia.Seminegrita(12f)
			};
			tableLayoutPanel.Controls.Add(mensajeConexion, 0, 2);
			Button button = Boton("Volver a intentar", delegate
			{
				RecargarWeb();
			});
			button.Tag = "principal";
			button.Anchor = AnchorStyles.None;
			tableLayoutPanel.Controls.Add(button, 0, 3);
			extras.Add(button);
			vistaConexion.Controls.Add(tableLayoutPanel);
			zonaWeb.Controls.Add(vistaConexion);
			contenido.Controls.Remove(tituloProyecto);
			TableLayoutPanel tableLayoutPanel2 = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 1,
				Margin = Padding.Empty
			};
			tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
			// The fixed 37-pixel column holds the 32-pixel reload icon, and the title fills the
			// rest.
			tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 37f));
			tituloProyecto.Dock = DockStyle.Fill;
			tableLayoutPanel2.Controls.Add(tituloProyecto, 0, 0);
			recargarCabecera = new BotonIcono
			{
				Tipo = "recargar",
				Text = "",
				Tag = "fantasma",
				AutoSize = false,
				Size = new Size(32, 32),
				Padding = Padding.Empty,
				Anchor = (AnchorStyles.Top | AnchorStyles.Right),
				AccessibleName = "Recargar WhatsApp Web"
			};
			recargarCabecera.Click += delegate
			{
				RecargarWeb();
			};
			tableLayoutPanel2.Controls.Add(recargarCabecera, 1, 0);
			contenido.Controls.Add(tableLayoutPanel2, 0, 0);
			extras.Add(recargarCabecera);
			ayuda.SetToolTip(recargarCabecera, "Recargar WhatsApp Web");
			// The logo holds its own bitmap copy made in `ColorearConexion`, so that copy is
			// released when the panel is disposed.
			vistaConexion.Disposed += delegate
			{
				if (logoConexion.Image != null)
				{
					logoConexion.Image.Dispose();
				}
			};
		}
		/// <summary>
		/// Hides the browser and brings the panel to the front with the given message. It does
		/// nothing once the window is disposed.
		/// </summary>
		private void MostrarConexion(string mensaje)
		{
			if (!IsDisposed)
			{
				mensajeConexion.Text = mensaje;
				MostrarEstadoVinculacion("cargando");
				if (navegadorWeb != null)
				{
					navegadorWeb.Visible = false;
				}
				vistaConexion.Visible = true;
				vistaConexion.BringToFront();
			}
		}
		/// <summary>
		/// Ignored during a run. It reloads the page if WebView2 is already initialised, and
		/// otherwise calls `PedirCuenta`.
		/// </summary>
		private void RecargarWeb()
		{
			if (!activo)
			{
				MostrarConexion("Conectando con WhatsApp Web…");
				vigilanciaConexion.Start();
				try
				{
					if (navegadorWeb != null && navegadorWeb.CoreWebView2 != null)
					{
						navegadorWeb.Reload();
					}
					else
					{
						PedirCuenta();
					}
				}
				catch (Exception ex)
				{
					// Stops the watchdog so it cannot later replace this failure message with the
					// no-response one.
					vigilanciaConexion.Stop();
					MostrarConexion("No se pudo reconectar.\nCierra y abre el programa para reiniciar el navegador.");
					Error(ex);
				}
			}
		}
		/// <summary>
		/// Does nothing before `InstalarConexionWeb` has built the panel. It assigns a new copy of
		/// the emblem before disposing the old one, so the picture box never shows a disposed
		/// image.
		/// </summary>
		private void ColorearConexion()
		{
			if (vistaConexion != null)
			{
				vistaConexion.BackColor = fondo;
				mensajeConexion.ForeColor = texto;
				if (emblema.Image != null)
				{
					Image anterior = logoConexion.Image;
					logoConexion.Image = new Bitmap(emblema.Image);
					if (anterior != null)
					{
						anterior.Dispose();
					}
				}
			}
		}
	}
}
