/*
 * Handles the editing, persistence and send-state side of the main window: contact rows in `filas`
 * are edited through the grid `tabla`, and every change goes through `Cambio`, which refreshes the
 * view and schedules an autosave. Autosave copies each referenced attachment into the `Cache`
 * folder and then writes the project to `proyectoActivo`, so saved projects point at cached
 * copies. The `cargando` flag suppresses saving while a project is loaded, and `activo` blocks
 * editing while sending runs. Clipboard copy and paste use a private data format, so the paste
 * code can tell the grid's own copies apart from outside text.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace MultienviosPortable {
public partial class Ventana:Form{
    /// <summary>
    /// Restarting the timer debounces saves, so a burst of edits leads to one save once they stop;
    /// nothing is scheduled while loading or sending.
    /// </summary>
    void ProgramarGuardado(){ if(!cargando && !activo){autoGuardar.Stop();autoGuardar.Start();} }
    /// <summary>
    /// Returns "" for a blank path and returns the input unchanged when the file does not exist.
    /// Otherwise it returns a copy inside `Cache`, reusing an earlier copy while that copy still
    /// exists.
    /// </summary>
    string Cachear(string file){
        if(string.IsNullOrWhiteSpace(file)) return "";
        // A relative path resolves against `baseDir`, so "fotos/a.jpg" becomes the full path of
        // baseDir\fotos\a.jpg.
        var full=Path.GetFullPath(Path.IsPathRooted(file)?file:Path.Combine(baseDir,file));
        if(!File.Exists(full))return file;
        // A file already under the cache is used as it is, so caching an already cached path never
        // copies it again.
        if(full.StartsWith(Path.GetFullPath(Cache)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return full;
        if(archivosCache.ContainsKey(full) && File.Exists(archivosCache[full]))return archivosCache[full];
        // Each new copy gets its own GUID folder, so two sources with the same file name never
        // collide and the original file name is kept.
        var folder=Path.Combine(Cache,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);
        var copy=Path.Combine(folder,Path.GetFileName(full));File.Copy(full,copy);archivosCache[full]=copy;return copy;
    }
    /// <summary>
    /// Before saving, every row's attachment and the common image are replaced by their cached
    /// copies, so the saved project refers to files inside the cache.
    /// </summary>
    void GuardarAutomatico(){ if(cargando||VistaProducto.Render)return;Directory.CreateDirectory(Path.GetDirectoryName(proyectoActivo));foreach(var c in filas)if(!string.IsNullOrWhiteSpace(c.Archivo))c.Archivo=Cachear(c.Archivo);imagenComun=Cachear(imagenComun);Proyecto.Guardar(proyectoActivo,Datos(),mensajeComun.Text,imagenComun);RefrescarProyectos(); }
    void Cambio(){tabla.Refresh();Actualizar();ProgramarGuardado();}
void Importar(){
 using(var d=new OpenFileDialog{Filter="Proyectos, Excel y listas|*.mwp;*.xlsx;*.xlsm;*.csv|Proyecto Multienvios|*.mwp",Title="Abrir proyecto o importar Excel"}) if(d.ShowDialog(this)==DialogResult.OK) ImportarComercial(d.FileName);
}
/// <summary>
/// The file is read before `cargando` is set, so a failed read changes nothing. A .mwp file is
/// opened as a full project, and any other file supplies only the list. The `finally` block clears
/// `cargando` even on error. The list is padded to at least 30 rows.
/// </summary>
void Cargar(string path){try{var data=Path.GetExtension(path).Equals(".mwp",StringComparison.OrdinalIgnoreCase)?Proyecto.Leer(path,Cache):new DatosProyecto{Lista=Archivos.Leer(path)};cargando=true;autoGuardar.Stop();var l=data.Lista;filas.Clear();foreach(var c in l.Filas)filas.Add(c);inicio.Value=l.Inicio;chat.Value=l.Chat;buscar.Value=l.Buscar;cargar.Value=l.Cargar;entre.Value=l.Entre;pais.Text=l.Pais;mensajeComun.Text=data.Mensaje;imagenComun=data.Imagen;imagenElegida.Text=imagenComun==""?"Sin adjunto":NombreImagen(imagenComun);sesion="";Edicion.Asegurar(filas,30);estado.Text="Proyecto abierto. Los cambios se guardan automáticamente.";}catch(Exception e){Error(e);}finally{cargando=false;Actualizar();}}
void GuardarLista(){
 // `EndEdit` commits the cell being edited before the autosave. A second write happens only when
 // the chosen path differs from the active project, because `GuardarAutomatico` has already saved
 // that one.
 try{tabla.EndEdit();GuardarAutomatico();using(var d=new SaveFileDialog{Filter="Proyecto Multienvios (incluye imágenes)|*.mwp",FileName="Mi-lista.mwp"}) if(d.ShowDialog(this)==DialogResult.OK){if(!Path.GetFullPath(d.FileName).Equals(Path.GetFullPath(proyectoActivo),StringComparison.OrdinalIgnoreCase))Proyecto.Guardar(d.FileName,Datos(),mensajeComun.Text,imagenComun);estado.Text="Proyecto guardado: lista e imágenes dentro de un solo archivo.";}}catch(Exception e){Error(e);}
}
/// <summary>
/// The new row number is one past the highest existing number, or 2 when the list is empty. For
/// example, rows numbered 2 and 5 give 6.
/// </summary>
void Agregar(){filas.Add(new Contacto{Fila=filas.Count==0?2:filas.Max(c=>c.Fila)+1});tabla.CurrentCell=tabla.Rows[tabla.Rows.Count-1].Cells[1];tabla.BeginEdit(true);}
/// <summary>
/// Gives each selected row index once, limited to indexes that exist in `filas`.
/// </summary>
IEnumerable<int>Seleccion(){return tabla.SelectedCells.Cast<DataGridViewCell>().Select(c=>c.RowIndex).Distinct().Where(i=>i>=0&&i<filas.Count);} 
/// <summary>
/// For all rows, the file becomes the common image and is set on every row that has a number.
/// Otherwise it goes only to the current row.
/// </summary>
void ElegirAdjunto(bool todos){if(activo)return;using(var d=new OpenFileDialog{Filter="Imágenes y archivos|*.*",Title=todos?"Imagen o archivo para todos los números":"Imagen o archivo de la fila"}) if(d.ShowDialog(this)==DialogResult.OK) try{var file=Cachear(d.FileName);if(todos){imagenComun=file;imagenElegida.Text=Path.GetFileName(d.FileName);foreach(var c in filas.Where(c=>!string.IsNullOrWhiteSpace(c.Numero)))Edicion.Poner(c,2,file);}else if(tabla.CurrentCell!=null)Edicion.Poner(filas[tabla.CurrentCell.RowIndex],2,file);Cambio();}catch(Exception e){Error(e);}}
/// <summary>
/// Only selected rows that hold data are counted. After the user confirms, they are marked
/// "Pendiente" so a later run sends them again.
/// </summary>
void Restablecer(){var rows=Seleccion().Where(i=>Edicion.TieneDatos(filas[i])).ToList();if(rows.Count==0)return;if(MessageBox.Show(this,"Se prepararán "+rows.Count+" filas para volver a enviarlas.\n\nRevisa antes el chat: podrían haberse enviado ya. Este botón no envía mensajes; lo hará Iniciar envíos.","Preparar reintento",MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK)return;foreach(var i in rows)filas[i].Estado="Pendiente";Cambio();}
void AplicarMensaje(){if(activo)return;tabla.EndEdit();foreach(var c in filas.Where(c=>!string.IsNullOrWhiteSpace(c.Numero)))Edicion.Poner(c,3,mensajeComun.Text);Cambio();estado.Text="Mensaje aplicado a todos los números. También se aplicará a números nuevos.";}
/// <summary>
/// Fills an empty message or attachment from the common values, only on numbered rows in the range
/// from first up to first+count, clipped to the list size.
/// </summary>
void PorDefecto(int first,int count){for(int r=first;r<Math.Min(filas.Count,first+count);r++)if(!string.IsNullOrWhiteSpace(filas[r].Numero)){if(filas[r].Mensaje==""&&mensajeComun.Text!="")filas[r].Mensaje=mensajeComun.Text;if(filas[r].Archivo==""&&imagenComun!="")filas[r].Archivo=imagenComun;}}
/// <summary>
/// The targets are the selected rows in the current column, or just the current row. Text copied
/// from this grid is recognised by the "Multienvios.Tabla" format and parsed as TSV. A single value
/// pasted over several rows of column 2 or 3 is written into every selected row. Anything else is
/// pasted as a block starting at the current row, and when numbers are pasted into column 1 the new
/// rows get the default message and image.
/// </summary>
void PegarEnTabla(){if(activo||tabla.CurrentCell==null)return;try{tabla.EndEdit();int r=tabla.CurrentCell.RowIndex,col=tabla.CurrentCell.ColumnIndex;if(col<1||col>3)throw new Exception("Selecciona una celda de Número, Imagen / archivo o Mensaje.");var rows=tabla.SelectedCells.Cast<DataGridViewCell>().Where(c=>c.ColumnIndex==col).Select(c=>c.RowIndex).Distinct().ToList();if(rows.Count==0)rows.Add(r);if(col==2&&Clipboard.ContainsFileDropList()){var file=Cachear(Clipboard.GetFileDropList()[0]);foreach(var i in rows)Edicion.Poner(filas[i],2,file);}else if(col==2&&Clipboard.ContainsImage()){var folder=Path.Combine(Cache,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);var file=Path.Combine(folder,"Imagen.png");using(var image=Clipboard.GetImage())image.Save(file,ImageFormat.Png);foreach(var i in rows)Edicion.Poner(filas[i],2,file);}else if(Clipboard.ContainsText()){var text=Clipboard.GetText();bool copied=Clipboard.ContainsData("Multienvios.Tabla");var grid=copied?Edicion.ParseTsv(text):null;if(col>1&&rows.Count>1&&((!copied&&!text.Contains("\t"))||(copied&&grid.Count==1&&grid[0].Count==1)))foreach(var i in rows)Edicion.Poner(filas[i],col,copied?grid[0][0]:text);else{int count=Edicion.Pegar(filas,r,col,text,copied);if(col==1)PorDefecto(r,count);}}
 Cambio();}catch(Exception e){Error(e);}}
/// <summary>
/// Copies the rectangle that bounds the selection, including unselected cells inside it. Values
/// containing a tab, line break or quote are quoted with doubled quotes, so a"b becomes "a""b". The
/// text is stored both as Unicode and in the private format.
/// </summary>
void CopiarTabla(){try{var cells=tabla.SelectedCells.Cast<DataGridViewCell>().ToList();if(cells.Count==0)return;int r1=cells.Min(c=>c.RowIndex), r2=cells.Max(c=>c.RowIndex), c1=cells.Min(c=>c.ColumnIndex), c2=cells.Max(c=>c.ColumnIndex);var lines=new List<string>();for(int r=r1;r<=r2;r++){var vals=new List<string>();for(int c=c1;c<=c2;c++){string x=Convert.ToString(tabla.Rows[r].Cells[c].Value);if(x.Contains("\t")||x.Contains("\r")||x.Contains("\n")||x.Contains("\""))x="\""+x.Replace("\"","\"\"")+"\"";vals.Add(x);}lines.Add(string.Join("\t",vals));}var text=string.Join("\r\n",lines);var data=new DataObject();data.SetText(text,TextDataFormat.UnicodeText);data.SetData("Multienvios.Tabla",text);Clipboard.SetDataObject(data,true);}catch(Exception e){Error(e);}}
/// <summary>
/// Fills each selected column downward. When a column has only one selected row, the fill runs to
/// the last row with a number; for example, row 3 with the last number at index 10 fills rows 3 to
/// 10.
/// </summary>
void CopiarSeleccion(){ if(activo)return;tabla.EndEdit();foreach(var g in tabla.SelectedCells.Cast<DataGridViewCell>().Where(c=>c.ColumnIndex>=1&&c.ColumnIndex<=3).GroupBy(c=>c.ColumnIndex)){int first=g.Min(c=>c.RowIndex), last=g.Max(c=>c.RowIndex);if(first==last)last=Math.Max(first,filas.ToList().FindLastIndex(c=>!string.IsNullOrWhiteSpace(c.Numero)));Edicion.Rellenar(filas,g.Key,first,last);}Cambio(); }
/// <summary>
/// Pasted numbers start at the first row without data, or at the end of the list. Afterwards the
/// list keeps at least 30 rows and 10 empty rows after the pasted block.
/// </summary>
void PegarNumeros(){if(activo)return;using(var d=new Form{Icon=Icon,Text="Pegar lista de números",Width=550,Height=450,StartPosition=FormStartPosition.CenterParent,Font=this.Font}){var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(15),RowCount=3,ColumnCount=1};root.RowStyles.Add(new RowStyle(SizeType.Absolute,40));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,45));var box=new TextoRendalia{Multiline=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,AcceptsReturn=true};root.Controls.Add(new Label{Text="Pega aquí los números, uno por línea. También puedes pegar una columna de Excel.",Dock=DockStyle.Fill},0,0);root.Controls.Add(box,0,1);var add=new Button{Text="Agregar números a la tabla",Dock=DockStyle.Fill,DialogResult=DialogResult.OK};root.Controls.Add(add,0,2);d.Controls.Add(root);d.Shown+=(s,e)=>box.Focus();if(d.ShowDialog(this)==DialogResult.OK&&!string.IsNullOrWhiteSpace(box.Text))try{tabla.EndEdit();int first=filas.ToList().FindIndex(c=>!Edicion.TieneDatos(c));if(first<0)first=filas.Count;int n=Edicion.Pegar(filas,first,1,box.Text,false);PorDefecto(first,n);Edicion.Asegurar(filas,Math.Max(30,first+n+10));Cambio();estado.Text=n+" números agregados. Puedes copiar el mensaje y la imagen hacia abajo.";}catch(Exception ex){Error(ex);}}}
void PausaTexto(){pausar.Text=pausa?"Continuar (F8)":"Pausar (F8)";}
/// <summary>
/// While sending, message 0x312 with WParam 1 toggles the pause; any other WParam sets `cancelar`.
/// The message is always passed on to the base handler.
/// </summary>
protected override void WndProc(ref Message m){if(m.Msg==0x312&&activo){if(m.WParam.ToInt32()==1){pausa=!pausa;PausaTexto();}else cancelar=true;}base.WndProc(ref m);}
/// <summary>
/// Saves the session list and the project, then appends one tab-separated line with a timestamp,
/// the row, the number and the event. Line breaks in the event become spaces so each event stays on
/// one line.
/// </summary>
void Diario(Contacto c,string eventName){Archivos.Guardar(sesion,filas);GuardarAutomatico();File.AppendAllText(log,DateTimeOffset.Now.ToString("o")+"\t"+c.Fila+"\t"+c.Numero+"\t"+eventName.Replace('\r',' ').Replace('\n',' ')+Environment.NewLine,new UTF8Encoding(true));}
/// <summary>
/// When `omitir` is checked, only rows whose status is "Pendiente" or blank qualify. Every
/// qualifying row also needs data and a row number of at least `inicio`.
/// </summary>
bool Elegible(Contacto c){return Edicion.TieneDatos(c)&&c.Fila>=inicio.Value&&(!omitir.Checked||c.Estado=="Pendiente"||string.IsNullOrWhiteSpace(c.Estado));}
/// <summary>
/// While sending, the editing controls and `extras` are disabled and only pause and stop stay
/// enabled.
/// </summary>
void SetActivo(bool b){activo=b;foreach(var c in new Control[]{tabla,importar,guardar,nuevo,adjuntar,reset,iniciar,simular,inicio,chat,buscar,cargar,entre,pais,omitir,soloTexto})c.Enabled=!b;foreach(var c in extras)c.Enabled=!b;pausar.Enabled=detener.Enabled=b;BloquearShell(b);}

/// <summary>
/// Retries the clipboard action up to 10 times, 100 ms apart, only on `ExternalException`, then
/// throws the last such error. Any other exception stops it at once.
/// </summary>
async Task Portapapeles(Action action){Exception error=null;for(int i=0;i<10;i++)try{action();return;}catch(ExternalException e){error=e;await Task.Delay(100);}throw error;}
/// <summary>
/// The card row is centred at 300 pixels per plan, capped at the host width. With 3 plans in a
/// 1000-pixel host, the row is 900 wide and starts at 50; in a 600-pixel host, it fills the width
/// from 0.
/// </summary>
Control CrearPlanes(EstadoLicencia state,Action<PlanComercial>seleccionar){var available=PlanComercial.Disponibles(state);var host=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};var row=new TableLayoutPanel{ColumnCount=Math.Max(1,available.Length),RowCount=1,Margin=Padding.Empty};host.Controls.Add(row);host.SizeChanged+=(s,e)=>row.SetBounds(Math.Max(0,(host.Width-Math.Min(host.Width,available.Length*300))/2),0,Math.Min(host.Width,available.Length*300),host.Height);for(int i=0;i<available.Length;i++){row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/available.Length));var plan=available[i];var item=new TarjetaPlan(plan){Dock=DockStyle.Fill,Margin=new Padding(5,3,5,6)};item.Contratar+=(s,e)=>{seleccionar(plan);ComprarLicencia(plan);};ayuda.SetToolTip(item,plan.Meses==12?"67% redondeado frente a 12 pagos de US$4.99 (US$59.88).":"Contratar "+plan.Nombre+" · "+plan.Vigencia+" por US$"+plan.Precio);row.Controls.Add(item,i,0);}return host;}
}}
