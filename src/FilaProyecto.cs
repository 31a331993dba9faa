/*
 * A clickable list row that paints its own text, a rounded highlight when hovered or selected, a
 * pin icon when pinned and a three-dot options icon. It raises Abrir or Opciones from clicks and
 * keys. ColoresMenu supplies light or dark colors for drop-down tool strip menus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace MultienviosPortable
{
 public class FilaProyecto:Control
 {
  public string Ruta="";
  /// <summary>
  /// Both flags only change painting and are read in OnPaint; the control does not repaint itself
  /// when they are set.
  /// </summary>
  public bool Seleccionado,Fijado;
  public bool MostrarOpciones=true;
  public bool Oscuro;
  private bool hover;
  public event EventHandler Abrir,Opciones;
  public FilaProyecto()
  {
   // User painting with double buffering lets OnPaint clear and redraw the whole row without
   // flicker.
   SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
   Height=35;Margin=new Padding(0,0,0,2);Cursor=Cursors.Hand;TabStop=true;AccessibleRole=AccessibleRole.PushButton;
  }
  protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnPaint(PaintEventArgs e)
  {
   Tipografia.Suavizar(e.Graphics);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;e.Graphics.Clear(BackColor);
   if(Seleccionado||hover)
   {
    // In dark mode, a background brighter than 0.14 gets the lighter pair of shades and selection
    // is lighter than hover. Light mode uses two fixed shades.
    Color c=Oscuro?Seleccionado?BackColor.GetBrightness()>.14?Color.FromArgb(62,65,70):Color.FromArgb(42,44,47):BackColor.GetBrightness()>.14?Color.FromArgb(53,56,60):Color.FromArgb(34,36,39):Seleccionado?Color.FromArgb(224,230,233):Color.FromArgb(231,235,238);
    using(var b=new SolidBrush(c))using(var path=new GraphicsPath())
    {float r=10,w=Width-1,h=Height-1;path.AddArc(0,0,r,r,180,90);path.AddArc(w-r,0,r,r,270,90);path.AddArc(w-r,h-r,r,r,0,90);path.AddArc(0,h-r,r,r,90,90);path.CloseFigure();e.Graphics.FillPath(b,path);}
   }
   using(var f=new StringFormat{LineAlignment=StringAlignment.Center,Trimming=StringTrimming.EllipsisCharacter,FormatFlags=StringFormatFlags.NoWrap})
   using(var b=new SolidBrush(ForeColor))e.Graphics.DrawString(Text,Font,b,new RectangleF(10,0,Math.Max(1,Width-(Fijado?63:39)),Height),f);
   if(Fijado)IconosFin.Dibujar(e.Graphics,"fijar",new Rectangle(Width-55,0,20,Height),ForeColor);
   // The dots are drawn only on hover or selection, but the options click zone in OnMouseUp works
   // even when they are not shown.
   if(MostrarOpciones&&(hover||Seleccionado))IconosFin.Dibujar(e.Graphics,"puntos",new Rectangle(Width-29,0,24,Height),ForeColor);
  }
  protected override void OnMouseUp(MouseEventArgs e)
  {base.OnMouseUp(e);if(MostrarOpciones&&(e.Button==MouseButtons.Right||e.Button==MouseButtons.Left&&e.X>=Width-32))Opciones?.Invoke(this,EventArgs.Empty);else if(e.Button==MouseButtons.Left)Abrir?.Invoke(this,EventArgs.Empty);}
  /// <summary>
  /// Enter raises Abrir and Shift+F10 raises Opciones, whatever MostrarOpciones is, and both keys
  /// are marked as handled.
  /// </summary>
  protected override bool ProcessCmdKey(ref Message m,Keys key){if(key==Keys.Return){Abrir?.Invoke(this,EventArgs.Empty);return true;}if(key==(Keys.Shift|Keys.F10)){Opciones?.Invoke(this,EventArgs.Empty);return true;}return base.ProcessCmdKey(ref m,key);}
 }
 public class ColoresMenu:ProfessionalColorTable
 {
  readonly bool dark;
  /// <summary>
  /// UseSystemColors is turned off so the overridden colors below are used.
  /// </summary>
  public ColoresMenu(bool value){dark=value;UseSystemColors=false;}
  public override Color ToolStripDropDownBackground=>dark?Color.FromArgb(43,44,47):Color.White;
  /// <summary>
  /// The image margin gradient uses the background color, so no separate strip shows beside the
  /// items.
  /// </summary>
  public override Color ImageMarginGradientBegin=>ToolStripDropDownBackground;
  public override Color ImageMarginGradientMiddle=>ToolStripDropDownBackground;
  public override Color ImageMarginGradientEnd=>ToolStripDropDownBackground;
  public override Color MenuItemSelected=>dark?Color.FromArgb(59,61,65):Color.FromArgb(234,238,241);
  public override Color MenuItemBorder=>MenuItemSelected;
  public override Color MenuBorder=>dark?Color.FromArgb(65,68,72):Color.FromArgb(220,226,230);
  public override Color SeparatorDark=>MenuBorder;
  public override Color SeparatorLight=>ToolStripDropDownBackground;
 }
}
