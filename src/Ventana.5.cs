/*
 * Runs a self-check of the form's interface: VerificarPanel drives a fixed series of assertions
 * and then calls VerificarPulido, VerificarWeb and VerificarPlanesYLineas in that order. Each
 * assertion passes a condition, a Spanish description and the shared result list to
 * PruebasInterfaz.Check. The checks change live form state, such as the project views, filter
 * text, rows, panel width and composer content, and later checks rely on state left by earlier
 * ones. Some of that state is put back afterwards, but the added rows and layout buttons are left
 * in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MultienviosPortable {
public partial class Ventana : Form {
    public void VerificarPanel(List<string> result) {
        PruebasInterfaz.Check(aplicarCompacto.Width <= 160 && aplicarCompacto.Height <= 32, "Aplicar a todos es compacto y no ocupa una tarjeta lateral", result);
        PruebasInterfaz.Check(mensajeComun.Font.Name == "Segoe UI" && mensajeComun.Font.SizeInPoints >= 11 && tabla.DefaultCellStyle.Font.SizeInPoints >= 11, "Editor y tabla usan Segoe UI con texto principal de al menos 11 pt", result);
        // Saves the archived and trash view flags so the project list can return to the user's
        // view after the trash view is forced on.
        bool archivados = verArchivados, papelera = verPapelera;
        // Both flags are set to true so that the refresh builds the trash variant of the list,
        // which is expected to contain a "Vaciar papelera" button.
        verArchivados = verPapelera = true; firmaProyectos=""; RefrescarProyectos();
        PruebasInterfaz.Check(listaProyectos.Elementos.OfType<Button>().Any(b => b.AccessibleName=="Vaciar papelera"), "La vista de papelera ofrece la acción Vaciar papelera", result);
        // The synthetic row's path sits in a Papelera subfolder of ProyectosDir so that
        // CrearMenuProyecto builds the trash menu; the using block disposes that menu.
        using (var m=CrearMenuProyecto(new FilaProyecto{Ruta=Path.Combine(ProyectosDir,"Papelera","Prueba.mwp")})) {
            var acciones=m.Items.OfType<ToolStripMenuItem>().Select(i=>i.Text).ToList();
            PruebasInterfaz.Check(acciones.Contains("Restaurar proyecto") && acciones.Contains("Eliminar definitivamente…"), "Menú de papelera ofrece restauración y eliminación definitiva", result);
        }
        // Restores the saved view flags and refreshes again, so the later project checks see the
        // normal list.
        verArchivados=archivados; verPapelera=papelera; firmaProyectos=""; RefrescarProyectos();

        PruebasInterfaz.Check(tabla.Columns[0].Resizable == DataGridViewTriState.False && tabla.Columns[0].ReadOnly
            && !tabla.AllowUserToResizeRows && tabla.AutoSizeRowsMode == DataGridViewAutoSizeRowsMode.None, "Numeración bloqueada y filas sin cambio de tamaño", result);
        // Later code indexes filas[0] and filas[1] directly, both here and in VerificarPulido, so
        // it relies on this call leaving enough rows.
        Edicion.Asegurar(filas, 3);
        filas[0].Archivo = "Emblema con un nombre muy largo que antes agrandaba la fila.png"; tabla.Refresh();
        // With wrapping off, a long file name must not grow the row; the expected height is
        // exactly 32 px.
        PruebasInterfaz.Check(tabla.DefaultCellStyle.WrapMode == DataGridViewTriState.False && tabla.Rows[0].Height==32, "Nombre largo de imagen conserva la altura de 32 px", result);

        var proyectos = listaProyectos.Elementos.OfType<FilaProyecto>().ToList();
        PruebasInterfaz.Check(proyectos.Count(r=>r.Seleccionado)==1, "Solo el proyecto activo queda resaltado", result);
        // First() throws if the list holds no project rows, so at least one project must be listed
        // at this point.
        using (var menu = CrearMenuProyecto(proyectos.First())) {
            var etiquetas=menu.Items.OfType<ToolStripMenuItem>().Select(i=>i.Text).ToList();
            PruebasInterfaz.Check(etiquetas.Contains("Renombrar") && etiquetas.Contains("Fijar") && etiquetas.Contains("Duplicar")
                && etiquetas.Contains("Archivar"), "Menú de tres puntos ofrece las acciones del proyecto", result);
        }
        // The filter text is chosen so that no project matches, and the check on the next line
        // expects the list to re-filter as soon as Text is set.
        filtroProyectos.Text = "ningun-proyecto-coincide-9346";
        PruebasInterfaz.Check(!listaProyectos.Elementos.OfType<FilaProyecto>().Any(), "La búsqueda filtra la lista real de proyectos", result);
        filtroProyectos.Text = "";

        // recorrer is declared as null first so that the lambda can call itself recursively to
        // walk the whole control tree under shell.
        var buttons = new List<Button>(); Action<Control> recorrer = null;
        recorrer = c => { if (c is Button b) buttons.Add(b); foreach (Control h in c.Controls) recorrer(h); };
        recorrer(shell);
        PruebasInterfaz.Check(buttons.All(b => b.Text != "Renombrar"), "Sin botón Renombrar redundante en el contenido principal", result);

        // In the expanded layout, column 0 (the compact icon strip) has width 0 and column 1 is at
        // least 240. AlternarPanel then switches to the collapsed widths 58/0/0, and a second
        // toggle must hide the strip again.
        plegada = false; ActualizarPanel();
        PruebasInterfaz.Check(shell.ColumnStyles[0].Width == 0 && shell.ColumnStyles[1].Width >= 240, "Panel desplegado oculta por completo la franja de botones compactos", result);
        AlternarPanel();
        PruebasInterfaz.Check(shell.ColumnStyles[0].Width == 58 && shell.ColumnStyles[1].Width == 0 && shell.ColumnStyles[2].Width == 0, "Panel plegado muestra solo los iconos y libera el espacio", result);
        AlternarPanel();
        PruebasInterfaz.Check(shell.ColumnStyles[0].Width == 0, "Volver a desplegar no deja botones duplicados", result);

        // An oversized width is set on purpose; ActualizarPanel is expected to clamp anchoLateral
        // down to 360 or less.
        anchoLateral = 9999; ActualizarPanel();
        PruebasInterfaz.Check(anchoLateral <= 360, "El límite de ancho se aplica al panel real", result);

        // Adds 45 buttons, each 900 px wide, to stress the project list's layout; they stay in the
        // list after this method returns.
        for (int i=0;i<45;i++) {
            var b=Boton("Proyecto con un nombre largo para revisar el recorte "+i,(s,e)=>{}); b.AutoSize=false; b.Height=43; b.Width=900; listaProyectos.Elementos.Add(b);
        }
        // The form's first control is taken out, undocked and sized to the client area, then
        // created and laid out off the form so that Distribuir works with real sizes. It is never
        // added back and is disposed at the end.
        var probe=Controls[0]; probe.Font=Font; Controls.Remove(probe); probe.Dock=DockStyle.None; probe.Size=ClientSize; probe.CreateControl(); probe.PerformLayout(); listaProyectos.Distribuir();
        // Every element's right edge must fit inside the list's client width, with no auto-scroll
        // and no horizontal bar.
        PruebasInterfaz.Check(!listaProyectos.AutoScroll && !listaProyectos.HorizontalScroll.Visible && listaProyectos.Elementos.Cast<Control>().All(c=>c.Right <= listaProyectos.ClientSize.Width), "Muchos proyectos se ajustan sin barra horizontal ni desbordamiento", result);
        PruebasInterfaz.Check(mensajeComun.ScrollBars == ScrollBars.None && mensajeComun.Parent is TextoConScroll, "Editor de mensaje sin barras nativas blancas", result);
        PruebasInterfaz.Check(tabla.ScrollBars == ScrollBars.None && tabla.Parent is TablaConScroll, "Tabla usa el desplazamiento vertical del tema", result);
        // An incomplete license state is used. Pintar applies the theme before the walk counts
        // multiline text boxes, and exactly one is expected, hosted in TextoConScroll.
        using (var licencia=CrearVentanaLicencia(new EstadoLicencia{Completa=false})) {
            Pintar(licencia);
            var boxes = new List<TextBox>(); Action<Control> visit=null;
            visit=c=>{ if(c is TextBox t&&t.Multiline)boxes.Add(t); foreach(Control ch in c.Controls)visit(ch); };
            visit(licencia);
            PruebasInterfaz.Check(boxes.Count==1 && boxes.All(b=>b.ScrollBars==ScrollBars.None && b.Parent is TextoConScroll), "Solo el código recibido ocupa un recuadro compacto con scroll", result);
        }
        VerificarPulido(result);
        VerificarWeb(result);
        VerificarPlanesYLineas(result);
        // Stops the autosave timer and disposes the detached layout probe from above.
        autoGuardar.Stop(); probe.Dispose();
    }

    private void VerificarPlanesYLineas(List<string> result) {
        // Builds 25 pending contacts for rows 2 to 26, all with the same number and the same
        // "archivo.pdf" attachment.
        var contactosGratis = Enumerable.Range(2, 25).Select(i => new Contacto { Fila = i,
            Numero = "50555550110", Mensaje = "Texto "+i, Archivo = "archivo.pdf", Estado = "Pendiente" }).ToList();
        // Passing false selects under the free-plan rules.
        var lote = PoliticaLote.Seleccionar(contactosGratis, false);
        // Under the free plan, the first batch is exactly rows 2 to 11, and only one of them (row
        // 2) keeps a non-empty attachment from PoliticaLote.Adjunto.
        PruebasInterfaz.Check(lote.Count==10 && lote[0].Fila==2 && lote.Last().Fila==11
            && lote.Count(c=>PoliticaLote.Adjunto(c,false)!="")==1, "Gratis selecciona diez filas y permite adjunto únicamente en fila 2", result);
        // Adjunto returning "" must leave each contact's Archivo and Estado untouched.
        PruebasInterfaz.Check(lote.Skip(1).All(c=>PoliticaLote.Adjunto(c,false)=="" && c.Archivo=="archivo.pdf")
            && contactosGratis.All(c=>c.Estado=="Pendiente"), "Ignorar adjuntos de otras filas conserva rutas y estados originales", result);
        // Skip(10) leaves rows 12 to 26, which is 15 contacts; the batch is still capped at 10,
        // and none of them gets the row-2 attachment exception.
        PruebasInterfaz.Check(PoliticaLote.Seleccionar(contactosGratis.Skip(10),false).Count==10
            && PoliticaLote.Seleccionar(contactosGratis.Skip(10),false).All(c=>PoliticaLote.Adjunto(c,false)==""),
            "El siguiente lote admite diez mensajes y no traslada la excepción de fila 2", result);
        // With true (a full plan), all 25 contacts are selected and every one keeps its
        // attachment.
        PruebasInterfaz.Check(PoliticaLote.Seleccionar(contactosGratis,true).Count==25 && contactosGratis.All(c=>PoliticaLote.Adjunto(c,true)!=""),
            "Planes completos conservan mensajes y adjuntos sin límite del lote gratis", result);
        PruebasInterfaz.Check(new[]{".mp4",".mov",".avi",".3gp",".flv",".mkv"}.All(x=>PoliticaLote.EsMultimedia("clip"+x))
            && !PoliticaLote.EsMultimedia("archivo.pdf") && !PoliticaLote.EsMultimedia("audio.mp3"),
            "Videos se cargan como multimedia; PDF y audio se cargan como documentos", result);
        PruebasInterfaz.Check(PlanComercial.Todos.Length==3 && PlanComercial.Todos[0].Precio=="4.99"
            && PlanComercial.Todos[1].Precio=="20" && PlanComercial.Todos[2].Precio=="30",
            "Planes mensual, anual y permanente conservan los precios propuestos", result);
        // Worked value: 12 × 4.99 = 59.88, and 59.88 − 20 = 39.88; then 39.88 × 100 / 59.88 ≈
        // 66.6, which Math.Round turns into 67.
        PruebasInterfaz.Check(Math.Round((12*4.99m-20m)*100/(12*4.99m))==67,
            "Descuento anual de 67% redondeado frente a 12 mensualidades", result);
        foreach(var plan in PlanComercial.Todos){
            // The query is unescaped before matching, so that the plan name and the "US$" price
            // can be found as plain text.
            var uri=new Uri(plan.Enlace());
            string texto=Uri.UnescapeDataString(uri.Query);
            PruebasInterfaz.Check(uri.Host=="wa.me" && uri.AbsolutePath=="/50555550100" &&
                texto.Contains(plan.Nombre) && texto.Contains("US$"+plan.Precio),
                "Enlace de contratación incluye destino, plan y precio: "+plan.Nombre, result);
            // The request built for the plan's months is read back through
            // FirmaLicencias.LeerSolicitud, and its DuracionSolicitadaMeses element must equal
            // plan.Meses.
            var solicitud=FirmaLicencias.LeerSolicitud(licencias.Solicitud(plan.Meses));
            PruebasInterfaz.Check(((string)solicitud.Element("DuracionSolicitadaMeses")==plan.Meses.ToString()),
                "Solicitud conserva el plazo elegido: "+plan.Nombre, result);
        }
        // Four states: free, monthly, annual, and complete with no duration set.
        var states=new[]{new EstadoLicencia{Completa=false},new EstadoLicencia{Completa=true,DuracionMeses=1,VenceUtc=DateTime.UtcNow.AddMonths(1)},
            new EstadoLicencia{Completa=true,DuracionMeses=12,VenceUtc=DateTime.UtcNow.AddMonths(12)},
            new EstadoLicencia{Completa=true}};
        // expected[at] is the number of plan cards for states[at], so 3, 2, 1 and 0 upgrade
        // options. clipboard receives the dialog's copy callback in place of the system clipboard.
        var expected=new[]{3,2,1,0}; int at=0; string clipboard="";
        using(var dialog=new DialogoLicencia(licencias, states[0], () => {}, f=>Pintar(f), CrearPlanes, emblema.Image, text=>clipboard=text)){
            foreach(var state in states){
                // MostrarEstado must rebuild the view, leaving a single child control and, except
                // for state 3, one editable text box.
                dialog.MostrarEstado(state,"");
                var cards=new List<TarjetaPlan>(); var boxes=new List<TextBox>(); Action<Control> visit=null;
                visit=c=>{ if(c is TarjetaPlan tp)cards.Add(tp); if(c is TextBox t)boxes.Add(t); foreach(Control ch in c.Controls)visit(ch); };
                visit(dialog);
                PruebasInterfaz.Check(dialog.Controls.Count==1 && cards.Count==expected[at]
                    && boxes.Count==(at==3?0:1) && boxes.All(t=>!t.ReadOnly),
                    "Licencia reconstruye la vista sin solicitud visible ni restos: estado "+at, result);
                // These read as implications. A monthly state must show no monthly card, and an
                // annual state may only show cards with Meses 0.
                PruebasInterfaz.Check(cards.All(c=>state.DuracionMeses!=1 || c.Plan.Meses!=1)
                    && cards.All(c=>state.DuracionMeses!=12 || c.Plan.Meses==0),
                    "Solo se muestran mejoras del plan activo: estado "+at, result);
                at++;
            }
            // Switches back to the free state before copying, because that state offers a request.
            // The copied text goes through the callback, and the notice must mention "copiada".
            dialog.MostrarEstado(states[0],""); dialog.CopiarSolicitud();
            PruebasInterfaz.Check(clipboard.StartsWith("RENDALIA-REQ1.") && dialog.Aviso.Text.Contains("copiada"),
                "Copiar solicitud usa portapapeles y muestra confirmación sin exponer el código", result);
        }
        // Forty rows are ensured and the view is scrolled to row 5, so that the grid lines are
        // checked after scrolling.
        Edicion.Asegurar(filas, 40); tabla.FirstDisplayedScrollingRowIndex=5;
        using(var shot=new Bitmap(tabla.Width,tabla.Height)){
            tabla.DrawToBitmap(shot,tabla.ClientRectangle); int first=tabla.FirstDisplayedScrollingRowIndex; int checked_=0;
            // Samples at most four visible rows, starting at the first displayed row, across every
            // column.
            for(int r=first;r<Math.Min(first+4,tabla.Rows.Count);r++)for(int col=0;col<tabla.ColumnCount;col++){
                var rect=tabla.GetCellDisplayRectangle(col,r,true);
                // Skips cells that are too small or clipped at the bitmap's bottom, where the edge
                // pixels could not be sampled.
                if(rect.Width<15||rect.Height<10||rect.Bottom>=shot.Height)continue;
                // Reads the pixel on the right edge 5 px below the top, and the pixel on the
                // bottom edge 8 px from the left; both must equal GridColor.
                PruebasInterfaz.Check(shot.GetPixel(rect.Right-1,rect.Top+5).ToArgb()==tabla.GridColor.ToArgb() && shot.GetPixel(rect.Left+8,rect.Bottom-1).ToArgb()==tabla.GridColor.ToArgb(),
                    "Bordes vertical y horizontal definidos tras desplazar: fila "+r+", columna "+col, result);
                checked_++;
            }
            // At least 12 sampled cells are required, for example four rows with three usable
            // columns each.
            PruebasInterfaz.Check(checked_>=12, "Verificar cuadrícula en varias filas y columnas visibles", result);
        }
        // Scrolls the grid back to the top after the pixel checks.
        tabla.FirstDisplayedScrollingRowIndex=0;
    }

    private void VerificarPulido(List<string> result) {
        PruebasInterfaz.Check(aplicarCompacto is BotonCircular && aplicarCompacto.Width==32 && aplicarCompacto.Height==32 && masAdjunto.Parent==aplicarCompacto.Parent && masAdjunto.Parent.Parent==compositor,
            "Adjuntar y aplicar son botones pequeños dentro del compositor redondeado", result);
        PruebasInterfaz.Check(!adjuntar.Visible && compositor.Radio>=18 && chip.Width<=282,
            "Sin franja externa ni botón de adjunto duplicado", result);
        // Seeds the first two rows with "Anterior" values so that any change made before
        // AplicarCompositor runs would be detected.
        filas[0].Numero="50555550110"; filas[0].Mensaje="Anterior"; filas[0].Archivo="Anterior.png";
        filas[1].Numero="50555550111"; filas[1].Mensaje="Anterior";
        imagenComun=@"C:\Ejemplo\Emblema.png"; mensajeComun.Text="Mensaje común"; imagenElegida.Text="Emblema.png"; RefrescarChip();
        PruebasInterfaz.Check(filas[0].Mensaje=="Anterior" && filas[0].Archivo=="Anterior.png" && chip.Text=="Emblema.png",
            "Preparar el mensaje y adjunto no altera la tabla antes de aplicar", result);
        // Applying must copy the common text and attachment to the first two rows and mark them
        // Pendiente.
        AplicarCompositor();
        PruebasInterfaz.Check(filas.Take(2).All(c=>c.Mensaje=="Mensaje común" && c.Archivo==imagenComun && c.Estado=="Pendiente"),
            "La flecha aplica texto y adjunto a todos sin enviar por WhatsApp", result);
        // A row already marked Procesado must keep that state when the same content is applied
        // again.
        filas[0].Estado="Procesado"; AplicarCompositor();
        PruebasInterfaz.Check(filas[0].Estado=="Procesado", "Aplicar el mismo contenido no prepara de nuevo un envío ya procesado", result);
        // The chip width is measured for a short name and then a long one; it must grow but stay
        // at or below 282, and the previous attachment is restored afterwards.
        var previo=imagenComun; imagenComun="a.png"; RefrescarChip(); int corto=chip.Width;
        imagenComun="Archivo con un nombre considerablemente mas largo.png"; RefrescarChip();
        PruebasInterfaz.Check(chip.Width>corto && chip.Width<=282, "Adjunto se ajusta al nombre y mantiene un ancho máximo", result);
        imagenComun=previo; RefrescarChip();
        // Black left half and white right half. Pixel x=19 is the last black column, so after a
        // real blur its red channel lies strictly between 0 and 255.
        using (var origen = new Bitmap(40,20)) { using (var g=Graphics.FromImage(origen)) { g.Clear(Color.Black); g.FillRectangle(Brushes.White,20,0,20,20); }
            using (var blur = FondoBusqueda.Desenfocar(origen)) { Color c=blur.GetPixel(19,10); int r=c.R; PruebasInterfaz.Check(r>0 && r<255 && blur.Size==origen.Size, "Fondo del buscador aplica desenfoque real y conserva el tamaño", result); }
        }
        PruebasInterfaz.Check((string)recargarCabecera.AccessibleName=="Recargar WhatsApp Web" && logoConexion.Image!=null, "Recarga en la cabecera y pantalla de conexión con icono del programa", result);
        // Collects every Label under canvasDePrueba(), meaning the shell, to make sure no
        // "APARIENCIA" heading remains.
        var labels=new List<Label>(); Action<Control> visit=null; visit=c=>{ if(c is Label l)labels.Add(l); foreach(Control h in c.Controls)visit(h); }; visit(canvasDePrueba());
        PruebasInterfaz.Check(perfil.Parent==lateral && perfilRail.Parent==rail && labels.All(c=>c.Text!="APARIENCIA"), "Apariencia se encuentra en el perfil, sin panel separado", result);
        using(var menu=CrearPerfilPopup()){ var opts=menu.Cuerpo.Controls.OfType<OpcionSuave>().Select(c=>c.Text).ToList();
            PruebasInterfaz.Check(opts.Contains("Claro") && opts.Contains("Oscuro") && opts.Contains("Automático (Windows)"), "El perfil ofrece los tres modos de apariencia", result);
            // A Region that excludes the point (0,0) shows that the corner is really cut round.
            PruebasInterfaz.Check(menu.FormBorderStyle==FormBorderStyle.None && menu.Region!=null && !menu.Region.IsVisible(0,0), "Perfil con ventana redondeada real", result); }
        // CrearMenuRedondo also returns a native ContextMenuStrip through out; the using block
        // only covers the rounded menu, so each native menu is disposed separately.
        ContextMenuStrip nativeMenu;
        using(var menu=CrearMenuRedondo(new FilaProyecto{Ruta=proyectoActivo},out nativeMenu)){
            PruebasInterfaz.Check(menu.Cuerpo.Controls.OfType<OpcionSuave>().Any(c=>c.Text=="Renombrar") && !menu.Region.IsVisible(0,0), "Acciones de proyectos en un menú flotante redondeado", result); }
        nativeMenu.Dispose();
        string muestra=Path.Combine(ProyectosDir,"Comprobacion-menu-9438.mwp");
        using(var menu=CrearMenuRedondo(new FilaProyecto{Ruta=muestra},out nativeMenu)){
            // Invoking the "Fijar" option must add the sample file name to fijados. The name is
            // removed again afterwards and the list is refreshed.
            menu.Cuerpo.Controls.OfType<OpcionSuave>().First(c=>c.Text=="Fijar").Accion();
            PruebasInterfaz.Check(fijados.Contains(Path.GetFileName(muestra)), "Las opciones del menú redondeado ejecutan su acción", result); }
        nativeMenu.Dispose();
        fijados.Remove(Path.GetFileName(muestra)); firmaProyectos=""; RefrescarProyectos();
        bool opened=false;
        using(var busqueda=new BuscadorSuave(EsOscuro(),new[]{"Bienvenida.mwp","Recordatorios.mwp","Campaña de noviembre.mwp"},_ => opened=true)){
            // Matching is expected to ignore case, so "NOVIEMBRE" finds only "Campaña de
            // noviembre.mwp", and filtering must never invoke the open callback.
            busqueda.Filtrar("NOVIEMBRE"); PruebasInterfaz.Check(busqueda.Coincidencias==1 && !opened, "Búsqueda flotante filtra sin abrir ni modificar proyectos", result);
            busqueda.Filtrar("inexistente-89345"); PruebasInterfaz.Check(busqueda.Coincidencias==0 && busqueda.Region!=null && !busqueda.Region.IsVisible(0,0), "Búsqueda redondeada muestra el estado sin coincidencias", result);
        }
    }


    /// <summary>
    /// Returns shell as the root for the label walk in VerificarPulido.
    /// </summary>
    private Control canvasDePrueba() { return shell; }
}
}
