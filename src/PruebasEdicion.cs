/*
 * Runs self-checks of grid editing, phone-number normalisation and project packaging, appending
 * one "OK · label" line per passed check to the output file as UTF-8 with a BOM. The first failing
 * check throws, so a failed run appends nothing. The checks build on shared state. The 250 rows
 * pasted first are filled with a message and an image and saved into a .mwp zip. That package is
 * then read back from a copy in another folder after the source image has been renamed away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Reflection;

namespace MultienviosPortable
{
	public static class PruebasEdicion
	{
		/// <summary>
		/// Throws with the label as the message, so the failing check's name is the exception text.
		/// </summary>
		static void Check(bool condition, string label, List<string> report)
		{
			if (!condition) throw new Exception(label);
			report.Add("OK · " + label);
		}
		public static void Ejecutar(string output)
		{
			List<string> report = new List<string>();
			List<Contacto> filas = new List<Contacto>();
			Assembly assembly = typeof(Ventana).Assembly;
			foreach(string name in new[]{"RENDALIA.claro.ico","RENDALIA.oscuro.ico"})
				using(Stream icon=assembly.GetManifestResourceStream(name))
				{
					Check(icon != null, "Icono integrado: " + name, report);
					using(var loaded=new System.Drawing.Icon(icon))Check(loaded.Width>0, "Icono válido: " + name, report);
				}
			using(System.Drawing.Icon executable=System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath))
				Check(executable != null, "Ejecutable con icono de Windows", report);
			// Builds 250 CRLF-terminated lines of "5055" plus a seven-digit index, for example i=7
			// gives 50550000007. The trailing CRLF must not create a 251st row.
			string paste = string.Join("\r\n", Enumerable.Range(0,250).Select(i => "5055" + i.ToString("D7"))) + "\r\n";
			Check(Edicion.Pegar(filas,0,1,paste,false)==250 && filas.Count==250, "Pegar 250 números de una sola vez, sin fila extra", report);
			string lastNumber = filas[249].Numero;
			string sourceMessage = "Hola, \"Carlos\"\r\nMensaje con emojis ✅";
			// Judging by the checks, column 1 holds the number, column 2 the file and column 3 the
			// message. Rellenar(filas,3,0,249) copies row 0's cell in that column down through row
			// 249.
			Edicion.Pegar(filas,0,3,sourceMessage,false);
			Edicion.Rellenar(filas,3,0,249);
			Check(filas.All(c => c.Mensaje==sourceMessage) && filas[249].Numero==lastNumber, "Arrastrar mensaje hacia abajo sin cambiar los números", report);
			Edicion.Poner(filas[0],2,"Emblema.png");
			Edicion.Rellenar(filas,2,0,249);
			Check(filas.All(c => c.Archivo=="Emblema.png"), "Arrastrar imagen a las 250 filas", report);
			// Row 5 is marked processed, and then only rows 0 to 5 are refilled, to show that an
			// edited row returns to "Pendiente".
			filas[5].Estado="Procesado";
			Edicion.Rellenar(filas,3,0,5);
			Check(filas[5].Estado=="Pendiente", "Editar un envío deja pendiente la fila modificada", report);

			// Pegado de varias columnas y comillas en celdas.
			List<Contacto> excel = new List<Contacto>();
			// Tab-separated columns start at column 1. The quoted field keeps its LF inside one
			// cell, and the empty middle field of the second row leaves the file blank.
			Edicion.Pegar(excel,0,1,"50555550100\tImagen.png\t\"Hola\nsegunda línea\"\r\n50555550101\t\tOtro mensaje\r\n",false);
			Check(excel.Count==2 && excel[0].Mensaje=="Hola\nsegunda línea" && excel[1].Mensaje=="Otro mensaje", "Pegar varias columnas desde Excel con mensaje multilínea", report);
			List<Contacto> cells = new List<Contacto>();
			// With the last argument true, the whole text is one quoted cell, so doubled quotes
			// become single quotes and the CRLF stays in the message.
			Edicion.Pegar(cells,0,3,"\"Hola, \"\"Carlos\"\"\r\nMensaje\"",true);
			Check(cells[0].Mensaje=="Hola, \"Carlos\"\r\nMensaje", "Copiar y pegar celdas con comillas y saltos de línea", report);
			// With country 505, a full number stays as it is and a leading + is dropped. The
			// eight-digit local number gets the prefix once.
			Check(Archivos.Numero("50555550100","505")=="50555550100" && Archivos.Numero("+50555550100","505")=="50555550100" && Archivos.Numero("55550100","505")=="50555550100", "País 505 con número local, completo y con +, sin duplicar", report);
			string folder = Path.Combine(Path.GetDirectoryName(output),"proyecto-"+Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string image=Path.Combine(folder,"Emblema.png");
			File.WriteAllBytes(image,new byte[]{1,2,3,4,5});
			// Every row points at the same file, so the package must store a single copy under
			// adjuntos/.
			foreach(Contacto fila in filas)fila.Archivo=image;
			var list=new Lista{Filas=filas,Pais="505",Chat=7,Cargar=12,Inicio=3};
			string package=Path.Combine(folder,"Lista.mwp");
			Proyecto.Guardar(package,list,sourceMessage,image);
			using(ZipArchive archive=ZipFile.OpenRead(package))Check(archive.Entries.Count(entry=>entry.FullName.StartsWith("adjuntos/"))==1, "Una sola copia de la imagen compartida dentro del proyecto", report);
			// The image is renamed away, and the package is copied to another folder with its own
			// cache. This shows that attachments come back from inside the zip, not from the
			// original path.
			File.Move(image,image+".original");
			string otherPc = Path.Combine(folder,"Otra-PC");
			Directory.CreateDirectory(otherPc);
			string moved=Path.Combine(otherPc,"Lista.mwp");
			File.Copy(package,moved);
			DatosProyecto read=Proyecto.Leer(moved,Path.Combine(otherPc,"cache"));
			Check(read.Lista.Filas.Count==250 && read.Lista.Filas[0].Mensaje==sourceMessage && read.Mensaje==sourceMessage, "Un solo proyecto conserva lista, mensaje y opciones", report);
			Check(File.ReadAllBytes(read.Lista.Filas[249].Archivo).SequenceEqual(new byte[]{1,2,3,4,5}) && read.Imagen==read.Lista.Filas[0].Archivo, "Proyecto movido conserva imágenes sin el archivo original", report);
			Check(read.Lista.Chat==7 && read.Lista.Cargar==12 && read.Lista.Pais=="505" && read.Lista.Inicio==3, "Conservar tiempos, país y fila inicial", report);
			File.AppendAllLines(output,report,new UTF8Encoding(true));
		}
	}
}
