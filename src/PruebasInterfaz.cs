/*
 * Self-checks of panel sizing, the custom scroll bar, project file operations and the trash
 * folder, then the main window's own panel checks. Each passed check is appended to the output
 * file as an "OK ·" line. The file steps run in sequence: the duplicated project is archived,
 * restored and then moved into the trash before the trash checks. VistaProducto's static Render
 * and Compacta values are saved, changed for the trash and window checks, and put back after the
 * window check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MultienviosPortable
{
	public static class PruebasInterfaz
	{
		public static void Check(bool test, string text, List<string> result)
		{
			if (!test) throw new Exception(text);
			result.Add("OK · " + text);
		}
		public static void Ejecutar(string output)
		{
			var result = new List<string>();
			// Acotar clamps the width at window width 1440: a request of 10 gives 240 and a
			// request of 10000 gives 360. At 1144 a request of 360 must come out at most 274.
			Check(AnchoPanel.Acotar(10, 1440) == 240 && AnchoPanel.Acotar(10000, 1440) == 360, "Ancho del panel limitado entre 240 y 360 px", result);
			Check(AnchoPanel.Acotar(360, 1144) <= 274, "El panel reserva espacio para la tabla en ventanas pequeñas", result);
			using(var scroll=new BarraVertical())
			{
				// Setting Value outside 0..Maximum is clamped: 300 becomes 100 and -5 becomes 0.
				scroll.Maximum=100;
				scroll.Value=300;
				Check(scroll.Value==100, "Desplazamiento limitado al final del contenido", result);
				scroll.Value=-5;
				Check(scroll.Value==0, "Desplazamiento limitado al inicio", result);
			}
			// The thumb is computed at positions 0 and 900 with the same other arguments. Both
			// rectangles must stay within a 300-pixel track, move down as the position grows, and
			// be at most 6 px wide.
			Rectangle start=BarraVertical.Pulgar(12,300,900,100,1000,0);
			Rectangle end=BarraVertical.Pulgar(12,300,900,100,1000,900);
			Check(start.Top>=0 && end.Bottom<=300 && end.Top>start.Top && start.Width<=6, "Pulgar delgado y acotado al recorrido vertical", result);

			var root=Path.Combine(Path.GetDirectoryName(output),"proyectos-ui-"+Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(root);
			string original=Path.Combine(root,"Campaña.mwp");
			File.WriteAllText(original,"contenido de la campaña");
			// Duplicar must return a different path in the same folder rather than overwriting the
			// original.
			string copy=ArchivosProyecto.Duplicar(original,root);
			Check(File.ReadAllText(copy)==File.ReadAllText(original) && copy!=original, "Duplicar conserva contenido y no sobrescribe el proyecto original", result);
			string archived=ArchivosProyecto.Mover(copy,Path.Combine(root,"Archivados"));
			Check(!File.Exists(copy) && File.ReadAllText(archived)=="contenido de la campaña", "Archivar conserva el proyecto y lo retira de la lista principal", result);
			string restored=ArchivosProyecto.Mover(archived,root);
			Check(File.Exists(restored) && !File.Exists(archived), "Restaurar devuelve el proyecto sin pérdida de contenido", result);
			// The upper-case query must still match both project names.
			Check(ArchivosProyecto.Filtrar(new[]{original,restored},"CAMPAÑA").Count()==2, "Buscar proyectos ignora diferencias entre mayúsculas y minúsculas", result);

			bool oldRender=VistaProducto.Render;
			string oldCompact=VistaProducto.Compacta;
			VistaProducto.Render=true;
			VistaProducto.Compacta="";
			string trashFolder=Path.Combine(root,"Papelera");
			Directory.CreateDirectory(trashFolder);
			string inTrash=ArchivosProyecto.Mover(restored,trashFolder);
			string looseFile=Path.Combine(trashFolder,"conservar.txt");
			File.WriteAllText(looseFile,"no es un proyecto");
			string unrelatedFolder=Path.Combine(trashFolder,"Otra carpeta");
			Directory.CreateDirectory(unrelatedFolder);
			File.WriteAllText(Path.Combine(unrelatedFolder,"No tocar.mwp"),"contenido");
			// Asking the trash to delete the active project, which sits outside the trash folder,
			// must raise IOException and leave the file in place.
			bool refused=false;
			try{ArchivosProyecto.EliminarDePapelera(root,original);}
			catch(IOException){refused=true;}
			Check(refused && File.Exists(original), "La papelera rechaza eliminar un proyecto activo fuera de su carpeta", result);
			// VaciarPapelera returns the number it deleted: here 1, the moved project only. The
			// .txt file and the .mwp in a subfolder survive, and a second call returns 0.
			Check(ArchivosProyecto.VaciarPapelera(root)==1 && !File.Exists(inTrash) && File.Exists(original) && File.Exists(looseFile) && File.Exists(Path.Combine(unrelatedFolder,"No tocar.mwp")), "Vaciar borra solo proyectos directos de la papelera y conserva el resto", result);
			Check(ArchivosProyecto.VaciarPapelera(root)==0, "Vaciar una papelera vacía no produce errores", result);
			string extraTrash=ArchivosProyecto.Duplicar(original,trashFolder);
			ArchivosProyecto.EliminarDePapelera(root,extraTrash);
			Check(!File.Exists(extraTrash) && File.Exists(original), "Eliminar un proyecto de la papelera conserva el original activo", result);
			try
			{
				// Builds the window with an empty string argument. VerificarPanel appends its own
				// check lines to the same result list.
				using(var form=new Ventana(""))form.VerificarPanel(result);
			}
			finally
			{
				VistaProducto.Render=oldRender;
				VistaProducto.Compacta=oldCompact;
			}
			File.AppendAllLines(output,result,new UTF8Encoding(true));
		}
	}
}
