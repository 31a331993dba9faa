/*
 * Runs the program's command-line modes through Apoyo.Programa and treats its return value as the
 * exit code. Each self-check mode must return 0 and write a report that starts with OK and has no
 * ERROR in it. The licence self-check, given only a freshly generated key, must stop with 1. Each
 * --vista mode must write a PNG with more than twenty sampled colours.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace MultienviosPortable.Pruebas
{
    /// <summary>Job 13: the program's own command-line modes, run as a user runs them.</summary>
    public class ProgramaTests
    {
        /// <summary>
        /// Each output path is named after its mode or view, so no test case overwrites another's
        /// report or image.
        /// </summary>
        static string Salida(string nombre) => Path.Combine(Apoyo.Bin, "salida-" + nombre);

        [Theory]
        [InlineData("--pruebas-interfaz")]
        [InlineData("--pruebas-edicion")]
        [InlineData("--pruebas-motor")]
        [InlineData("--prueba-navegador")]
        public void AutocomprobacionTerminaBien(string modo)
        {
            string salida = Salida(modo.TrimStart('-'));
            int codigo = Apoyo.Programa(modo, salida);
            string informe = File.ReadAllText(salida);
            Assert.True(codigo == 0, informe);
            // The report may begin with a UTF-8 byte-order mark, which is trimmed before the OK
            // prefix is checked.
            Assert.StartsWith("OK", informe.TrimStart('\uFEFF'));
            Assert.DoesNotContain("ERROR", informe);
        }

        [Fact]
        public void PruebasDeLicenciasSeDetienenSinClaveDelProveedor()
        {
            string clave = Salida("clave.xml");
            // The key written here is newly generated with both halves, so the run is expected to
            // end with code 1 and its report to mention the public key.
            using (var rsa = FirmaLicencias.Rsa()) File.WriteAllText(clave, rsa.ToXmlString(true));
            string salida = Salida("licencias");
            Assert.Equal(1, Apoyo.Programa("--pruebas-licencias", salida, clave));
            Assert.Contains("clave pública", File.ReadAllText(salida));
        }

        [Theory]
        [InlineData("perfil", "")]
        [InlineData("menu", "Oscuro")]
        [InlineData("buscador", "")]
        [InlineData("licencia", "")]
        public void VistaPreviaDibujaSusPartes(string vista, string tema)
        {
            string png = Salida(vista + ".png");
            // The old image is deleted first so that a PNG left by an earlier run cannot pass the
            // check.
            File.Delete(png);
            Assert.Equal(0, tema == "" ? Apoyo.Programa("--vista", png, vista) : Apoyo.Programa("--vista", png, vista, "--tema", tema));
            using (var imagen = new Bitmap(png))
            {
                // A drawn view has more than its background: count the distinct colours.
                var colores = new System.Collections.Generic.HashSet<int>();
                // Sampling every third pixel in each direction keeps the count cheap, and more
                // than 20 distinct colours shows that more than a plain background was drawn.
                for (int x = 0; x < imagen.Width; x += 3) for (int y = 0; y < imagen.Height; y += 3) colores.Add(imagen.GetPixel(x, y).ToArgb());
                Assert.True(colores.Count > 20, vista + ": " + colores.Count + " colores");
            }
        }
    }
}
