using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
namespace MultienviosPortable
{
 /// <summary>
 /// The program's type face. Crear scales by 1.1, so Crear(10) is 11 pt. Instalar keeps a control's
 /// own size, because themes run it many times and the text must never grow.
 /// </summary>
 public static class Tipografia
 {
  public const string Familia="Segoe UI";
  public static Font Crear(float size,FontStyle style=FontStyle.Regular)=>new Font(Familia,size*1.1f,style,GraphicsUnit.Point);
  public static Font Seminegrita(float size)=>Crear(size,FontStyle.Bold);
  public static void Instalar(Control c){var f=c.Font;if(f.Name!=Familia)c.Font=new Font(Familia,f.Size,f.Style,f.Unit);}
  public static void Suavizar(Graphics g){g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;}
  /// <summary>
  /// Draws one line centred vertically in r and cut with an ellipsis. The box is one line high and
  /// wrapping stays on, because Mono's GDI+ drops the ellipsis when NoWrap is set.
  /// </summary>
  internal static void Linea(Graphics g,string texto,Font f,Color c,RectangleF r)
  {float h=f.GetHeight(g)+1;using(var b=new SolidBrush(c))using(var s=new StringFormat{Trimming=StringTrimming.EllipsisCharacter})g.DrawString(texto,f,b,new RectangleF(r.X,r.Y+(r.Height-h)/2,Math.Max(1,r.Width),h),s);}
 }
}
