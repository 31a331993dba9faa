/*
 * Edits a list of Contacto rows as if it were a spreadsheet with three columns: 1 is Numero, 2 is
 * Archivo and 3 is Mensaje. Reading any other column gives an empty string, and writes to other
 * columns are ignored. Pegar parses pasted text with ParseTsv, grows the list with Asegurar and
 * writes each cell through Poner, which resets Estado to "Pendiente". Rellenar copies one cell
 * down or up a range the same way. Row arguments are zero-based list positions, while
 * Contacto.Fila is a separate number that new rows take from the current maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultienviosPortable
{
    // Edición de la lista de contactos al estilo Excel: leer, poner, pegar y rellenar celdas.
    public static class Edicion
    {
        /// <summary>
        /// A row counts as having data when any of the three editable fields holds non-whitespace
        /// text. Estado and Fila are not considered.
        /// </summary>
        public static bool TieneDatos(Contacto c) { return !string.IsNullOrWhiteSpace(c.Numero) || !string.IsNullOrWhiteSpace(c.Archivo) || !string.IsNullOrWhiteSpace(c.Mensaje); }

        /// <summary>
        /// Appends blank rows until the list holds count items, and does nothing if it already
        /// does. Each new Fila is one past the largest existing Fila, or 2 for an empty list, so
        /// with Fila values 2, 3 and 7 the next row gets 8.
        /// </summary>
        public static void Asegurar(IList<Contacto> filas, int count)
        {
            while (filas.Count < count) filas.Add(new Contacto { Fila = filas.Count == 0 ? 2 : filas.Max(c => c.Fila) + 1 });
        }

        public static string Valor(Contacto c, int col)
        {
            return col == 3 ? c.Mensaje : col == 2 ? c.Archivo : col == 1 ? c.Numero : "";
        }

        public static void Poner(Contacto c, int col, string v)
        {
            // Only the number is trimmed, so files and multi-line messages keep their whitespace.
            // An unknown column returns before Estado is touched.
            if (col == 1) c.Numero = v.Trim(); else if (col == 2) c.Archivo = v; else if (col == 3) c.Mensaje = v; else return;
            c.Estado = "Pendiente";
        }

        // Copia y pegado entre Excel y el programa usan el mismo formato: comillas Excel, tabuladores y saltos de línea.
        public static List<List<string>> ParseTsv(string text)
        {
            var rows = new List<List<string>>(); var cells = new List<string>(); var buffer = new System.Text.StringBuilder();
            // start is true at the beginning of each cell. A quote toggles quoting only there or
            // while already quoted, so a quote in the middle of an unquoted cell is kept as a
            // literal character.
            bool quoted = false, start = true;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                // Inside quotes, a doubled quote becomes one literal quote and the second is
                // skipped, so "a""b" yields a"b. Tabs and line breaks inside quotes stay in the
                // cell.
                if (c == '"' && (quoted || start)) { if (quoted && i + 1 < text.Length && text[i + 1] == '"') { buffer.Append('"'); i++; } else quoted = !quoted; start = false; continue; }
                if (!quoted && c == '\t') { cells.Add(buffer.ToString()); buffer.Clear(); start = true; continue; }
                // CR followed by LF counts as a single break, so "x\r\ny" gives two rows rather
                // than three.
                if (!quoted && (c == '\r' || c == '\n')) { if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; cells.Add(buffer.ToString()); buffer.Clear(); rows.Add(cells); cells = new List<string>(); start = true; continue; }
                buffer.Append(c); start = false;
            }
            if (quoted) throw new Exception("El bloque copiado tiene comillas sin cerrar.");
            // After a trailing line break nothing is pending, so "a\tb\n" yields one row and not
            // an extra empty one. Empty text yields no rows.
            if (buffer.Length > 0 || cells.Count > 0) { cells.Add(buffer.ToString()); rows.Add(cells); }
            return rows;
        }

        public static int Pegar(IList<Contacto> filas, int row, int col, string text, bool tabular = false)
        {
            if (col < 1 || col > 3) throw new Exception("Pega en Número, Imagen / archivo o Mensaje.");
            // Text pasted into the message column without tabs is one cell even when it spans
            // lines, unless tabular is set, so a multi-line message stays in one row.
            var rows = col == 3 && !text.Contains("\t") && !tabular ? new List<List<string>> { new List<string> { text } } : ParseTsv(text);
            if (rows.Count == 0) return 0;
            // Adds rows so that every target position from row to row + rows.Count - 1 exists.
            Asegurar(filas, row + rows.Count);
            // Cells that would land right of column 3 are dropped; pasting three cells at column 2
            // writes Archivo and Mensaje and discards the third. The return value counts all
            // parsed rows.
            for (int i = 0; i < rows.Count; i++) for (int j = 0; j < rows[i].Count && col + j <= 3; j++) Poner(filas[row + i], col + j, rows[i][j]);
            return rows.Count;
        }

        public static void Rellenar(IList<Contacto> filas, int col, int from, int to)
        {
            // An out-of-range source row or column does nothing; to itself is not checked here.
            if (from < 0 || from >= filas.Count || col < 1 || col > 3) return;
            // The value is read first, then the list grows to hold index to, so dragging past the
            // last row creates new rows.
            var valor = Valor(filas[from], col); Asegurar(filas, to + 1);
            // Works in either direction: from 5 to 2 writes rows 2, 3 and 4, and the source row is
            // never rewritten.
            for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++) if (i != from) Poner(filas[i], col, valor);
        }
    }
}
