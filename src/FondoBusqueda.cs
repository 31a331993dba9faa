/*
 * Shows a form over the owner's client area whose background is a blurred screenshot of that area.
 * The constructor captures the screen at its own bounds before the form is shown. Desenfocar
 * halves the image, runs three horizontal-plus-vertical box-blur passes through Pasada on raw ARGB
 * ints, and scales the result back to full size. The form keeps the resulting bitmap and disposes
 * it in Dispose.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MultienviosPortable
{
    // Efecto de un falso cristal para el diálogo de búsqueda: copia lo que hay bajo la ventana principal,
    // reduce la resolución y la desenfoca con varias pasadas.
    public class FondoBusqueda : Form
    {
        public FondoBusqueda(Form owner)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Bounds must be set before the capture, because the capture reads Location and Size;
            // they are the owner's client area in screen coordinates.
            Bounds = owner.RectangleToScreen(owner.ClientRectangle);
            using (var shot = new Bitmap(Width, Height)) {
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(Location, Point.Empty, Size);
                // The screenshot is disposed at the end of the block; only the new bitmap from
                // Desenfocar is kept.
                BackgroundImage = Desenfocar(shot);
            }
        }

        public static Bitmap Desenfocar(Bitmap source)
        {
            // Halves each side, with at least one pixel: 801×3 becomes 400×1.
            var w = Math.Max(1, source.Width / 2); var h = Math.Max(1, source.Height / 2);
            using (var small = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (var g = Graphics.FromImage(small)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(source, 0, 0, w, h); }
                var rect = new Rectangle(0, 0, w, h);
                var data = small.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                // With 32bpp ARGB each pixel is one int with blue in the low byte, and rows are
                // packed with no padding, so w*h ints cover the whole image.
                var px = new int[w * h]; Marshal.Copy(data.Scan0, px, 0, px.Length);
                // Each call returns a new array, so px is reassigned after every horizontal and
                // vertical pass.
                for (int pass = 0; pass < 3; pass++) { px = Pasada(px, w, h, true); px = Pasada(px, w, h, false); }
                Marshal.Copy(px, 0, data.Scan0, px.Length); small.UnlockBits(data);
                var result = new Bitmap(source.Width, source.Height);
                // Bilinear upscaling from half size softens the result further.
                using (var g = Graphics.FromImage(result)) { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; g.DrawImage(small, 0, 0, result.Width, result.Height); }
                return result;
            }
        }
        // Media rodante con actualización incremental: mismo resultado que sumar la ventana entera en cada píxel.
        static int[] Pasada(int[] input, int w, int h, bool horizontal)
        {
            // A radius of 4 gives a 9-pixel window, which is why each channel sum is divided by 9.
            const int radio = 4;
            int lineas = horizontal ? h : w, largo = horizontal ? w : h;
            var output = new int[input.Length];
            for (int linea = 0; linea < lineas; linea++) {
                int r = 0, gr = 0, b = 0;
                // Indexes are clamped at the edges, so the first window (-4..4) counts pixel 0
                // five times and pixels 1 to 4 once each.
                for (int i = -radio; i <= radio; i++) { var v = input[horizontal ? linea * w + Math.Max(0,Math.Min(largo-1,i)) : Math.Max(0,Math.Min(largo-1,i)) * w + linea]; r += (v >> 16) & 255; gr += (v >> 8) & 255; b += v & 255; }
                for (int i = 0; i < largo; i++) {
                    // Alpha is forced to opaque; the input alpha is discarded.
                    output[horizontal ? linea * w + i : i * w + linea] = unchecked((int)0xff000000) | ((r / 9) << 16 | (gr / 9) << 8 | b / 9);
                    // Slides the window from i-4..i+4 to i-3..i+5 by removing the clamped pixel
                    // i-4 and adding the clamped pixel i+5. Near the end, the last pixel is added
                    // repeatedly.
                    var quitar = Math.Max(0, i - radio); var entrar = Math.Min(largo - 1, i + radio + 1);
                    var salida = input[horizontal ? linea * w + quitar : quitar * w + linea]; var entra = input[horizontal ? linea * w + entrar : entrar * w + linea];
                    r += ((entra >> 16) & 255) - ((salida >> 16) & 255); gr += ((entra >> 8) & 255) - ((salida >> 8) & 255); b += (entra & 255) - (salida & 255);
                }
            }
            return output;
        }

        /// <summary>
        /// BackgroundImage is cleared before the bitmap is disposed, so the form never holds a
        /// disposed image.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && BackgroundImage != null) { var img = BackgroundImage; BackgroundImage = null; img.Dispose(); } base.Dispose(disposing); }
    }
}
