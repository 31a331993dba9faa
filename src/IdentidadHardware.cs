/*
 * Builds a hardware identifier by hashing the system UUID and motherboard data read over WMI. Leer
 * runs two queries, and Calcular normalizes the values, rejects placeholder ones and hashes a
 * composed string with a fixed prefix through FirmaLicencias.Hash. The result is an empty string
 * when neither the UUID nor the board serial is usable.
 */
using System;
using System.Linq;
using System.Management;

namespace MultienviosPortable
{
    public static class IdentidadHardware
    {
        /// <summary>
        /// Null becomes empty, and uppercasing makes comparisons and the hash input independent of
        /// case.
        /// </summary>
        static string Limpiar(string value) { return (value ?? "").Trim().ToUpperInvariant(); }

        static bool SerialValido(string s)
        {
            // Rejects serials shorter than 4 characters, ones containing known placeholder
            // phrases, and ones made only of zeros, dashes and spaces, such as "0000-0000".
            return s.Length >= 4
                && !new[] { "TO BE FILLED", "DEFAULT", "UNKNOWN", "NONE", "NOT APPLICABLE", "SYSTEM SERIAL", "INVALID" }.Any(s.Contains)
                && s.Any(c => c != '0' && c != '-' && c != ' ');
        }

        // Un UUID de ceros indica que la BIOS no lo entrega: entonces el serial de la placa decide y sigue siendo estable.
        public static string Calcular(string uuid, string fabricante, string producto, string serie)
        {
            Guid parsedUuid;
            var u = Limpiar(uuid);
            var s = Limpiar(serie);
            // All-zero and all-F UUIDs are rejected as well.
            var uuidOk = Guid.TryParse(u, out parsedUuid) && parsedUuid != Guid.Empty && u.Replace("-", "") != new string('F', 32);
            if (!uuidOk && !SerialValido(s)) return "";
            // Formatting with "D" makes braced and plain UUID spellings hash alike. The board part
            // is added only when the serial is valid, even if the UUID is used.
            var identity = (uuidOk ? "UUID=" + parsedUuid.ToString("D").ToUpperInvariant() : "SIN-UUID") +
                (SerialValido(s) ? "|BOARD=" + Limpiar(fabricante) + "|" + Limpiar(producto) + "|" + s : "");
            return FirmaLicencias.Hash("RENDALIA-MULTIENVIOS-1|HW2|" + identity);
        }

        static string[] Leer(string query, string[] fields)
        {
            // Each query gives up after three seconds.
            using (var s = new ManagementObjectSearcher("root\\CIMV2", query, new EnumerationOptions { Timeout = TimeSpan.FromSeconds(3) }))
            using (var rows = s.Get())
                foreach (ManagementObject row in rows)
                    using (row) return fields.Select(f => Convert.ToString(row[f])).ToArray();
            return fields.Select(f => "").ToArray();
        }

        // Lectura de mejor esfuerzo: si WMI falta o falla, los campos quedan vacíos y el identificador puede quedar vacío.
        public static string Leer()
        {
            var uuid = new[] { "" };
            var baseboard = new[] { "", "", "" };
            // Each query's exceptions are swallowed separately, so one failing query still leaves
            // the other's values.
            try { uuid = Leer("SELECT UUID FROM Win32_ComputerSystemProduct", new[] { "UUID" }); } catch { }
            try { baseboard = Leer("SELECT Manufacturer,Product,SerialNumber FROM Win32_BaseBoard", new[] { "Manufacturer", "Product", "SerialNumber" }); } catch { }
            return Calcular(uuid[0], baseboard[0], baseboard[1], baseboard[2]);
        }
    }
}
