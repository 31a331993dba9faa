/*
 * Shows a license dialog whose whole content is rebuilt from an EstadoLicencia every time
 * MostrarEstado runs. For a complete license with no expiry it shows a celebration panel;
 * otherwise it shows the plan cards and a manual activation area. The constructor stores the
 * license engine, a refresh callback, a theming action, a plan-card factory and a clipboard
 * writer, then renders the initial state. Activating calls the engine and the refresh callback,
 * then re-renders with freshly queried state. Copying builds a request from the picked plan's
 * months. Recovery asks for an email and runs the engine call off the UI thread, reporting through
 * Aviso.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MultienviosPortable
{
    public class DialogoLicencia : Form
    {
        readonly MotorLicencias motor;
        readonly Action actualizar;
        readonly Action<Form> pintar;
        /// <summary>
        /// Builds the plan-cards control; the callback it receives runs when the user picks a plan,
        /// recording that plan's months in elegido and echoing the choice in Aviso.
        /// </summary>
        readonly Func<EstadoLicencia, Action<PlanComercial>, Control> planes;
        readonly Image logo;
        readonly Action<string> copiar;
        internal EstadoLicencia Estado;
        internal TextBox Codigo;
        internal Label Aviso;
        /// <summary>
        /// Months of the plan picked in the cards. It is null until a card is chosen and is reset
        /// on every render, so a request copied right after a rebuild passes null to Solicitud.
        /// </summary>
        int? elegido;

        public DialogoLicencia(MotorLicencias motorLicencias, EstadoLicencia state,
            Action refresh, Action<Form> theme, Func<EstadoLicencia, Action<PlanComercial>, Control> cards,
            Image image, Action<string> clipboard = null)
        {
            motor = motorLicencias;
            actualizar = refresh;
            pintar = theme;
            planes = cards;
            // The dialog clones the image and disposes only its own copy in Dispose, so the
            // caller's image stays usable and remains the caller's to dispose.
            logo = image == null ? null : (Image)image.Clone();
            // A test can inject a clipboard writer; without one the text goes to
            // Clipboard.SetText.
            copiar = clipboard ?? Clipboard.SetText;
            Text = "Code MWSP · Licencia de prueba";
            StartPosition = FormStartPosition.CenterParent;
            // Height is capped at 700 or the working area minus 24. On a 650-pixel working area
            // the cap gives 626, which is below the 680 minimum set next.
            Size = new Size(940, Math.Min(700, Screen.PrimaryScreen.WorkingArea.Height - 24));
            MinimumSize = new Size(800, 680);
            MinimizeBox = false;
            MaximizeBox = false;
            MostrarEstado(state);
        }

        /// <summary>
        /// Replaces every control with a fresh tree for the given state; mensaje becomes the
        /// initial Aviso text, for example the success note after activation.
        /// </summary>
        internal void MostrarEstado(EstadoLicencia state, string mensaje = "")
        {
            Estado = state;
            elegido = null;
            SuspendLayout();
            // The old controls are snapshotted before clearing and disposed only at the end, after
            // the new tree is attached, so nothing still in Controls gets disposed.
            var antiguos = Controls.Cast<Control>().ToList();
            Controls.Clear();
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 5, Margin = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Purchased means complete with no expiry date. The activation row then gets height 0
            // and the celebration panel takes the middle row instead of the plan cards.
            bool comprado = state.Completa && !state.VenceUtc.HasValue;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, comprado ? 0 : 132));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
            var intro = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            intro.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
            intro.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Free state asks to choose a plan. A detail starting with "EDICIÓN PRIVADA" gets its
            // own title; any other complete license names the active plan.
            string titulo = !state.Completa ? "Elige tu plan" : state.Detalle.StartsWith("EDICIÓN PRIVADA") ? "Tu edición privada" : "Tu plan " + PlanComercial.NombreActivo(state);
            intro.Controls.Add(new Label { Text = titulo, Font = Tipografia.Seminegrita(18), Dock = DockStyle.Fill }, 0, 0);
            // Free users see the limits, timed licenses see the expiry in local time, and others
            // see no expiry; a non-blank client name is appended to any of these.
            string estado = !state.Completa ? "Gratis · hasta 10 mensajes por lote · un adjunto en la fila 2" :
                state.VenceUtc.HasValue ? "Vence el " + state.VenceUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "Acceso sin vencimiento";
            if (!string.IsNullOrWhiteSpace(state.Cliente)) estado += " · " + state.Cliente;
            intro.Controls.Add(new Label { Text = estado, Dock = DockStyle.Fill, Tag = "suave", AutoEllipsis = true }, 0, 1);
            root.Controls.Add(intro, 0, 0);
            if (comprado)
            {
                var celebracion = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 };
                celebracion.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                celebracion.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
                celebracion.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));
                celebracion.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
                celebracion.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                celebracion.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(96, 96), Anchor = AnchorStyles.None }, 0, 1);
                celebracion.Controls.Add(new Label { Text = state.Detalle.StartsWith("EDICIÓN PRIVADA") ? "Tu edición privada tiene acceso completo" : "¡Felicidades!\nTienes el plan Pro permanente", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = Tipografia.Seminegrita(18) }, 0, 2);
                celebracion.Controls.Add(new Label { Text = "Tu acceso no tiene fecha de vencimiento.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Tag = "suave" }, 0, 3);
                root.Controls.Add(celebracion, 0, 1);
                // With no activation area there is no code box, so anything reading Codigo must
                // handle null in this state.
                Codigo = null;
            }
            else
            {
                root.Controls.Add(planes(state, p =>
                {
                    elegido = p.Meses;
                    // Aviso is read when the click happens, not now, so this uses the label
                    // created later in this same render.
                    Aviso.Text = "Seleccionaste " + p.Nombre + " · " + p.Vigencia + " · US$" + p.Precio + ".";
                }), 0, 1);
                var activacion = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty, Padding = new Padding(0, 12, 0, 0) };
                activacion.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                activacion.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 163));
                activacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
                activacion.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
                activacion.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                activacion.Controls.Add(new Label { Text = state.Completa ? "Tu licencia está activa en esta PC" : "Activación manual de respaldo", Dock = DockStyle.Fill, Padding = new Padding(0, 7, 0, 0), Tag = "suave" }, 0, 0);
                var copy = new BotonRendalia { Text = "Copiar solicitud", Dock = DockStyle.Fill, Margin = new Padding(5, 0, 0, 4) };
                copy.Click += (_, __) => CopiarSolicitud();
                activacion.Controls.Add(copy, 1, 0);
                var codigoLabel = new Label { Text = "Pega el código de licencia recibido", Dock = DockStyle.Fill, Tag = "suave" };
                activacion.Controls.Add(codigoLabel, 0, 1);
                var recuperar = new BotonRendalia { Text = "Recuperar compra", Tag = "fantasma", Dock = DockStyle.Fill, Margin = new Padding(5, 0, 0, 0), Padding = Padding.Empty, Font = Tipografia.Crear(8.5f, FontStyle.Regular), AccessibleName = "Recuperar compra" };
                recuperar.Click += async (_, __) => await RecuperarCompra();
                activacion.Controls.Add(recuperar, 1, 1);
                // Receives the pasted license code that the activation button hands to the engine.
                Codigo = new TextoRendalia { Multiline = true, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, ScrollBars = ScrollBars.None, AccessibleName = "Código de licencia recibido" };
                activacion.Controls.Add(Codigo, 0, 2);
                var activar = new BotonRendalia { Text = "Activar licencia", Tag = "principal", Dock = DockStyle.Fill, Margin = new Padding(9, 3, 0, 3) };
                activar.Click += (_, __) =>
                {
                    // Order matters: activate, refresh the caller, then query the new state. The
                    // rebuild is posted with BeginInvoke so it runs after this click handler
                    // returns, because it disposes the button being clicked. Any exception leaves
                    // the current view and shows its message.
                    try { motor.Activar(Codigo.Text); actualizar(); var nuevo = motor.Consultar(); BeginInvoke(new Action(() => MostrarEstado(nuevo, "Licencia activada correctamente."))); }
                    catch (Exception ex) { Aviso.Text = ex.Message; }
                };
                activacion.Controls.Add(activar, 1, 2);
                root.Controls.Add(activacion, 0, 2);
            }
            // Recreated on every render; handlers wired earlier in this method refer to this
            // instance through the field.
            Aviso = new Label { Text = mensaje, Dock = DockStyle.Fill, AutoEllipsis = true, Padding = new Padding(0, 5, 0, 0) };
            root.Controls.Add(Aviso, 0, 3);
            root.Controls.Add(new Label { Text = "Una sola PC · no transferible · las licencias nuevas permiten mover la carpeta.", Dock = DockStyle.Fill, Tag = "suave", Font = Tipografia.Crear(8.5f, FontStyle.Regular) }, 0, 4);
            Controls.Add(root);
            // Theming runs after the tree is complete so it reaches every new control.
            pintar(this);
            ResumeLayout(true);
            // Disposing the old tree releases its controls now that the new layout is shown.
            foreach (var c in antiguos) c.Dispose();
        }

        internal void CopiarSolicitud()
        {
            // Failures from building the request or writing the clipboard are reported in Aviso
            // instead of propagating.
            try { copiar(motor.Solicitud(elegido)); Aviso.Text = "Solicitud copiada al portapapeles."; }
            catch (Exception ex) { Aviso.Text = "No se pudo copiar: " + ex.Message; }
        }

        async Task RecuperarCompra()
        {
            using (var dialogo = new Form { Text = "Recuperar compra · misma PC", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(460, 210), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = Font, Icon = Icon })
            {
                var mensaje = new Label { Text = "Escribí el correo de tu compra. Recibirás un enlace para confirmar la recuperación en esta misma PC.", Location = new Point(20, 20), Size = new Size(420, 55) };
                var email = new TextoRendalia { Location = new Point(20, 85), Width = 420, AccessibleName = "Correo de compra" };
                var aceptar = new BotonRendalia { Text = "Enviar enlace", Location = new Point(260, 145), Size = new Size(180, 38), DialogResult = DialogResult.OK };
                dialogo.Controls.AddRange(new Control[] { mensaje, email, aceptar });
                dialogo.AcceptButton = aceptar;
                pintar(dialogo);
                // Closing or cancelling the email prompt does nothing.
                if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The MailAddress constructor throws on a malformed address, which lands in
                    // the catch below with the generic message.
                    new System.Net.Mail.MailAddress(email.Text.Trim());
                    Aviso.Text = "Solicitando recuperación…";
                    // The engine call runs on a worker thread to keep the dialog responsive.
                    // Because the form may close during the wait, each later write checks
                    // IsDisposed first.
                    string resultado = await Task.Run(() => motor.RecuperarEnEstaPc(email.Text.Trim()));
                    if (!IsDisposed) Aviso.Text = resultado;
                }
                catch
                {
                    if (!IsDisposed) Aviso.Text = "No se pudo solicitar la recuperación. Revisá tu correo y conexión, o escribí a soporte.";
                }
            }
        }

        /// <summary>
        /// Releases the cloned logo along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }
    }
}
