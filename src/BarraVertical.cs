using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
namespace MultienviosPortable
{
 /// <summary>
 /// A thin themed vertical scroll bar. Value runs from 0 to Maximum; Pagina is the visible amount in
 /// the same units, so the content is Maximum + Pagina long. Paso is one wheel notch.
 /// </summary>
 public class BarraVertical:Control
 {
  int maximo,valor,pagina=1,agarre=-1,valorAgarre;
  public int Paso=48;
  public event EventHandler ValueChanged;
  public BarraVertical(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true);SetStyle(ControlStyles.Selectable,false);Width=10;TabStop=false;}
  public int Maximum{get=>maximo;set{maximo=Math.Max(0,value);Value=valor;Invalidate();}}
  public int Pagina{get=>pagina;set{pagina=Math.Max(1,value);Invalidate();}}
  /// <summary>
  /// Out-of-range values are clamped, not refused: 300 with Maximum 100 gives 100, -5 gives 0.
  /// </summary>
  public int Value{get=>valor;set{int v=Math.Max(0,Math.Min(maximo,value));if(v==valor)return;valor=v;Invalidate();ValueChanged?.Invoke(this,EventArgs.Empty);}}
  /// <summary>
  /// Moves by one wheel delta (120 per notch), upward for positive deltas as the wheel does.
  /// </summary>
  public void Rueda(int delta){Value-=delta*Paso/120;}
  /// <summary>
  /// The thumb for a track of ancho x alto: at most 6 px wide and centred, as tall as the visible
  /// share of total (at least 24 px or the track), placed by valor/maximo. For alto 300, visible 100
  /// and total 1000 it is 30 px high, at the top for 0 and ending at 300 for valor = maximo.
  /// </summary>
  public static Rectangle Pulgar(int ancho,int alto,int maximo,int visible,int total,int valor)
  {
   int h=total<=0?alto:Math.Min(alto,Math.Max(Math.Min(24,alto),(int)((long)alto*visible/total)));
   int y=maximo<=0?0:(int)((long)(alto-h)*Math.Max(0,Math.Min(maximo,valor))/maximo);
   int w=Math.Max(1,Math.Min(6,ancho-4));return new Rectangle((ancho-w)/2,y,w,h);
  }
  Rectangle Actual=>Pulgar(Width,Height,maximo,pagina,maximo+pagina,valor);
  protected override void OnPaint(PaintEventArgs e)
  {
   e.Graphics.Clear(BackColor);if(maximo<=0)return;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
   using(var p=SuperficieSuave.Redondo(Actual,3))using(var b=new SolidBrush(Color.FromArgb(agarre>=0?150:95,ForeColor)))e.Graphics.FillPath(b,p);
  }
  /// <summary>
  /// Pressing the thumb starts a drag; pressing the track above or below it moves one page.
  /// </summary>
  protected override void OnMouseDown(MouseEventArgs e)
  {
   base.OnMouseDown(e);if(e.Button!=MouseButtons.Left||maximo<=0)return;var r=Actual;
   if(e.Y>=r.Top&&e.Y<r.Bottom){agarre=e.Y;valorAgarre=valor;Capture=true;Invalidate();}else Value+=e.Y<r.Top?-pagina:pagina;
  }
  protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);int recorrido=Height-Actual.Height;if(agarre>=0&&recorrido>0)Value=valorAgarre+(int)((long)(e.Y-agarre)*maximo/recorrido);}
  protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);agarre=-1;Capture=false;Invalidate();}
  protected override void OnMouseWheel(MouseEventArgs e){base.OnMouseWheel(e);Rueda(e.Delta);if(e is HandledMouseEventArgs h)h.Handled=true;}
 }
 /// <summary>
 /// A vertical list: Elementos are stacked top to bottom at the full width inside Padding, each with
 /// its Height and Margin. It never scrolls sideways; when the content is taller it moves the items,
 /// by the mouse wheel (also over any item) or by a thin BarraVertical at the right.
 /// </summary>
 public class ListaVertical:Panel
 {
  readonly Panel lienzo=new Panel{Margin=Padding.Empty};
  readonly BarraVertical barra=new BarraVertical{Visible=false};
  bool distribuyendo;
  public Control.ControlCollection Elementos=>lienzo.Controls;
  public ListaVertical()
  {
   DoubleBuffered=true;Controls.Add(lienzo);Controls.Add(barra);
   barra.ValueChanged+=(s,e)=>Distribuir();
  }
  /// <summary>
  /// A wheel message an item leaves unhandled reaches its parent, so the items need no hook of
  /// their own.
  /// </summary>
  protected override void OnMouseWheel(MouseEventArgs e){base.OnMouseWheel(e);barra.Rueda(e.Delta);if(e is HandledMouseEventArgs h)h.Handled=true;}
  protected override void OnResize(EventArgs e){base.OnResize(e);Distribuir();}
  /// <summary>
  /// Lays the items out again. Call it after adding or removing items.
  /// </summary>
  public void Distribuir()
  {
   if(distribuyendo)return;distribuyendo=true;
   try
   {
    var items=Elementos.Cast<Control>().ToList();
    var area=new Rectangle(Padding.Left,Padding.Top,Math.Max(0,ClientSize.Width-Padding.Horizontal),Math.Max(0,ClientSize.Height-Padding.Vertical));
    int alto=area.Height,total=items.Sum(c=>c.Height+c.Margin.Vertical);bool rodar=total>alto;
    // The bar takes 10 px only when it is needed, so the items are never wider than the client area.
    int ancho=Math.Max(0,area.Width-(rodar?10:0));
    barra.Pagina=Math.Max(1,alto);barra.Maximum=Math.Max(0,total-alto);barra.SetBounds(area.Right-10,area.Top,10,alto);barra.Visible=rodar;
    lienzo.SetBounds(area.Left,area.Top,ancho,alto);
    int y=-barra.Value;
    foreach(var c in items){c.AutoSize=false;c.SetBounds(c.Margin.Left,y+c.Margin.Top,Math.Max(0,ancho-c.Margin.Horizontal),c.Height);y+=c.Height+c.Margin.Vertical;}
   }
   finally{distribuyendo=false;}
  }
  /// <summary>
  /// Scrolls just enough to show item c whole.
  /// </summary>
  internal void Asegurar(Control c){if(c.Top<c.Margin.Top)barra.Value+=c.Top-c.Margin.Top;else if(c.Bottom+c.Margin.Bottom>lienzo.Height)barra.Value+=c.Bottom+c.Margin.Bottom-lienzo.Height;}
 }
 /// <summary>
 /// Hosts a DataGridView without its native scroll bars: a BarraVertical at the right shows and sets
 /// FirstDisplayedScrollingRowIndex, and the wheel moves three rows a notch.
 /// </summary>
 public class TablaConScroll:Control
 {
  readonly DataGridView tabla;
  readonly BarraVertical barra=new BarraVertical{Dock=DockStyle.Right,Paso=3,Visible=false};
  bool sincronizando;
  public TablaConScroll(DataGridView grid)
  {
   tabla=grid;grid.ScrollBars=ScrollBars.None;grid.Dock=DockStyle.Fill;Controls.Add(grid);Controls.Add(barra);
   barra.ValueChanged+=(s,e)=>{if(sincronizando||barra.Value>=tabla.Rows.Count)return;try{tabla.FirstDisplayedScrollingRowIndex=barra.Value;}catch(InvalidOperationException){}Sincronizar();};
   grid.MouseWheel+=(s,e)=>{barra.Rueda(e.Delta);if(e is HandledMouseEventArgs h)h.Handled=true;};
   // Paint follows every scroll, edit, row change and resize, so the bar is set from there.
   grid.Paint+=(s,e)=>Sincronizar();grid.RowsAdded+=(s,e)=>Sincronizar();grid.RowsRemoved+=(s,e)=>Sincronizar();
  }
  void Sincronizar()
  {
   if(sincronizando)return;sincronizando=true;
   try
   {
    int visibles=Math.Max(1,tabla.DisplayedRowCount(false));
    barra.Pagina=visibles;barra.Maximum=Math.Max(0,tabla.Rows.Count-visibles);barra.Value=Math.Max(0,tabla.FirstDisplayedScrollingRowIndex);barra.Visible=barra.Maximum>0;
   }
   finally{sincronizando=false;}
  }
 }
 /// <summary>
 /// Hosts a multiline TextBox without its native scroll bars. The box is made as tall as its text and
 /// moved up inside this host, which clips it; a BarraVertical, the wheel and the caret move it.
 /// </summary>
 public class TextoConScroll:Control
 {
  readonly TextBox texto;
  readonly BarraVertical barra=new BarraVertical{Visible=false};
  bool ajustando;
  public TextoConScroll(TextBox caja)
  {
   texto=caja;caja.ScrollBars=ScrollBars.None;caja.Dock=DockStyle.None;caja.Anchor=AnchorStyles.Top|AnchorStyles.Left;Controls.Add(caja);Controls.Add(barra);
   barra.ValueChanged+=(s,e)=>Ajustar();
   caja.MouseWheel+=(s,e)=>{barra.Rueda(e.Delta);if(e is HandledMouseEventArgs h)h.Handled=true;};
   caja.TextChanged+=(s,e)=>{Ajustar();Seguir();};caja.KeyUp+=(s,e)=>Seguir();caja.MouseUp+=(s,e)=>Seguir();caja.FontChanged+=(s,e)=>Ajustar();
  }
  protected override void OnLayout(LayoutEventArgs e){base.OnLayout(e);Ajustar();}
  int Linea=>texto.Font.Height;
  /// <summary>
  /// Height the box needs at a given width: its wrapped lines plus its border and inner margins.
  /// </summary>
  int Contenido(int ancho){texto.Width=Math.Max(1,ancho);return (texto.GetLineFromCharIndex(texto.TextLength)+1)*Linea+Extra;}
  int Extra=>texto.Height-texto.ClientSize.Height+6;
  void Ajustar()
  {
   if(ajustando)return;ajustando=true;
   try
   {
    int alto=ClientSize.Height,ancho=ClientSize.Width,contenido=Contenido(ancho);bool rodar=contenido>alto;
    if(rodar)contenido=Contenido(ancho-=10);
    barra.Pagina=Math.Max(1,alto);barra.Maximum=Math.Max(0,contenido-alto);barra.Paso=3*Linea;barra.SetBounds(ClientSize.Width-10,0,10,alto);barra.Visible=rodar;
    texto.SetBounds(0,-barra.Value,Math.Max(1,ancho),Math.Max(alto,contenido));
   }
   finally{ajustando=false;}
  }
  /// <summary>
  /// Keeps the caret's line inside the visible part.
  /// </summary>
  void Seguir()
  {
   int y=texto.GetLineFromCharIndex(texto.SelectionStart)*Linea,alto=ClientSize.Height;
   if(y<barra.Value)barra.Value=y;else if(y+Linea+Extra>barra.Value+alto)barra.Value=y+Linea+Extra-alto;
  }
 }
 public static class ScrollModerno
 {
  /// <summary>
  /// Puts every multiline TextBox under raiz into a TextoConScroll that takes its place: same
  /// parent, child index, dock, anchor, bounds, margin and table cell. A box already hosted is left
  /// as it is, so themes may run this many times.
  /// </summary>
  public static void InstalarTextos(Control raiz)
  {
   var cajas=new List<TextBox>();Action<Control> buscar=null;
   buscar=c=>{foreach(Control h in c.Controls){if(h is TextBox t&&t.Multiline){if(!(c is TextoConScroll))cajas.Add(t);}else buscar(h);}};
   buscar(raiz);
   foreach(var t in cajas)
   {
    var padre=t.Parent;var tabla=padre as TableLayoutPanel;int indice=padre.Controls.GetChildIndex(t);
    var celda=tabla?.GetPositionFromControl(t)??new TableLayoutPanelCellPosition();int columnas=tabla?.GetColumnSpan(t)??1,filas=tabla?.GetRowSpan(t)??1;
    // The host takes the box out of padre, so its placement is read first.
    var lugar=t.Bounds;var margen=t.Margin;var ancla=t.Anchor;var dock=t.Dock;int orden=t.TabIndex;
    var host=new TextoConScroll(t){Bounds=lugar,Margin=margen,TabIndex=orden,Anchor=ancla};host.Dock=dock;
    padre.SuspendLayout();
    if(tabla!=null){tabla.Controls.Add(host,celda.Column,celda.Row);tabla.SetColumnSpan(host,columnas);tabla.SetRowSpan(host,filas);}else padre.Controls.Add(host);
    padre.Controls.SetChildIndex(host,indice);padre.ResumeLayout(true);
   }
  }
 }
}
