using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MultienviosPortable
{
    /// <summary>
    /// Which rows a batch sends and which attachments they carry. The free edition sends up to 10
    /// rows per batch and only row 2 may carry an attachment; a full licence sends everything.
    /// </summary>
    public static class PoliticaLote
    {
        static readonly string[] multimedia = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".mp4", ".mov", ".avi", ".3gp", ".flv", ".mkv" };

        /// <summary>
        /// The attachment the row may send; the contact itself is never changed.
        /// </summary>
        public static string Adjunto(Contacto c, bool completa) { return completa || c.Fila == 2 ? (c.Archivo ?? "").Trim() : ""; }

        public static bool ConAdjunto(Contacto c) { return Adjunto(c, false) != ""; }

        /// <summary>
        /// Free edition: the first 10 rows that still send something (a message or their allowed
        /// attachment); rows left with nothing to send are skipped.
        /// </summary>
        public static List<Contacto> Seleccionar(IEnumerable<Contacto> filas, bool completa)
        {
            return completa ? filas.ToList() : filas.Where(c => !string.IsNullOrWhiteSpace(c.Mensaje) || ConAdjunto(c)).Take(10).ToList();
        }

        /// <summary>
        /// Images and videos go through "Fotos y videos"; everything else (documents, audio) as a
        /// document.
        /// </summary>
        public static bool EsMultimedia(string archivo) { return multimedia.Contains(Path.GetExtension(archivo ?? "").ToLowerInvariant()); }
    }
}
