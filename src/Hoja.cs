/*
 * Grid that draws cell text and the grid lines of visible rows itself, and adds a
 * spreadsheet-style fill handle. Shortcut keys, fill drags and the mouse wheel are handed to
 * public delegate fields that the owner assigns. OnPaint records the handle rectangle, OnMouseDown
 * checks it to start a drag, and OnMouseMove tracks the row under the pointer and scrolls near the
 * edges. OnMouseUp then reports the column, source row and last row through Arrastrar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MultienviosPortable
{
    // Hoja al estilo Excel: pinta el texto de las celdas, la cuadrícula de las filas visibles y un asa para rellenar arrastrando.
    public class Hoja : DataGridView
    {
        /// <summary>
        /// Null delegates mean no action, although the matching key may still be consumed.
        /// </summary>
        public Action Pegar, Copiar, Borrar, CopiarAbajo;
        public Action<int,int,int> Arrastrar;
        public Action<int> Rueda;
        /// <summary>
        /// These hold the fill-drag state between mouse events; handle is the last painted handle
        /// rectangle and is Empty when none is shown.
        /// </summary>
        bool dragging; int sourceRow, sourceCol, lastRow; Rectangle handle;

        public Hoja()
        {
            DoubleBuffered = true;
            ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            // Each editing control is passed to Tipografia.Instalar when it appears.
            EditingControlShowing += (s, e) => Tipografia.Instalar(e.Control);
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            base.OnCellPainting(e);
            // Header cells, cells already handled, and column index 4 keep the grid's default
            // painting.
            if (e.Handled || e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex == 4) return;
            // Paints background, border and selection, then draws the text separately below.
            e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentForeground);
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            var color = selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor;
            var old = e.Graphics.Save();
            try {
                e.Graphics.SetClip(e.ClipBounds); Tipografia.Suavizar(e.Graphics);
                using (var brush = new SolidBrush(color))
                using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                    e.Graphics.DrawString(Convert.ToString(e.FormattedValue), e.CellStyle.Font, brush, new RectangleF(e.CellBounds.X + 4, e.CellBounds.Y, Math.Max(1, e.CellBounds.Width - 8), e.CellBounds.Height), sf);
            } finally { e.Graphics.Restore(old); }
            // Marking the cell handled stops the grid from drawing its own content over this text.
            e.Handled = true;
        }

        protected override bool ProcessCmdKey(ref Message m, Keys key)
        {
            // Ctrl+D is always consumed, even in edit mode or with no handler.
            if (key == (Keys.Control | Keys.D)) { if (CopiarAbajo != null) CopiarAbajo(); return true; }
            // Ctrl+C and Delete are taken over only outside edit mode, so text editing keeps
            // normal copy and delete.
            if (key == (Keys.Control | Keys.C) && !IsCurrentCellInEditMode) { if (Copiar != null) Copiar(); return true; }
            if (key == Keys.Delete && !IsCurrentCellInEditMode) { if (Borrar != null) Borrar(); return true; }
            if (key == (Keys.Control | Keys.V)) {
                // Outside edit mode, Ctrl+V always goes to Pegar. While editing, column 1 text
                // with line breaks or tabs is intercepted so it can fill several cells, and column
                // 2 intercepts images or file lists; anything else goes to the editor.
                bool intercept = !IsCurrentCellInEditMode;
                if (CurrentCell != null && CurrentCell.ColumnIndex == 1 && Clipboard.ContainsText()) {
                    var clipped = Clipboard.GetText();
                    intercept |= clipped.Contains("\n") || clipped.Contains("\r") || clipped.Contains("\t");
                }
                if (CurrentCell != null && CurrentCell.ColumnIndex == 2)
                    intercept |= Clipboard.ContainsImage() || Clipboard.ContainsFileDropList();
                // EndEdit commits the pending edit before Pegar runs.
                if (intercept) { EndEdit(); if (Pegar != null) Pegar(); return true; }
            }
            return base.ProcessCmdKey(ref m, key);
        }
        protected override void OnPaint(PaintEventArgs e) // asa de relleno estilo Excel
        {
            // Grid lines are drawn over the base painting, and handle is reset so a stale
            // rectangle is not hit-tested when no handle is drawn.
            base.OnPaint(e); PintarLineas(e.Graphics); handle = Rectangle.Empty;
            if (CurrentCell == null || CurrentCell.ColumnIndex < 1 || CurrentCell.ColumnIndex > 3 || IsCurrentCellInEditMode || !Enabled) return;
            var r = GetCellDisplayRectangle(CurrentCell.ColumnIndex, CurrentCell.RowIndex, true);
            // A cell cut to under 10 pixels by scrolling gets no handle.
            if (r.Width < 10 || r.Height < 10) return;
            // An 8×8 square in the cell's bottom-right corner.
            handle = new Rectangle(r.Right - 8, r.Bottom - 8, 8, 8);
            using (var b = new SolidBrush(Color.FromArgb(0, 126, 97))) e.Graphics.FillRectangle(b, handle);
            if (dragging && lastRow >= 0) {
                var target = GetCellDisplayRectangle(sourceCol, lastRow, true); var src = GetCellDisplayRectangle(sourceCol, sourceRow, true);
                // The outline spans the source cell and lastRow in the source column, whether the
                // drag went up or down.
                using (var pen = new Pen(Color.FromArgb(0, 126, 97), 2)) e.Graphics.DrawRectangle(pen, src.Left, Math.Min(src.Top, target.Top), src.Width - 1, Math.Max(src.Bottom, target.Bottom) - Math.Min(src.Top, target.Top) - 1);
            }
        }

        // Solo se trazan las líneas de las filas visibles.
        void PintarLineas(Graphics g)
        {
            if (Rows.Count == 0 || FirstDisplayedScrollingRowIndex < 0) return;
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            using (var pen = new Pen(GridColor, 1))
            {
                int first = FirstDisplayedScrollingRowIndex;
                // One extra row covers the partly visible bottom row; with first 10, 12 displayed
                // rows and 100 rows, rows 10 to 22 are drawn.
                int last = Math.Min(Rows.Count, first + Math.Max(1, DisplayedRowCount(true)) + 1);
                for (int row = first; row < last; row++)
                {
                    var visible = GetCellDisplayRectangle(0, row, true);
                    if (visible.Top >= ClientSize.Height) break;
                    // Rows hidden under the column header are skipped, and top is clamped below
                    // it, so no line is drawn over the header.
                    if (visible.Bottom <= ColumnHeadersHeight) continue;
                    for (int column = -1; column < ColumnCount; column++)
                    {
                        // Column -1 is the row header, drawn only when shown.
                        if (column == -1 && !RowHeadersVisible) continue;
                        var r = GetCellDisplayRectangle(column, row, true);
                        if (r.Width <= 0 || r.Height <= 0 || r.Bottom <= ColumnHeadersHeight) continue;
                        int top = Math.Max(ColumnHeadersHeight, r.Top);
                        g.DrawRectangle(pen, r.Left, top, r.Width - 1, Math.Max(0, r.Bottom - top - 1));
                    }
                }
            }
            g.SmoothingMode = smoothing;
        }

        /// <summary>
        /// Repaints on scroll so grid lines and handle follow the content.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs e) { base.OnScroll(e); Invalidate(); }


        /// <summary>
        /// A left press on the handle starts a fill drag from the current cell instead of the
        /// normal selection. Capture keeps mouse moves coming when the pointer leaves the grid.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left && handle.Contains(e.Location) && CurrentCell != null) { EndEdit(); dragging = true; sourceRow = CurrentCell.RowIndex; sourceCol = CurrentCell.ColumnIndex; lastRow = sourceRow; Capture = true; } else base.OnMouseDown(e); }
        /// <summary>
        /// While dragging, lastRow follows the row under the pointer and keeps its value over
        /// non-row areas. Within 25 pixels of the bottom or 30 of the top, the grid scrolls one row
        /// per move, and errors from setting the scroll row are ignored. When not dragging, the
        /// cursor becomes a cross over the handle.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { if (dragging) { var hit = HitTest(e.X, e.Y); if (hit.RowIndex >= 0) lastRow = hit.RowIndex; if (e.Y > Height - 25 && FirstDisplayedScrollingRowIndex >= 0 && FirstDisplayedScrollingRowIndex < Rows.Count - 1) { try { FirstDisplayedScrollingRowIndex += 1; } catch { } } if (e.Y < 30 && FirstDisplayedScrollingRowIndex > 0) { try { FirstDisplayedScrollingRowIndex -= 1; } catch { } } Invalidate(); } else { Cursor = handle.Contains(e.Location) ? Cursors.Cross : Cursors.Default; base.OnMouseMove(e); } }
        /// <summary>
        /// lastRow may be above the source row; the receiver gets both and decides the range.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) { if (dragging) { dragging = false; Capture = false; if (Arrastrar != null) Arrastrar(sourceCol, sourceRow, lastRow); Invalidate(); } else base.OnMouseUp(e); } 
        /// <summary>
        /// Repaints so the handle moves with the current cell.
        /// </summary>
        protected override void OnCurrentCellChanged(EventArgs e) { base.OnCurrentCellChanged(e); Invalidate(); }
        /// <summary>
        /// When Rueda is set, it receives the wheel delta and default scrolling is suppressed by
        /// marking the event handled.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { if (Rueda != null) { Rueda(e.Delta); var h = e as HandledMouseEventArgs; if (h != null) h.Handled = true; } else base.OnMouseWheel(e); }
    }
}
