/*
 * Drives the main window through Apoyo helpers, reading private fields such as proyectoActivo,
 * filas and resumen, and calling private methods by name. The first test starts the window with a
 * CSV, waits for it to become a .mwp project, edits a row and waits for autosave. It then opens a
 * second window to confirm that the same project and rows come back. The second test walks
 * projects through the panel's context menu, with Apoyo.Responder answering each dialog. The third
 * saves a project with an attachment and imports it back. Each test calls Apoyo.Limpiar first,
 * because later steps depend on the exact files in the projects folder.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MultienviosPortable.Pruebas
{
    /// <summary>Jobs 1 to 3: start with a list, the projects panel and its menu, autosave and reopening.</summary>
    public class ProyectosTests
    {
        static string Activo(Form v) => Apoyo.Campo<string>(v, "proyectoActivo");
        static BindingList<Contacto> Filas(Form v) => Apoyo.Campo<BindingList<Contacto>>(v, "filas");
        /// <summary>
        /// This is the summary expected for a project with no filled rows. It is compared in full,
        /// so any change to its wording breaks these tests.
        /// </summary>
        const string Ceros = "0 números · 0 procesados · 0 pendientes · 0 con error";

        /// <summary>Gives the open project one number and returns the summary line.</summary>
        static string UnNumero(Form v)
        {
            Filas(v)[0].Numero = "50555550101";
            // The row is changed directly rather than through the grid, so Cambio is called before
            // the summary label is read.
            Apoyo.Llamar(v, "Cambio");
            return Apoyo.Campo<Label>(v, "resumen").Text;
        }

        /// <summary>
        /// Builds the context menu the panel would show for the project at ruta and clicks the
        /// first item whose text starts with accion, so a prefix such as Fijar or Archivar is
        /// enough.
        /// </summary>
        static void Menu(Form v, string ruta, string accion) =>
            ((ContextMenuStrip)Apoyo.Llamar(v, "CrearMenuProyecto", new FilaProyecto { Ruta = ruta }))
                .Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(accion)).PerformClick();

        [Fact]
        public void ListaDeArranqueSeGuardaComoProyectoYVuelveAAbrirse()
        {
            Apoyo.Limpiar();
            string csv = Path.Combine(Apoyo.Bin, "Clientes.csv");
            // The first row has no state and the second is already Procesado, and both must
            // survive the round trip checked at the end.
            File.WriteAllText(csv, "Numero,Archivo,Mensaje,Estado\n50555550101,,Hola Ana,\n50555550102,,Hola Luis,Procesado\n");
            var v = Apoyo.Ventana(csv);
            string proyecto = Path.Combine(Apoyo.Proyectos, "Clientes.mwp");
            try
            {
                // The imported project is named after the CSV, Clientes.mwp in the projects
                // folder. It may appear only after the window opens, so the test polls for up to
                // ten seconds.
                Apoyo.Esperar(() => File.Exists(proyecto), 10000, "proyecto importado");
                Assert.Equal(proyecto, Activo(v));
                // An edit is saved by the autosave timer without any action from the user.
                Filas(v)[0].Mensaje = "Hola de nuevo";
                // ProgramarGuardado schedules the save rather than checking it at once, so the
                // project is reread from disk until the new message shows up.
                Apoyo.Llamar(v, "ProgramarGuardado");
                Apoyo.Esperar(() => Proyecto.Leer(proyecto, Path.Combine(Apoyo.Bin, ".Datos", "Cache")).Lista.Filas[0].Mensaje == "Hola de nuevo", 10000, "autoguardado");
            }
            finally { Apoyo.Cerrar(v); }
            // A second window opened with no file must reopen the last active project with its
            // edited and processed rows.
            var otra = Apoyo.Ventana();
            try
            {
                Assert.Equal(proyecto, Activo(otra));
                Assert.Equal(("Hola de nuevo", "Procesado"), (Filas(otra)[0].Mensaje, Filas(otra)[1].Estado));
            }
            finally { Apoyo.Cerrar(otra); }
        }

        [Fact]
        public void MenuDelProyectoRenombraFijaDuplicaArchivaYPapelera()
        {
            Apoyo.Limpiar();
            var v = Apoyo.Ventana();
            // Answers every dialog shown during the test. A dialog with a text box gets the new
            // name and OK, one with an OK button gets OK, and any other, such as a confirmation,
            // gets Yes.
            var respuestas = Apoyo.Responder(f =>
            {
                var caja = f.Controls.OfType<TextBox>().FirstOrDefault();
                if (caja != null) caja.Text = "Campaña renombrada";
                f.DialogResult = caja != null || f.Controls.OfType<Button>().Any(b => b.Text == "OK") ? DialogResult.OK : DialogResult.Yes;
            });
            try
            {
                Assert.StartsWith("1 números", UnNumero(v));
                // The first project now holds one number, so a new project must switch the summary
                // back to the all-zero line and have its file written at once.
                Apoyo.Llamar(v, "NuevoProyecto");
                Assert.Equal(Ceros, Apoyo.Campo<Label>(v, "resumen").Text);
                string nuevo = Activo(v);
                Assert.True(File.Exists(nuevo));
                Menu(v, nuevo, "Renombrar");
                Apoyo.Esperar(() => Activo(v).EndsWith("Campaña renombrada.mwp"), 10000, "renombrar");
                string renombrado = Activo(v);
                // Renaming moves the file, so the old path must be gone.
                Assert.False(File.Exists(nuevo));
                Menu(v, renombrado, "Fijar");
                // Pinned projects are kept by file name, not by full path.
                Assert.Contains("Campaña renombrada.mwp", Apoyo.Campo<System.Collections.Generic.HashSet<string>>(v, "fijados"));
                Menu(v, renombrado, "Duplicar");
                // Duplicating adds " - copia" to the name in the same folder.
                string copia = Path.Combine(Apoyo.Proyectos, "Campaña renombrada - copia.mwp");
                Assert.True(File.Exists(copia));
                Menu(v, copia, "Archivar");
                string archivado = Path.Combine(Apoyo.Proyectos, "Archivados", "Campaña renombrada - copia.mwp");
                Assert.True(File.Exists(archivado) && !File.Exists(copia));
                // The view is switched to the archived projects before Restaurar and switched back
                // afterwards, so each menu is built for the list it acts on.
                Apoyo.Llamar(v, "CambiarVistaArchivados");
                Menu(v, archivado, "Restaurar");
                Assert.True(File.Exists(copia));
                Apoyo.Llamar(v, "CambiarVistaArchivados");
                Menu(v, copia, "Enviar a la papelera");
                // Sending a project to the trash moves it into Papelera under the projects folder,
                // and VaciarPapelera later empties that folder.
                Apoyo.Esperar(() => File.Exists(Path.Combine(Apoyo.Proyectos, "Papelera", "Campaña renombrada - copia.mwp")), 10000, "papelera");
                Apoyo.Llamar(v, "VaciarPapelera");
                Apoyo.Esperar(() => !Directory.EnumerateFiles(Path.Combine(Apoyo.Proyectos, "Papelera")).Any(), 10000, "vaciar");
                Assert.True(File.Exists(renombrado));
                // Archiving the only project left opens a blank one, and the summary shows it.
                Menu(v, Path.Combine(Apoyo.Proyectos, "Mi primera campaña.mwp"), "Archivar");
                // After the archive, the active project still has a row 0 for UnNumero to fill, so
                // the summary shows one number.
                Assert.StartsWith("1 números", UnNumero(v));
                Menu(v, renombrado, "Archivar");
                Assert.Equal(Ceros, Apoyo.Campo<Label>(v, "resumen").Text);
            }
            finally { respuestas.Dispose(); Apoyo.Cerrar(v); }
        }

        [Fact]
        public void ExportarEImportarLlevanElProyectoConSusAdjuntos()
        {
            Apoyo.Limpiar();
            // A 3x3 bitmap is enough to give the row a real attachment file to pack.
            string destino = System.IO.Path.Combine(Apoyo.Bin, "exportado-prueba.mwp"), imagen = Path.Combine(Apoyo.Bin, "Logo prueba.png");
            File.Delete(destino);
            using (var b = new System.Drawing.Bitmap(3, 3)) b.Save(imagen);
            var v = Apoyo.Ventana();
            // Mono's save dialog: the path goes into its file-name box, then Save.
            var respuestas = Apoyo.Responder(f =>
            {
                f.Controls.OfType<ComboBox>().First(c => c.Text.EndsWith(".mwp")).Text = destino;
                f.Controls.OfType<Button>().First(c => c.Text == "Save").PerformClick();
            });
            try
            {
                Filas(v)[0].Numero = "50555550101"; Filas(v)[0].Archivo = imagen; Filas(v)[0].Mensaje = "Con logo";
                // GuardarLista opens the save dialog answered above and writes the project as a
                // zip at destino.
                Apoyo.Llamar(v, "GuardarLista");
                // Attachments are stored under adjuntos/ with a five-digit prefix before the
                // original file name, here 00000 for the only one.
                using (var zip = System.IO.Compression.ZipFile.OpenRead(destino))
                    Assert.Contains(zip.Entries, e => e.FullName == "adjuntos/00000-Logo prueba.png");
                Apoyo.Llamar(v, "ImportarComercial", destino);
                // Importing copies the file into the projects folder under its own name and makes
                // it the active project.
                Assert.Equal(Path.Combine(Apoyo.Proyectos, "exportado-prueba.mwp"), Activo(v));
                Assert.Equal("Con logo", Filas(v)[0].Mensaje);
                // The attachment is unpacked to a new path, so the row no longer points at the
                // original image.
                Assert.True(File.Exists(Filas(v)[0].Archivo) && Filas(v)[0].Archivo != imagen);
            }
            finally { respuestas.Dispose(); Apoyo.Cerrar(v); }
        }
    }
}
