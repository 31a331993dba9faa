using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace MultienviosPortable
{
 /// <summary>
 /// The program's flat button. Colours come from the theme (Ventana.Pintar).
 /// </summary>
 public class BotonRendalia:Button
 {
  public BotonRendalia(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;UseVisualStyleBackColor=false;Cursor=Cursors.Hand;}
 }
 /// <summary>
 /// A text box where Ctrl+A selects everything, also when multiline.
 /// </summary>
 public class TextoRendalia:TextBox
 {
  protected override bool ProcessCmdKey(ref Message m,Keys key){if(key==(Keys.Control|Keys.A)){SelectAll();return true;}return base.ProcessCmdKey(ref m,key);}
 }
 /// <summary>
 /// A 32x32 round button: a Fondo disc with the IconosFin icon Tipo in Tinta. Outside the disc it
 /// shows the parent's colour.
 /// </summary>
 public class BotonCircular:Button
 {
  public string Tipo="aplicar";
  public Color Fondo=Color.FromArgb(34,41,45),Tinta=Color.White;
  bool hover;
  public BotonCircular(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Size=new Size(32,32);Text="";Cursor=Cursors.Hand;}
  protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnPaint(PaintEventArgs e)
  {
   var g=e.Graphics;g.Clear(Parent?.BackColor??BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;
   // Hover lifts the disc 12% toward the ink colour; disabled fades it to a third.
   Color c=!Enabled?Color.FromArgb(85,Fondo):hover?Mezclar(Fondo,Tinta,.12f):Fondo;
   using(var b=new SolidBrush(c))g.FillEllipse(b,0,0,Width-1,Height-1);
   IconosFin.Dibujar(g,Tipo,ClientRectangle,Tinta);
  }
  static Color Mezclar(Color a,Color b,float t)=>Color.FromArgb((int)(a.R+(b.R-a.R)*t),(int)(a.G+(b.G-a.G)*t),(int)(a.B+(b.B-a.B)*t));
 }
 /// <summary>
 /// The button that hides the project panel, drawn as a side-panel glyph in ForeColor.
 /// </summary>
 public class BotonPanel:BotonRendalia
 {
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);Glifo(e.Graphics,ClientRectangle,Enabled?ForeColor:Color.Gray);}
  /// <summary>
  /// A 16x14 rounded window with a divider 5 px from its left edge, centred in bounds.
  /// </summary>
  internal static void Glifo(Graphics g,Rectangle bounds,Color color)
  {
   g.SmoothingMode=SmoothingMode.AntiAlias;float x=bounds.X+(bounds.Width-16)/2f,y=bounds.Y+(bounds.Height-14)/2f;
   using(var p=new Pen(color,1.25f))using(var r=SuperficieSuave.Redondo(new RectangleF(x,y,16,14),3)){g.DrawPath(p,r);g.DrawLine(p,x+5,y,x+5,y+14);}
  }
 }
 /// <summary>
 /// The emblem at the top of the collapsed rail. Under the mouse it turns into the side-panel glyph,
 /// since a click opens the panel.
 /// </summary>
 public class MarcaPlegable:PictureBox
 {
  bool hover;
  protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnPaint(PaintEventArgs e)
  {
   if(!hover){base.OnPaint(e);return;}
   e.Graphics.Clear(BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
   using(var p=SuperficieSuave.Redondo(new RectangleF(1,1,Width-2,Height-2),10))using(var b=new SolidBrush(Color.FromArgb(30,ForeColor)))e.Graphics.FillPath(b,p);
   BotonPanel.Glifo(e.Graphics,ClientRectangle,ForeColor);
  }
 }
 /// <summary>
 /// The side panel's width: 240 to 360 px, and never more than the window width minus 870 px, which
 /// the composer, grid and WhatsApp Web pane need. A 1144 px window gives at most 274.
 /// </summary>
 public static class AnchoPanel
 {
  public static int Acotar(int ancho,int anchoVentana)=>Math.Max(240,Math.Min(ancho,Math.Min(360,anchoVentana-870)));
 }
}
