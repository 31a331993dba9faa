// Stand-in for Windows WMI (System.Management), which Mono does not implement. Only what
// IdentidadHardware calls: a searcher that runs "SELECT fields FROM class" against root\CIMV2
// and answers from Linux: Win32_ComputerSystemProduct.UUID from /sys/class/dmi/id/product_uuid
// or else /etc/machine-id, Win32_BaseBoard from /sys/class/dmi/id/board_* (empty where absent).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Dictionary<string, Dictionary<string, Func<string>>> clases = new Dictionary<string, Dictionary<string, Func<string>>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Win32_ComputerSystemProduct"] = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase) { ["UUID"] = Uuid },
            ["Win32_BaseBoard"] = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase)
            {
                ["Manufacturer"] = () => Dmi("board_vendor"), ["Product"] = () => Dmi("board_name"), ["SerialNumber"] = () => Dmi("board_serial"),
            },
        };
        readonly string scope, query;

        public ManagementObjectSearcher(string scope, string queryString, EnumerationOptions options) { this.scope = scope; query = queryString; }

        static string Leer(string ruta) { try { return File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : ""; } catch { return ""; } }

        static string Dmi(string nombre) { return Leer("/sys/class/dmi/id/" + nombre); }

        /// <summary>
        /// The DMI UUID when readable, else the 32 hex digits of machine-id written as a GUID.
        /// </summary>
        static string Uuid()
        {
            string u = Dmi("product_uuid");
            if (u != "") return u;
            Guid g;
            return Guid.TryParseExact(Leer("/etc/machine-id"), "N", out g) ? g.ToString("D").ToUpperInvariant() : "";
        }

        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(scope ?? "", @"^(\\\\\.\\)?root\\cimv2$", RegexOptions.IgnoreCase)) throw new NotSupportedException("Invalid namespace: " + scope);
            var m = Regex.Match(query ?? "", @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            Dictionary<string, Func<string>> clase;
            if (!m.Success || !clases.TryGetValue(m.Groups[2].Value, out clase)) throw new NotSupportedException("Invalid query: " + query);
            var campos = m.Groups[1].Value.Trim() == "*" ? clase.Keys.ToArray() : m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
            if (campos.Any(c => !clase.ContainsKey(c))) throw new NotSupportedException("Invalid query: " + query);
            // One row per class: a machine has one product and one baseboard.
            return new ManagementObjectCollection(new ManagementObject(campos.ToDictionary(c => c, c => clase[c](), StringComparer.OrdinalIgnoreCase)));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        readonly ManagementObject[] filas;
        internal ManagementObjectCollection(params ManagementObject[] filas) { this.filas = filas; }
        public int Count { get { return filas.Length; } }
        public IEnumerator<ManagementObject> GetEnumerator() { return ((IEnumerable<ManagementObject>)filas).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, string> propiedades;
        internal ManagementObject(Dictionary<string, string> propiedades) { this.propiedades = propiedades; }

        /// <summary>
        /// Only the properties named in the query are present, as in WMI.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                string v;
                if (!propiedades.TryGetValue(propertyName, out v)) throw new ArgumentException("Not found: " + propertyName);
                return v;
            }
        }

        public void Dispose() { }
    }
}
