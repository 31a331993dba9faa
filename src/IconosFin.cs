/*
 * Draws named line icons on any Graphics, centering an 18-by-18 glyph in the given bounds with a
 * 1.25-pixel round-capped pen. A name that matches no branch draws nothing. Imagen renders an icon
 * into a new bitmap, and the two button classes paint an icon over what their base class paints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace MultienviosPortable
{
 public static class IconosFin
 {
  public static void Dibujar(Graphics g,string kind,Rectangle bounds,Color color)
  {
   // This smoothing mode stays set on the caller's Graphics after the call.
   g.SmoothingMode=SmoothingMode.AntiAlias;
   // The glyph is centered with fractional offsets: bounds 24 wide and 35 high give x = X + 3 and
   // y = Y + 8.5. All coordinates below run from 0 to 18 from that corner.
   float x=bounds.X+(bounds.Width-18)/2.0f,y=bounds.Y+(bounds.Height-18)/2.0f;using(var p=new Pen(color,1.25f)){p.StartCap=p.EndCap=LineCap.Round;
   // Names are compared exactly and with case. "nuevo" and "renombrar" share the pencil shape,
   // "sol" and "config" draw eight rays 45 degrees apart around the center (x+9, y+9), and
   // "puntos" fills three 2-pixel dots with a brush instead of using the pen.
   if(kind=="recargar"){g.DrawArc(p,x+2,y+2,14,14,40,280);g.DrawLines(p,new[]{new PointF(x+14,y+1),new PointF(x+15,y+6),new PointF(x+10,y+5)});}
   else if(kind=="cerrar"){g.DrawLine(p,x+5,y+5,x+13,y+13);g.DrawLine(p,x+13,y+5,x+5,y+13);}
   else if(kind=="mas"){g.DrawLine(p,x+9,y+3,x+9,y+15);g.DrawLine(p,x+3,y+9,x+15,y+9);}
   else if(kind=="aplicar"){g.DrawLine(p,x+9,y+15,x+9,y+3);g.DrawLines(p,new[]{new PointF(x+4,y+8),new PointF(x+9,y+3),new PointF(x+14,y+8)});}
   else if(kind=="adjunto"){g.DrawArc(p,x+3,y+2,10,10,180,180);g.DrawLine(p,x+3,y+7,x+3,y+12);g.DrawArc(p,x+3,y+7,10,10,0,180);g.DrawLine(p,x+13,y+12,x+13,y+7);g.DrawLine(p,x+7,y+6,x+7,y+12);}
   else if(kind=="usuario"){g.DrawEllipse(p,x+6,y+2,6,6);g.DrawArc(p,x+3,y+10,12,9,180,180);}
   else if(kind=="sol"){g.DrawEllipse(p,x+5,y+5,8,8);for(int i=0;i<8;i++){double a=i*Math.PI/4.0;g.DrawLine(p,x+9+(float)Math.Cos(a)*6,y+9+(float)Math.Sin(a)*6,x+9+(float)Math.Cos(a)*8,y+9+(float)Math.Sin(a)*8);}}
   else if(kind=="luna"){g.DrawArc(p,x+2,y+2,14,14,55,285);g.DrawArc(p,x+6,y-2,12,14,70,200);}
   else if(kind=="auto"){g.DrawRectangle(p,x+2,y+3,14,10);g.DrawLine(p,x+9,y+13,x+9,y+17);g.DrawLine(p,x+5,y+17,x+13,y+17);}
   else if(kind=="config"){g.DrawEllipse(p,x+4,y+4,10,10);g.DrawEllipse(p,x+7,y+7,4,4);for(int i=0;i<8;i++){double a=i*Math.PI/4;g.DrawLine(p,x+9+(float)Math.Cos(a)*5,y+9+(float)Math.Sin(a)*5,x+9+(float)Math.Cos(a)*8,y+9+(float)Math.Sin(a)*8);}}
   else if(kind=="llave"){g.DrawEllipse(p,x+2,y+2,7,7);g.DrawLine(p,x+8,y+8,x+16,y+16);g.DrawLine(p,x+12,y+12,x+15,y+9);}
   else if(kind=="buscar"){g.DrawEllipse(p,x+2,y+2,10,10);g.DrawLine(p,x+11,y+11,x+16,y+16);}
   else if(kind=="puntos"){using(var b=new SolidBrush(color))for(int i=0;i<3;i++)g.FillEllipse(b,x+2+i*6,y+8,2,2);}
   else if(kind=="nuevo"||kind=="renombrar"){g.DrawLines(p,new[]{new PointF(x+3,y+11),new PointF(x+12,y+2),new PointF(x+16,y+6),new PointF(x+7,y+15),new PointF(x+2,y+16),new PointF(x+3,y+11)});g.DrawLine(p,x+10,y+4,x+14,y+8);}
   else if(kind=="fijar"){g.DrawLines(p,new[]{new PointF(x+5,y+2),new PointF(x+14,y+2),new PointF(x+12,y+6),new PointF(x+12,y+10),new PointF(x+15,y+12),new PointF(x+3,y+12),new PointF(x+6,y+9),new PointF(x+6,y+6),new PointF(x+5,y+2)});g.DrawLine(p,x+9,y+12,x+9,y+17);}
   else if(kind=="duplicar"){g.DrawRectangle(p,x+6,y+6,10,10);g.DrawLines(p,new[]{new PointF(x+3,y+12),new PointF(x+2,y+12),new PointF(x+2,y+2),new PointF(x+12,y+2),new PointF(x+12,y+3)});}
   else if(kind=="exportar"){g.DrawLine(p,x+9,y+2,x+9,y+12);g.DrawLines(p,new[]{new PointF(x+5,y+6),new PointF(x+9,y+2),new PointF(x+13,y+6)});g.DrawLines(p,new[]{new PointF(x+2,y+10),new PointF(x+2,y+16),new PointF(x+16,y+16),new PointF(x+16,y+10)});}
   else if(kind=="archivar"){g.DrawRectangle(p,x+2,y+3,14,4);g.DrawRectangle(p,x+3,y+7,12,9);g.DrawLine(p,x+7,y+10,x+11,y+10);}
   else if(kind=="eliminar"){g.DrawLine(p,x+3,y+5,x+15,y+5);g.DrawRectangle(p,x+6,y+2,6,3);g.DrawLines(p,new[]{new PointF(x+5,y+5),new PointF(x+6,y+16),new PointF(x+12,y+16),new PointF(x+13,y+5)});g.DrawLine(p,x+8,y+8,x+8,y+13);g.DrawLine(p,x+10,y+8,x+10,y+13);}
   else if(kind=="volver"){g.DrawLines(p,new[]{new PointF(x+7,y+3),new PointF(x+2,y+8),new PointF(x+7,y+13)});g.DrawLine(p,x+2,y+8,x+15,y+8);}
   }
  }
  /// <summary>
  /// The caller owns the returned bitmap and must dispose it. The 22-pixel box places the 18-pixel
  /// glyph 2 pixels in from each edge.
  /// </summary>
  public static Bitmap Imagen(string kind,Color color){var b=new Bitmap(22,22);using(var g=Graphics.FromImage(b))Dibujar(g,kind,new Rectangle(0,0,22,22),color);return b;}
 }
 public class BotonIcono:BotonRendalia
 {
  /// <summary>
  /// This name is passed to IconosFin.Dibujar at each paint, so it must match one of the names
  /// handled there.
  /// </summary>
  public string Tipo="buscar";
  /// <summary>
  /// The icon is drawn after the base paint so it sits on top, centered in the whole client area,
  /// and turns gray when the button is disabled.
  /// </summary>
  protected override void OnPaint(System.Windows.Forms.PaintEventArgs e){base.OnPaint(e);IconosFin.Dibujar(e.Graphics,Tipo,ClientRectangle,Enabled?ForeColor:Color.Gray);}
 }
 public class BotonTextoIcono:BotonRendalia
 {
  public string Tipo="nuevo";
  /// <summary>
  /// The icon sits in a 24-pixel strip starting 6 pixels from the left, centered vertically, and
  /// keeps ForeColor even when disabled, unlike BotonIcono.
  /// </summary>
  protected override void OnPaint(System.Windows.Forms.PaintEventArgs e){base.OnPaint(e);IconosFin.Dibujar(e.Graphics,Tipo,new Rectangle(6,0,24,Height),ForeColor);}
 }
}
