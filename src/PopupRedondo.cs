using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace MultienviosPortable
{
 /// <summary>
 /// A floating menu in a borderless window clipped round from construction. Etiqueta, Separador and
 /// Opcion stack rows in Cuerpo, and the window grows to fit them. It closes when it loses focus, on
 /// Esc and after an option runs.
 /// </summary>
 public class PopupRedondo:Form
 {
  internal const int Radio=14;
  public SuperficieSuave Cuerpo{get;}
  readonly bool oscuro;readonly int ancho;int y=6;
  public PopupRedondo(bool oscuro,int ancho)
  {
   this.oscuro=oscuro;this.ancho=ancho;
   FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;Font=Tipografia.Crear(9.5f);BackColor=Fondo(oscuro);
   Cuerpo=new SuperficieSuave{Dock=DockStyle.Fill,Radio=Radio,BackColor=Fondo(oscuro),Relleno=Fondo(oscuro),Borde=Linea(oscuro)};
   Controls.Add(Cuerpo);ClientSize=new Size(ancho,y+6);Redondear(this,Radio);
  }
  internal static Color Fondo(bool oscuro)=>oscuro?Color.FromArgb(43,44,47):Color.White;
  internal static Color Tinta(bool oscuro)=>oscuro?Color.FromArgb(235,236,238):Color.FromArgb(24,37,49);
  internal static Color Suave(bool oscuro)=>oscuro?Color.FromArgb(153,158,166):Color.FromArgb(70,89,106);
  internal static Color Linea(bool oscuro)=>oscuro?Color.FromArgb(65,68,72):Color.FromArgb(220,226,230);
  /// <summary>
  /// Clips a window to a rounded rectangle of its size, so the corner pixels are outside it.
  /// </summary>
  internal static void Redondear(Form f,int radio){var viejo=f.Region;using(var p=SuperficieSuave.Redondo(new RectangleF(0,0,f.Width,f.Height),radio))f.Region=new Region(p);viejo?.Dispose();}
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);Redondear(this,Radio);}
  void Agregar(Control c,int alto,int margen=0){c.SetBounds(6,y+margen,ancho-12,alto);Cuerpo.Controls.Add(c);y+=alto+2*margen;ClientSize=new Size(ancho,y+6);}
  public void Etiqueta(string texto){Agregar(new Label{Text=texto,AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(8,0,0,0),Font=Tipografia.Crear(8.5f),ForeColor=Suave(oscuro),BackColor=Fondo(oscuro)},28);}
  public void Separador(){Agregar(new Panel{BackColor=Linea(oscuro)},1,4);}
  /// <summary>
  /// Adds a row that runs accion when clicked. marcado draws a check at the right; peligro paints it
  /// red. The row owns imagen and disposes it.
  /// </summary>
  public void Opcion(string texto,Image imagen,Action accion,bool marcado,bool peligro)
  {
   Agregar(new OpcionSuave{Text=texto,Imagen=imagen,Accion=accion,Marcado=marcado,AccessibleName=texto,BackColor=Fondo(oscuro),
    ForeColor=peligro?(oscuro?Color.FromArgb(237,103,105):Color.FromArgb(177,40,48)):Tinta(oscuro),Resalte=oscuro?Color.FromArgb(59,61,65):Color.FromArgb(234,238,241)},36);
  }
  /// <summary>
  /// Shows the menu beside anchor: above it when arriba (left edges aligned), else below it (right
  /// edges aligned), flipped and kept inside the screen's working area.
  /// </summary>
  public void Mostrar(Control anchor,bool arriba)
  {
   var r=anchor.RectangleToScreen(anchor.ClientRectangle);var area=Screen.FromControl(anchor).WorkingArea;
   int x=arriba?r.Left:r.Right-Width,top=arriba?r.Top-Height-4:r.Bottom+4;
   if(top<area.Top)top=r.Bottom+4;if(top+Height>area.Bottom)top=r.Top-Height-4;
   Location=new Point(Math.Max(area.Left,Math.Min(x,area.Right-Width)),Math.Max(area.Top,Math.Min(top,area.Bottom-Height)));
   Show(anchor.FindForm());Activate();
   // Attached after showing, so the activation change of Show itself cannot close it. A click
   // outside closes it too, also where no window manager reports activation (Xvfb).
   Deactivate+=(s,e)=>{if(!IsDisposed)Close();};
   var fuera=new ClicFuera(this);Application.AddMessageFilter(fuera);FormClosed+=(s,e)=>Application.RemoveMessageFilter(fuera);
  }
  /// <summary>
  /// Closes the popup on a mouse press in any other window. The close is posted, because the filter
  /// list is being walked while this runs.
  /// </summary>
  class ClicFuera:IMessageFilter
  {
   readonly Form popup;public ClicFuera(Form f){popup=f;}
   public bool PreFilterMessage(ref Message m)
   {
    if((m.Msg==0x201||m.Msg==0x204||m.Msg==0x207)&&!popup.IsDisposed&&Control.FromHandle(m.HWnd)?.FindForm()!=popup)popup.BeginInvoke(new Action(popup.Close));
    return false;
   }
  }
  protected override bool ProcessCmdKey(ref Message m,Keys key){if(key==Keys.Escape){Close();return true;}return base.ProcessCmdKey(ref m,key);}
  public void Renderizar(string png){Guardar(Cuerpo,Radio,png);}
  /// <summary>
  /// Writes raiz as a PNG with transparent rounded corners without showing its window. Each control
  /// is drawn and its children composed over it, since Mono's DrawToBitmap leaves children out.
  /// </summary>
  internal static void Guardar(Control raiz,int radio,string png)
  {
   raiz.FindForm()?.PerformLayout();raiz.PerformLayout();
   using(var b=Captura(raiz))using(var r=new Bitmap(b.Width,b.Height))
   {
    using(var g=Graphics.FromImage(r))using(var t=new TextureBrush(b))using(var p=SuperficieSuave.Redondo(new RectangleF(0,0,b.Width,b.Height),radio)){g.SmoothingMode=SmoothingMode.AntiAlias;g.FillPath(t,p);}
    r.Save(png,ImageFormat.Png);
   }
  }
  static Bitmap Captura(Control c)
  {
   var b=new Bitmap(Math.Max(1,c.Width),Math.Max(1,c.Height));c.DrawToBitmap(b,new Rectangle(Point.Empty,b.Size));
   // Higher child indexes lie underneath, so they are drawn first.
   using(var g=Graphics.FromImage(b))for(int i=c.Controls.Count-1;i>=0;i--){var h=c.Controls[i];if(h.Width>0&&h.Height>0)using(var hb=Captura(h))g.DrawImage(hb,h.Left,h.Top);}
   return b;
  }
 }
 /// <summary>
 /// One row of a PopupRedondo: icon, text and an optional check. A click runs Accion and then closes
 /// the popup.
 /// </summary>
 public class OpcionSuave:Control
 {
  public Action Accion;
  internal Image Imagen;
  internal bool Marcado;
  internal Color Resalte;
  bool hover;
  public OpcionSuave(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);Cursor=Cursors.Hand;AccessibleRole=AccessibleRole.MenuItem;}
  protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnClick(EventArgs e){base.OnClick(e);var f=FindForm();Accion?.Invoke();if(f!=null&&!f.IsDisposed)f.Close();}
  protected override void OnPaint(PaintEventArgs e)
  {
   var g=e.Graphics;g.Clear(BackColor);Tipografia.Suavizar(g);g.SmoothingMode=SmoothingMode.AntiAlias;
   if(hover)using(var p=SuperficieSuave.Redondo(new RectangleF(0,0,Width-1,Height-1),8))using(var b=new SolidBrush(Resalte))g.FillPath(b,p);
   if(Imagen!=null)g.DrawImage(Imagen,10,(Height-22)/2,22,22);
   int x=Imagen==null?14:42;
   Tipografia.Linea(g,Text,Font,ForeColor,new RectangleF(x,0,Width-x-30,Height));
   if(Marcado)using(var p=new Pen(ForeColor,1.5f)){int m=Height/2;g.DrawLines(p,new[]{new Point(Width-25,m),new Point(Width-20,m+5),new Point(Width-11,m-5)});}
  }
  protected override void Dispose(bool disposing){if(disposing)Imagen?.Dispose();base.Dispose(disposing);}
 }
 /// <summary>
 /// The floating project finder: a search box over the list of project names. Typing filters by file
 /// name without extension, ignoring case; Enter or a click opens the chosen path through abrir and
 /// closes; arrows move the choice; Esc closes.
 /// </summary>
 public class BuscadorSuave:Form
 {
  const int Radio=16;
  readonly List<string> rutas;readonly Action<string> abrir;readonly bool oscuro;
  readonly SuperficieSuave raiz;readonly TextoRendalia caja;readonly ListaVertical lista;
  readonly List<FilaProyecto> filas=new List<FilaProyecto>();int elegido;
  public int Coincidencias{get;private set;}
  public BuscadorSuave(bool oscuro,IEnumerable<string> rutas,Action<string> abrir)
  {
   this.oscuro=oscuro;this.rutas=rutas.ToList();this.abrir=abrir;Color fondo=PopupRedondo.Fondo(oscuro),suave=PopupRedondo.Suave(oscuro);
   FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;Font=Tipografia.Crear(9.5f);BackColor=fondo;ForeColor=PopupRedondo.Tinta(oscuro);ClientSize=new Size(560,420);
   raiz=new SuperficieSuave{Dock=DockStyle.Fill,Radio=Radio,BackColor=fondo,Relleno=fondo,Borde=PopupRedondo.Linea(oscuro),Padding=new Padding(14,8,14,8)};
   var cabecera=new Panel{Dock=DockStyle.Top,Height=46,Padding=new Padding(34,13,4,0)};
   cabecera.Controls.Add(new PictureBox{Image=IconosFin.Imagen("buscar",suave),Size=new Size(22,22),Location=new Point(2,11)});
   caja=new TextoRendalia{BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,Font=Tipografia.Crear(11),BackColor=fondo,ForeColor=ForeColor,AccessibleName="Buscar proyectos"};
   cabecera.Controls.Add(caja);
   lista=new ListaVertical{Dock=DockStyle.Fill,Padding=new Padding(0,6,0,0)};
   // Fill is added first so the Top and Bottom strips, added after, are docked before it.
   raiz.Controls.Add(lista);
   raiz.Controls.Add(new Label{Text="Enter abre · ↑↓ elige · Esc cierra",Dock=DockStyle.Bottom,Height=26,TextAlign=ContentAlignment.MiddleLeft,ForeColor=suave,Font=Tipografia.Crear(8.5f)});
   raiz.Controls.Add(new Panel{Dock=DockStyle.Top,Height=1,BackColor=PopupRedondo.Linea(oscuro)});
   raiz.Controls.Add(cabecera);
   Controls.Add(raiz);ActiveControl=caja;
   caja.TextChanged+=(s,e)=>Filtrar(caja.Text);
   Filtrar("");PopupRedondo.Redondear(this,Radio);
  }
  protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);PopupRedondo.Redondear(this,Radio);}
  /// <summary>
  /// Shows the projects whose name contains consulta and selects the first. It only lists: nothing is
  /// opened or changed.
  /// </summary>
  public void Filtrar(string consulta)
  {
   consulta=consulta??"";
   // Setting the box's text comes back here through TextChanged.
   if(caja.Text!=consulta){caja.Text=consulta;return;}
   foreach(var c in lista.Elementos.Cast<Control>().ToList())c.Dispose();
   filas.Clear();
   foreach(var ruta in ArchivosProyecto.Filtrar(rutas,consulta))
   {
    var fila=new FilaProyecto{Ruta=ruta,Text=Path.GetFileNameWithoutExtension(ruta),MostrarOpciones=false,Oscuro=oscuro,BackColor=BackColor,ForeColor=ForeColor};
    fila.Abrir+=(s,e)=>Elegir(fila.Ruta);filas.Add(fila);lista.Elementos.Add(fila);
   }
   Coincidencias=filas.Count;
   if(Coincidencias==0)lista.Elementos.Add(new Label{Text="Sin proyectos que coincidan",Height=40,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(10,0,0,0),ForeColor=PopupRedondo.Suave(oscuro)});
   Marcar(0);lista.Distribuir();
  }
  void Marcar(int i){elegido=Math.Max(0,Math.Min(filas.Count-1,i));for(int n=0;n<filas.Count;n++){filas[n].Seleccionado=n==elegido;filas[n].Invalidate();}if(filas.Count>0)lista.Asegurar(filas[elegido]);}
  void Elegir(string ruta){abrir(ruta);DialogResult=DialogResult.OK;Close();}
  protected override bool ProcessCmdKey(ref Message m,Keys key)
  {
   if(key==Keys.Escape){Close();return true;}
   if(key==Keys.Return){if(filas.Count>0)Elegir(filas[elegido].Ruta);return true;}
   if(key==Keys.Down||key==Keys.Up){Marcar(elegido+(key==Keys.Down?1:-1));return true;}
   return base.ProcessCmdKey(ref m,key);
  }
  public void Renderizar(string png){PopupRedondo.Guardar(raiz,Radio,png);}
 }
}
