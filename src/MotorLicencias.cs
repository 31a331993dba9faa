using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace MultienviosPortable
{
    /// <summary>
    /// Licence state of one program folder: the installed licence (tied to this PC, this
    /// installation and, when the licence names one, this folder), the free batch limits, and the
    /// calls to the licence server.
    /// </summary>
    public class MotorLicencias
    {
        const int MensajesGratis = 10, AdjuntosGratis = 1;
        readonly string carpeta, cache, equipo, instalacion, servidor;
        public readonly string RutaLicencia;

        /// <summary>
        /// Null arguments take the defaults: the shared quota folder of this user, the hardware id,
        /// an installation id kept in carpeta/.Datos, and the ServidorLicencias setting.
        /// </summary>
        public MotorLicencias(string carpeta, string cache, string equipo, string instalacion, string servidor)
        {
            this.carpeta = Path.GetFullPath(carpeta);
            string datos = Path.Combine(this.carpeta, ".Datos");
            RutaLicencia = Path.Combine(datos, "Licencia.lic");
            this.cache = cache ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MultienviosWSP", "Cupo");
            this.equipo = equipo ?? IdentidadHardware.Leer();
            this.instalacion = instalacion ?? Instalacion(Path.Combine(datos, "Instalacion.id"));
            this.servidor = servidor ?? ConfigurationManager.AppSettings["ServidorLicencias"] ?? "";
        }

        /// <summary>
        /// The id is made once and kept; a folder that cannot be written gets one for this run only.
        /// </summary>
        static string Instalacion(string ruta)
        {
            try { if (File.Exists(ruta) && File.ReadAllText(ruta).Trim() != "") return File.ReadAllText(ruta).Trim(); } catch { }
            string id = Guid.NewGuid().ToString("N");
            try { Directory.CreateDirectory(Path.GetDirectoryName(ruta)); File.WriteAllText(ruta, id); } catch { }
            return id;
        }

        /// <summary>
        /// The vendor's public key is an embedded resource that this copy does not ship.
        /// </summary>
        static string Publica()
        {
            try { return FirmaLicencias.Publica(); }
            catch { throw new Exception("Esta copia no incluye la clave pública de licencias del proveedor: no se puede verificar ni activar ninguna licencia."); }
        }

        /// <summary>
        /// Signature and product (FirmaLicencias.Verificar), then PC, installation, folder (when the
        /// licence names one) and expiry.
        /// </summary>
        internal XElement Comprobar(string codigo, string publicaXml)
        {
            XElement l;
            try { l = FirmaLicencias.Verificar(codigo, publicaXml); }
            catch (FormatException) { throw new Exception("Código de licencia no válido."); }
            if ((string)l.Element("Equipo") != equipo) throw new Exception("La licencia pertenece a otra PC.");
            if ((string)l.Element("Instalacion") != instalacion) throw new Exception("La licencia pertenece a otra instalación.");
            string c = ((string)l.Element("Carpeta") ?? "").Trim().TrimEnd('\\', '/');
            if (c != "" && !string.Equals(c, carpeta.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) throw new Exception("La licencia está activada para otra carpeta: " + c);
            string vence = (string)l.Element("Vence");
            if (!string.IsNullOrWhiteSpace(vence) && DateTime.Parse(vence, null, DateTimeStyles.RoundtripKind).ToUniversalTime() <= DateTime.UtcNow)
                throw new Exception("La licencia venció el " + DateTime.Parse(vence, null, DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ".");
            return l;
        }

        /// <summary>
        /// Reports the limits of the edition, not what is left of the batch. An installed licence
        /// that does not fit gives the free edition with the reason in Detalle.
        /// </summary>
        public EstadoLicencia Consultar()
        {
            if (!File.Exists(RutaLicencia)) return new EstadoLicencia();
            try { return EstadoLicencia.DesdePayload(Comprobar(File.ReadAllText(RutaLicencia), Publica())); }
            catch (Exception ex) { return new EstadoLicencia { Detalle = "La licencia instalada no es válida aquí. " + ex.Message }; }
        }

        public string Solicitud(int? meses)
        {
            if (string.IsNullOrWhiteSpace(equipo)) throw new Exception("No se pudo identificar esta PC.");
            var x = new XElement("Solicitud", new XElement("Producto", FirmaLicencias.Producto), new XElement("Equipo", equipo),
                new XElement("Carpeta", carpeta), new XElement("Instalacion", instalacion));
            if (meses.HasValue) x.Add(new XElement("DuracionSolicitadaMeses", meses.Value));
            return "RENDALIA-REQ1." + FirmaLicencias.B64(Encoding.UTF8.GetBytes(x.ToString(SaveOptions.DisableFormatting)));
        }

        public void Activar(string codigo)
        {
            codigo = (codigo ?? "").Trim();
            var p = codigo.Split('.');
            if (p.Length != 3 || p[0] != "RENDALIA-LIC1" || p[1] == "" || p[2] == "") throw new Exception("Código de licencia no válido.");
            Comprobar(codigo, Publica());
            Directory.CreateDirectory(Path.GetDirectoryName(RutaLicencia));
            File.WriteAllText(RutaLicencia, codigo);
        }

        // Free batch counters ("messages attachments") live in the cache folder, shared by every
        // copy of the program on this PC.
        string RutaLote { get { return Path.Combine(cache, "Lote.txt"); } }

        int[] Lote()
        {
            try { var n = File.ReadAllText(RutaLote).Split(' ').Select(int.Parse).ToArray(); if (n.Length == 2) return n; } catch { }
            return new[] { 0, 0 };
        }

        void Guardar(int mensajes, int adjuntos) { Directory.CreateDirectory(cache); File.WriteAllText(RutaLote, mensajes + " " + adjuntos); }

        public void ComenzarLote() { Guardar(0, 0); }

        /// <summary>
        /// Counts one message (and its attachment) of the current batch, refusing it past the free
        /// limits.
        /// </summary>
        public void Consumir(bool adjunto)
        {
            if (Consultar().Completa) return;
            var n = Lote();
            if (n[0] >= MensajesGratis) throw new Exception("La versión gratuita envía hasta " + MensajesGratis + " mensajes por lote.");
            if (adjunto && n[1] >= AdjuntosGratis) throw new Exception("La versión gratuita envía un solo adjunto por lote.");
            Guardar(n[0] + 1, n[1] + (adjunto ? 1 : 0));
        }

        public void ComprobarLote(int mensajes, int adjuntos)
        {
            if (Consultar().Completa) return;
            if (mensajes > MensajesGratis) throw new Exception("La versión gratuita envía hasta " + MensajesGratis + " mensajes por lote; este lote tiene " + mensajes + ".");
            if (adjuntos > AdjuntosGratis) throw new Exception("La versión gratuita envía un solo adjunto por lote (fila 2); este lote tiene " + adjuntos + ".");
        }

        /// <summary>
        /// POSTs form values to the licence server and returns its text; a non-2xx answer throws
        /// with the server's text as the message.
        /// </summary>
        string Pedir(string ruta, params string[] valores)
        {
            if (string.IsNullOrWhiteSpace(servidor)) throw new Exception("No hay servidor de licencias configurado.");
            var req = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(servidor), ruta));
            req.Method = "POST"; req.Timeout = req.ReadWriteTimeout = 8000; req.ContentType = "application/x-www-form-urlencoded";
            var cuerpo = Encoding.UTF8.GetBytes(string.Join("&", Enumerable.Range(0, valores.Length / 2).Select(i => valores[2 * i] + "=" + Uri.EscapeDataString(valores[2 * i + 1] ?? ""))));
            try
            {
                using (var s = req.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);
                using (var r = req.GetResponse()) using (var t = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return t.ReadToEnd().Trim();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse h)
            {
                using (h) using (var t = new StreamReader(h.GetResponseStream(), Encoding.UTF8))
                {
                    string texto = t.ReadToEnd().Trim();
                    throw new Exception(texto != "" ? texto : "El servidor de licencias respondió " + (int)h.StatusCode + ".");
                }
            }
        }

        /// <summary>
        /// True when a purchase was confirmed and its licence installed; revisar also refreshes the
        /// installed licence.
        /// </summary>
        public bool ConsultarWeb(bool revisar)
        {
            bool comprada = RevisarCompraWeb();
            if (revisar) RevisarEstadoWeb();
            return comprada;
        }

        public bool RevisarCompraWeb()
        {
            string codigo = Pedir("compra/estado", "solicitud", Solicitud(null));
            if (!codigo.StartsWith("RENDALIA-LIC1.")) return false;
            Activar(codigo);
            return true;
        }

        /// <summary>
        /// Sends the installed licence; a renewed code in the answer replaces it.
        /// </summary>
        public void RevisarEstadoWeb()
        {
            string codigo = Pedir("licencia/estado", "solicitud", Solicitud(null), "licencia", File.Exists(RutaLicencia) ? File.ReadAllText(RutaLicencia) : "");
            if (codigo.StartsWith("RENDALIA-LIC1.")) Activar(codigo);
        }

        /// <summary>
        /// Returns the checkout link for the plan of the given months.
        /// </summary>
        public string IniciarCompraWeb(int meses)
        {
            string enlace = Pedir("compra/iniciar", "solicitud", Solicitud(meses), "meses", meses.ToString());
            Uri uri;
            if (!Uri.TryCreate(enlace, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) throw new Exception("El servidor de licencias no devolvió un enlace de compra.");
            return enlace;
        }

        public string RecuperarEnEstaPc(string correo)
        {
            return Pedir("compra/recuperar", "correo", correo, "solicitud", Solicitud(null));
        }
    }
}
