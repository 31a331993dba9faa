/*
 * Edits the contacts grid of a live window the way a user would and checks the rows bound to it.
 * It then changes send settings through the settings dialog and waits for them to reach the saved
 * project. The grid is reached as the private field tabla, of type Hoja, and the rows as filas.
 * Copiar, Pegar, Borrar and Arrastrar are called directly in place of key presses and the fill
 * handle.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MultienviosPortable.Pruebas
{
    /// <summary>Job 5: the contacts grid as the user edits it.</summary>
    public class TablaTests
    {
        [Fact]
        public void EditarPegarBorrarYArrastrarPasanPorLaEdicionDeFilas()
        {
            Apoyo.Limpiar();
            var v = Apoyo.Ventana();
            try
            {
                var filas = Apoyo.Campo<BindingList<Contacto>>(v, "filas");
                var tabla = Apoyo.Campo<Hoja>(v, "tabla");
                filas[0].Numero = "50555550101"; filas[0].Mensaje = "Hola"; filas[0].Estado = "Procesado";
                // Values were written straight into the bound rows, so the grid is refreshed
                // before a cell is edited.
                tabla.Refresh();
                // Typing a number into a processed row leaves it pending again, with the number trimmed.
                tabla.CurrentCell = tabla[1, 0];
                tabla.BeginEdit(true);
                tabla.EditingControl.Text = " 50555550109 ";
                tabla.EndEdit();
                Assert.Equal("50555550109", filas[0].Numero);
                Assert.Equal("Pendiente", filas[0].Estado);
                // Ctrl+C then Ctrl+V of a block copies the cells below; Delete clears them again.
                tabla.CurrentCell = tabla[1, 0]; tabla[3, 0].Selected = true;
                tabla.Copiar();
                tabla.ClearSelection(); tabla.CurrentCell = tabla[1, 2];
                tabla.Pegar();
                Assert.Equal(("50555550109", "Hola"), (filas[2].Numero, filas[2].Mensaje));
                tabla.ClearSelection(); tabla.CurrentCell = tabla[1, 2]; tabla[3, 2].Selected = true;
                tabla.Borrar();
                // TieneDatos being false shows that Borrar cleared every copied cell, not just the
                // current one.
                Assert.False(Edicion.TieneDatos(filas[2]));
                // The fill handle drags the message down to row 4.
                tabla.Arrastrar(3, 0, 4);
                Assert.All(filas.Skip(1).Take(4), c => Assert.Equal("Hola", c.Mensaje));
                // Rows 1 to 4 have a message but no number, so only row 0 is counted.
                Assert.Contains("1 números", Apoyo.Campo<Label>(v, "resumen").Text);
            }
            finally { Apoyo.Cerrar(v); }
        }

        [Fact]
        public void ConfiguracionDeEnvioCambiaLaPausaYElCodigoDePaisSeGuardan()
        {
            Apoyo.Limpiar();
            var v = Apoyo.Ventana();
            var respuestas = Apoyo.Responder(f =>
            {
                // The last numeric box in the dialog's first container gets 9, which must end up
                // in the window's entre field.
                f.Controls[0].Controls.OfType<NumericUpDown>().Last().Value = 9;
                f.DialogResult = DialogResult.OK;
            });
            try
            {
                Apoyo.Campo<NumericUpDown>(v, "inicio").Value = 150;
                Apoyo.Llamar(v, "Ajustes");
                Assert.Equal(9, Apoyo.Campo<NumericUpDown>(v, "entre").Value);
                Apoyo.Campo<TextBox>(v, "pais").Text = "505";
                string proyecto = Apoyo.Campo<string>(v, "proyectoActivo");
                // The country code reaches the file through autosave, so the project is polled
                // until Pais reads 505, and the same save must also carry the pause of 9.
                Apoyo.Esperar(() => System.IO.File.Exists(proyecto) && Proyecto.Leer(proyecto, System.IO.Path.Combine(Apoyo.Bin, ".Datos", "Cache")).Lista.Pais == "505", 10000, "país guardado");
                Assert.Equal(9, Proyecto.Leer(proyecto, System.IO.Path.Combine(Apoyo.Bin, ".Datos", "Cache")).Lista.Entre);
            }
            finally { respuestas.Dispose(); Apoyo.Cerrar(v); }
        }
    }
}
