/*
 * Rebuilds the campaign message area of Ventana into a rounded composer with an attachment chip
 * and an apply button, and adds the profile widgets, their popup, and the project list with its
 * archived and trash views. The composer reuses the existing mensajeComun and imagenElegida
 * controls. A chosen file is stored as a cached path in imagenComun, and RefrescarChip mirrors it
 * on the chip. AplicarCompositor copies the message and file into every numbered row. The project
 * list is rebuilt only when its computed signature differs from firmaProyectos, so every menu
 * action clears that field before calling RefrescarProyectos. Most actions return early while
 * activo is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace MultienviosPortable
{
    public partial class Ventana
    {
        /// <summary>
        /// Recomputed on each access, so it follows any change to ProyectosDir.
        /// </summary>
        private string ArchivoProyectos { get { return System.IO.Path.Combine(ProyectosDir, "Archivados"); } }
        /// <summary>
        /// The control at cell (1,1) is treated as the old apply button and removed. mensajeComun
        /// and imagenElegida are detached before the disposal loop so they survive it, and zona
        /// becomes one column with a 22px label row and a filling composer row. aplicarCompacto
        /// ends up pointing at the new round button, which ColorearPulido relies on.
        /// </summary>
        private void CrearCompositorPulido(TableLayoutPanel zona, TableLayoutPanel contenido)
        {
            // The old button is taken out of both zona and extras before being disposed, so extras
            // holds no disposed control.
            aplicarCompacto = zona.GetControlFromPosition(1,1) as Button; zona.Controls.Remove(aplicarCompacto);
            extras.Remove(aplicarCompacto); aplicarCompacto.Dispose();
            zona.Controls.Remove(imagenElegida); zona.Controls.Remove(mensajeComun);
            // mensajeComun may still be inside another container; detaching it from its actual
            // parent keeps the disposal loop below from destroying it along with that parent.
            if (mensajeComun.Parent != null) { mensajeComun.Parent.Controls.Remove(mensajeComun); }
            // ToList takes a copy because disposing a control removes it from the collection being
            // enumerated.
            foreach (System.Windows.Forms.Control c in zona.Controls.Cast<System.Windows.Forms.Control>().ToList()) { c.Dispose(); }
            zona.Controls.Clear(); zona.ColumnCount=1; zona.ColumnStyles.Clear(); zona.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
            zona.RowCount=2; zona.RowStyles.Clear(); zona.RowStyles.Add(new RowStyle(SizeType.Absolute,22F)); zona.RowStyles.Add(new RowStyle(SizeType.Percent,100F));
            zona.Controls.Add(new Label{Text="Mensaje para la campaña",Dock=DockStyle.Fill},0,0);
            compositor = new SuperficieSuave{Dock=DockStyle.Fill,Radio=19,Padding=new Padding(13,11,13,7),Margin=Padding.Empty,Tag="compositor"};
            zona.Controls.Add(compositor,0,1);
            Panel cuerpo = new Panel{Dock=DockStyle.Fill,Tag="editor"};
            // mensajeComun is re-hosted inside the composer body, keeping its text and handlers.
            mensajeComun.Dock=DockStyle.Fill; mensajeComun.BorderStyle=BorderStyle.None; cuerpo.Controls.Add(mensajeComun);
            pieCompositor = new Panel{Dock=DockStyle.Bottom,Height=38,Tag="editor"};
            // WinForms docks the last-added control first, so pieCompositor takes the bottom 38px
            // and cuerpo fills what remains.
            compositor.Controls.Add(cuerpo); compositor.Controls.Add(pieCompositor);
            masAdjunto = new BotonIcono{Tipo="mas",Text="",AutoSize=false,Size=new System.Drawing.Size(30,30),Padding=Padding.Empty,Tag="fantasma",Location=new System.Drawing.Point(0,4)};
            masAdjunto.AccessibleName="Adjuntar archivo a la campaña"; masAdjunto.Click += delegate { ElegirAdjuntoDelCompositor(); };
            pieCompositor.Controls.Add(masAdjunto); extras.Add(masAdjunto); ayuda.SetToolTip(masAdjunto,"Adjuntar imagen o archivo");
            chip = new ChipAdjunto{Location=new System.Drawing.Point(39,5),Visible=false};
            // The × clears both the cached path and the visible name, then schedules a save. Table
            // rows keep their file until the composer is applied again.
            chip.Quitar += delegate { imagenComun=""; imagenElegida.Text=""; RefrescarChip(); ProgramarGuardado(); };
            pieCompositor.Controls.Add(chip); ayuda.SetToolTip(chip,"Adjunto de la campaña · la × lo quita del mensaje");
            BotonCircular arrow = new BotonCircular{Tipo="aplicar",Anchor=AnchorStyles.Top|AnchorStyles.Right};
            arrow.AccessibleName="Aplicar mensaje y adjunto a todos"; arrow.Click += delegate { AplicarCompositor(); };
            aplicarCompacto=arrow; pieCompositor.Controls.Add(arrow); extras.Add(arrow); ayuda.SetToolTip(arrow,"Aplicar mensaje y adjunto a todos los números. No envía por WhatsApp.");
            // On every footer layout the round button stays 33px from the right edge, clamped at
            // 0. The chip is re-fitted because the available width changed.
            pieCompositor.Layout += delegate { arrow.Location=new System.Drawing.Point(Math.Max(0,pieCompositor.Width-33),3); AjustarAnchoAdjunto(); };
            imagenElegida.TextChanged += delegate { RefrescarChip(); };
            // Hides the old adjuntar control and sets the height of contenido's third row style to
            // 139. The final RefrescarChip shows any attachment already held in imagenComun.
            adjuntar.Visible=false; contenido.RowStyles[2].Height=139; RefrescarChip();
        }
        private void ElegirAdjuntoDelCompositor()
        {
            if (activo) { return; }
            using (OpenFileDialog dlg=new OpenFileDialog { Filter="Imágenes, videos y archivos|*.*", Title="Adjuntar a la campaña" })
            {
                if (dlg.ShowDialog(this)!=DialogResult.OK) { return; }
                try
                {
                    // If Cachear throws, neither imagenComun nor the label changes, and Error
                    // reports the failure. On success, the cached path is stored while the label
                    // shows the name of the picked file.
                    imagenComun=Cachear(dlg.FileName);
                    imagenElegida.Text=NombreImagen(dlg.FileName);
                    RefrescarChip();
                    ProgramarGuardado();
                }
                catch (Exception ex) { Error(ex); }
            }
        }
        private void RefrescarChip()
        {
            if (chip==null) { return; }
            // The chip text is derived from imagenComun, not from imagenElegida.Text. A blank path
            // leaves the text empty, which hides the chip.
            chip.Text=string.IsNullOrWhiteSpace(imagenComun) ? "" : NombreImagen(imagenComun);
            chip.Visible=chip.Text!="";
            AjustarAnchoAdjunto();
            chip.AccessibleName=chip.Text;
            ayuda.SetToolTip(chip,chip.Text);
            chip.Invalidate();
        }
        private void AjustarAnchoAdjunto()
        {
            if (chip==null || pieCompositor==null) { return; }
            // The chip needs its measured text width plus 57px. The upper bound is footer width
            // minus 95, capped at 282, and neither bound drops below 60. Example: text 100px gives
            // 157. With a 300px footer, the bound is min(282,205)=205, so the width is 157. With a
            // 120px footer, the bound is max(60,25)=60, so the width is 60.
            int contenido=TextRenderer.MeasureText(chip.Text,chip.Font).Width+57;
            chip.Width=Math.Max(60,Math.Min(contenido,Math.Max(60,Math.Min(282,pieCompositor.Width-95))));
        }
        private void AplicarCompositor()
        {
            if (activo) { return; }
            // Commits any pending cell edit first, so the loop does not race a half-typed value.
            tabla.EndEdit();
            // Only rows with a non-blank Numero are touched. The message goes to column index 3
            // and the file to index 2. The message is compared case-sensitively, but the path
            // ignores case, so a path differing only in case is not rewritten. Cambio runs once
            // after the loop.
            foreach (Contacto c in filas.Where(c => !string.IsNullOrWhiteSpace(c.Numero)))
            {
                if (c.Mensaje!=mensajeComun.Text) { Edicion.Poner(c,3,mensajeComun.Text); }
                if (!string.Equals(c.Archivo,imagenComun,StringComparison.OrdinalIgnoreCase)) { Edicion.Poner(c,2,imagenComun); }
            }
            Cambio();
            estado.Text="Mensaje y adjunto aplicados a la tabla. Usa Iniciar envíos cuando esté lista.";
        }
        private void InstalarPerfil()
        {
            plan=new Label();
            // Two profile widgets are created: a full one in lateral (55px) and a compact one in
            // rail (49px). Each opens the same popup, anchored to whichever widget was clicked.
            perfil = new PerfilLocal{ Dock=DockStyle.Bottom, Height=55, Tag="lateral" };
            perfil.Click += delegate { MostrarPerfil(perfil); };
            lateral.Controls.Add(perfil); controlesShell.Add(perfil);
            perfilRail = new PerfilLocal{ Dock=DockStyle.Bottom, Height=49, Compacto=true, Tag="lateral" };
            perfilRail.Click += delegate { MostrarPerfil(perfilRail); };
            rail.Controls.Add(perfilRail); controlesShell.Add(perfilRail);
        }
        private void RefrescarPerfil()
        {
            if (licencias == null) return;
            var st=licencias.Consultar();
            // A Detalle starting with "EDICIÓN PRIVADA" takes priority over Completa. Otherwise a
            // complete licence shows the plan name and Tipo, and anything else shows the free-tier
            // text.
            string txt = st.Detalle.StartsWith("EDICIÓN PRIVADA") ? "Edición privada" : st.Completa ? PlanComercial.NombreActivo(st) + " · " + st.Tipo : "Gratis · 10 por lote";
            if (perfil != null) { perfil.Subtitulo=txt; perfil.Invalidate(); ayuda.SetToolTip(perfil,"Perfil, apariencia y licencia"); }
            // Unlike the full widget's fixed tooltip, the rail tooltip includes the status text.
            if (perfilRail != null) { perfilRail.Subtitulo=txt; perfilRail.Invalidate(); ayuda.SetToolTip(perfilRail,txt+" · Apariencia y licencia"); }
        }
        private PopupRedondo CrearPerfilPopup()
        {
            PopupRedondo pop = new PopupRedondo(EsOscuro(),280);
            // Licence state is queried each time the popup is built, so the header reflects the
            // current activation.
            var st=licencias.Consultar();
            pop.Etiqueta(st.Detalle.StartsWith("EDICIÓN PRIVADA") ? "Mi espacio · Edición privada" : (st.Completa ? "Mi espacio · "+PlanComercial.NombreActivo(st) : "Mi espacio · Versión gratuita"));
            pop.Separador(); pop.Etiqueta("Apariencia");
            foreach (string m in new[]{"Claro","Oscuro","Sistema"})
            {
                // mode is a per-iteration copy, so each delegate applies its own theme. Choosing
                // one sets tema, re-themes, and saves preferences. The fourth argument is true
                // only for the option matching the current tema.
                string mode=m;
                pop.Opcion(m=="Sistema"?"Automático (Windows)":m, IconosFin.Imagen(m=="Claro"?"sol":(m=="Oscuro"?"luna":"auto"),texto), delegate { tema=mode; AplicarTema(); GuardarPreferencias(); }, tema==m, false);
            }
            pop.Separador();
            pop.Opcion("Recargar WhatsApp Web", IconosFin.Imagen("auto",texto), delegate { RecargarWeb(); }, false, false);
            pop.Opcion("Configuración de envío", IconosFin.Imagen("config",texto), delegate { Ajustes(); }, false, false);
            pop.Opcion("Licencia y activación", IconosFin.Imagen("llave",texto), delegate { Activacion(); }, false, false);
            return pop;
        }

        private void MostrarPerfil(System.Windows.Forms.Control anchor)
        {
            if (activo) return;
            // A fresh popup is built on every open and disposed when its form closes.
            PopupRedondo pop = CrearPerfilPopup();
            pop.FormClosed += delegate { pop.Dispose(); };
            pop.Mostrar(anchor,true);
        }

        private PopupRedondo CrearMenuRedondo(FilaProyecto row,out ContextMenuStrip original)
        {
            // The real ContextMenuStrip is built and then mirrored. Each mirrored option calls
            // PerformClick on the original item, so the original's error-wrapped handler runs. The
            // original is returned through the out parameter because it must stay alive until the
            // popup closes.
            original=CrearMenuProyecto(row);
            PopupRedondo menu=new PopupRedondo(EsOscuro(),256);
            foreach(ToolStripItem item in original.Items)
            {
                if(item is ToolStripSeparator) menu.Separador();
                else if(item is ToolStripMenuItem mi){ var captured=mi; menu.Opcion(captured.Text,captured.Image==null?null:(System.Drawing.Image)captured.Image.Clone(),delegate{captured.PerformClick();},false,captured.Text.StartsWith("Enviar")||captured.Text.StartsWith("Eliminar"));}
            }
            return menu;
        }
        private void MostrarMenuRedondo(FilaProyecto row)
        {
            ContextMenuStrip original; var menu=CrearMenuRedondo(row,out original);
            // Disposal is queued with BeginInvoke while the window is alive, so the original items
            // are not disposed during the click or close currently being processed. Item images
            // are disposed explicitly, along with the strip and popup.
            menu.FormClosed += delegate { Action dispose = delegate { foreach(ToolStripItem item in original.Items) if(item.Image!=null) item.Image.Dispose(); original.Dispose(); menu.Dispose(); }; if(IsHandleCreated && !IsDisposed) BeginInvoke(dispose); else dispose(); };
            menu.Mostrar(row,false);
        }
        private void ColorearPulido()
        {
            if (compositor != null) { compositor.Relleno=superficie; compositor.Borde=EsOscuro()?Color.FromArgb(57,60,64):Color.FromArgb(168,192,209); compositor.BackColor=fondo; compositor.Invalidate(); }
            if (chip != null) { chip.Fondo=EsOscuro()?Color.FromArgb(57,60,65):Color.FromArgb(213,229,239); chip.Tinta=texto; chip.Invalidate(); }
            // The cast yields null until CrearCompositorPulido has replaced the button, so the
            // round button is only recoloured after the composer exists.
            var round=aplicarCompacto as BotonCircular;
            if (round != null) { round.Fondo=EsOscuro()?Color.FromArgb(230,235,233):Color.FromArgb(34,41,45); round.Tinta=EsOscuro()?Color.FromArgb(28,35,32):Color.White; round.Invalidate(); }
            AjustarAnchoAdjunto();
            RefrescarPerfil();
        }
        private void AfinarCompositor(TableLayoutPanel zona, TableLayoutPanel contenido)
        {
            CrearCompositorPulido(zona,contenido);
        }
        private void BuscarProyectos()
        {
            AbrirBuscadorPulido();
        }
        private void CerrarBusqueda()
        {
            filtroProyectos.Text="";
            // Clearing the filter hides the search zone and restores the 88px header.
            zonaBuscar.Visible=false; cabeceraProyectos.Height=88;
        }
        private void CambiarVistaArchivados()
        {
            if (activo) { return; }
            // Toggling the archived view always leaves the trash view. Clearing firmaProyectos
            // forces a rebuild.
            verArchivados=!verArchivados; verPapelera=false; firmaProyectos="";
            RefrescarProyectos();
        }
        private void PrepararListaGeneral()
        {
            verArchivados=verPapelera=false; CerrarBusqueda();
        }
        private void RellenarListaProyectos()
        {
            // Trash takes precedence over archived. The trash button sets both flags true, so the
            // trash view also follows every verArchivados rule below: no active-project insertion,
            // no pin ordering, and rows open a menu.
            string dir=verPapelera ? System.IO.Path.Combine(ProyectosDir,"Papelera") : verArchivados ? ArchivoProyectos : ProyectosDir;
            var lista=System.IO.Directory.Exists(dir)?System.IO.Directory.GetFiles(dir,"*.mwp").ToList():new List<string>();
            // Only in the normal view, the active project is shown first even when its file is not
            // yet in the folder.
            if(!verArchivados && !lista.Any(p=>p.Equals(proyectoActivo,StringComparison.OrdinalIgnoreCase))) lista.Insert(0,proyectoActivo);
            string filtro=filtroProyectos==null?"":filtroProyectos.Text;
            // Outside the archived views, pinned projects come first. Within each group, names are
            // sorted case-insensitively in the current culture.
            var ordenados=ArchivosProyecto.Filtrar(lista,filtro).OrderByDescending(p=>!verArchivados&&fijados.Contains(System.IO.Path.GetFileName(p))).ThenBy(System.IO.Path.GetFileNameWithoutExtension,StringComparer.CurrentCultureIgnoreCase).ToList();
            // The signature combines the ordered paths, the active project, the filter, both flags
            // and the sorted pin ids. Typing one letter into the filter changes it and triggers a
            // rebuild, while an identical refresh returns without touching the controls.
            var firma=string.Join("|",ordenados)+"|"+proyectoActivo+"|"+filtro+"|"+verArchivados+"|"+verPapelera+"|"+string.Join(";",fijados.OrderBy(x=>x));
            if(firma==firmaProyectos) return; firmaProyectos=firma;
            // Old rows are disposed before the collection is cleared, so their handles and
            // handlers are released.
            foreach(Control c in listaProyectos.Elementos.Cast<Control>().ToList()) c.Dispose(); listaProyectos.Elementos.Clear();
            listaProyectos.Elementos.Add(new Label{Text=verPapelera?"PAPELERA":verArchivados?"ARCHIVADOS":"PROYECTOS",Height=25,Font=Tipografia.Crear(8F,System.Drawing.FontStyle.Bold),Tag="suave"});
            foreach(string p in ordenados)
            {
                string current=p;
                var row=new FilaProyecto{Ruta=current,Text=System.IO.Path.GetFileNameWithoutExtension(current),Font=Tipografia.Crear(9.5F,System.Drawing.FontStyle.Regular),Seleccionado=!verArchivados&&current.Equals(proyectoActivo,StringComparison.OrdinalIgnoreCase),Fijado=!verArchivados&&fijados.Contains(System.IO.Path.GetFileName(current)),Oscuro=EsOscuro()};
                // In the archived and trash views, opening a row shows its menu instead of loading
                // the project.
                row.Abrir += delegate { if(!activo) { if(verArchivados) MenuProyecto(row); else AbrirProyecto(current); } };
                row.Opciones += delegate { if(!activo) MenuProyecto(row); };
                listaProyectos.Elementos.Add(row);
                ayuda.SetToolTip(row,row.Text);
            }
            if(ordenados.Count==0) listaProyectos.Elementos.Add(new Label{Text="Sin proyectos que coincidan",Height=35,Font=Tipografia.Crear(9F,System.Drawing.FontStyle.Regular),Tag="suave"});
            // Because verArchivados is also true in the trash view, the trash view shows "← Volver
            // a proyectos", and clicking it returns to the normal list.
            var toggle=Boton(verArchivados?"← Volver a proyectos":"Ver archivados",delegate{CambiarVistaArchivados();});
            toggle.Tag="fantasma"; toggle.Font=Tipografia.Crear(9F,System.Drawing.FontStyle.Regular);toggle.AutoSize=false;toggle.Height=30;toggle.TextAlign=System.Drawing.ContentAlignment.MiddleLeft;toggle.Margin=new System.Windows.Forms.Padding(0,8,0,0);listaProyectos.Elementos.Add(toggle);
            // AplicarTema runs before the trash buttons exist, so each of those buttons is painted
            // with Pintar afterwards.
            listaProyectos.Distribuir();AplicarTema();
            if(!verPapelera)
            {
                var papelera=Boton("Ver papelera",delegate{if(activo)return;verArchivados=verPapelera=true;firmaProyectos="";RefrescarProyectos();}); papelera.Tag="fantasma"; papelera.Font=Tipografia.Crear(9F,System.Drawing.FontStyle.Regular);papelera.AutoSize=false;papelera.Height=28;papelera.TextAlign=System.Drawing.ContentAlignment.MiddleLeft;listaProyectos.Elementos.Add(papelera);listaProyectos.Distribuir();Pintar(papelera);
            }
            else
            {
                var vaciar=Boton("Vaciar papelera…",delegate{VaciarPapelera();});
                // Enabled only when the trash folder listing had files, counted before filtering,
                // and nothing is activo.
                vaciar.AccessibleName="Vaciar papelera";vaciar.Tag="fantasma";vaciar.AutoSize=false;vaciar.Height=34;vaciar.TextAlign=System.Drawing.ContentAlignment.MiddleLeft;vaciar.Enabled=lista.Count>0&&!activo;
                // The red ForeColor is set after Pintar so it is not overwritten by it.
                listaProyectos.Elementos.Add(vaciar);listaProyectos.Distribuir();Pintar(vaciar);vaciar.ForeColor=EsOscuro()?Color.FromArgb(237,103,105):Color.FromArgb(177,40,48);
            }
        }
        private ContextMenuStrip CrearMenuProyecto(FilaProyecto row)
        {
            bool oscuro=EsOscuro();
            ContextMenuStrip menu=new ContextMenuStrip{Font=Tipografia.Crear(10F,System.Drawing.FontStyle.Regular),BackColor=oscuro?Color.FromArgb(43,44,47):Color.White,ForeColor=texto,Padding=new System.Windows.Forms.Padding(6),ShowImageMargin=true,Renderer=new ToolStripProfessionalRenderer(new ColoresMenu(oscuro))};
            // Every item wraps its action in try/catch, so a failure reaches Error instead of
            // escaping the click.
            Action<string,string,Action,bool> item=delegate(string text,string icon,Action action,bool danger)
            {
                var mi=new ToolStripMenuItem(text,IconosFin.Imagen(icon,danger?Color.FromArgb(237,103,105):texto)){Padding=new System.Windows.Forms.Padding(5,7,18,7),ForeColor=danger?Color.FromArgb(237,103,105):texto};
                mi.Click += delegate { try { action(); } catch(Exception ex) { Error(ex); } };
                menu.Items.Add(mi);
            };
            if(verArchivados)
            {
                // Also shown in the trash view, where verArchivados is true, so trash items can be
                // moved straight back into ProyectosDir.
                item("Restaurar proyecto","volver",delegate{ ArchivosProyecto.Mover(row.Ruta,ProyectosDir); firmaProyectos=""; RefrescarProyectos(); },false);
            }
            else
            {
                // Pins are keyed by file name only: Add returns false when the id is already
                // pinned, and then it is removed. Duplicar saves the active project first so the
                // copy carries its latest edits.
                item("Renombrar","renombrar",delegate{RenombrarFila(row.Ruta);},false); item(row.Fijado?"Desfijar":"Fijar","fijar",delegate { string id=System.IO.Path.GetFileName(row.Ruta); if(!fijados.Add(id)) fijados.Remove(id); GuardarPreferencias(); firmaProyectos=""; RefrescarProyectos(); },false); item("Duplicar","duplicar", delegate { if(row.Ruta==proyectoActivo) GuardarAutomatico(); ArchivosProyecto.Duplicar(row.Ruta,ProyectosDir); firmaProyectos=""; RefrescarProyectos(); },false);
            }
            menu.Items.Add(new ToolStripSeparator()); item("Exportar proyecto…","exportar",delegate{ExportarFila(row.Ruta);},false);
            // Archive appears only in the normal view. The trash option appears everywhere except
            // the trash view, where permanent deletion replaces it.
            if(!verArchivados) item("Archivar","archivar",delegate{ MoverProyecto(row.Ruta,false);},false);
            if(!verPapelera) { menu.Items.Add(new ToolStripSeparator()); item("Enviar a la papelera…","eliminar",delegate{ MoverProyecto(row.Ruta,true); },true); }
            else { menu.Items.Add(new ToolStripSeparator()); item("Eliminar definitivamente…","eliminar",delegate{EliminarProyectoDePapelera(row.Ruta);},true); }
            return menu;
        }
        private void VaciarPapelera()
        {
            if(activo)return;
            try
            {
                int total=ArchivosProyecto.EnPapelera(ProyectosDir).Length;
                if(total==0){estado.Text="La papelera está vacía.";return;}
                // No is the default button, so a stray Enter cancels.
                if(MessageBox.Show(this,"¿Eliminar definitivamente los "+total+" proyectos de la papelera?\n\nEsta acción no se puede deshacer.","Vaciar papelera",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
                int eliminados=ArchivosProyecto.VaciarPapelera(ProyectosDir);estado.Text="Papelera vaciada: "+eliminados+" proyectos eliminados.";
            }
            catch(Exception ex){Error(ex);}
            finally{firmaProyectos="";RefrescarProyectos();}
        }
        private void EliminarProyectoDePapelera(string path)
        {
            if(activo)return;
            if(MessageBox.Show(this,"¿Eliminar definitivamente «"+System.IO.Path.GetFileNameWithoutExtension(path)+"»?\n\nEsta acción no se puede deshacer.","Eliminar proyecto",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            // There is no catch here, so exceptions reach the menu item's wrapper after the list
            // refreshes.
            try{ArchivosProyecto.EliminarDePapelera(ProyectosDir,path);estado.Text="Proyecto eliminado definitivamente.";}
            finally{firmaProyectos="";RefrescarProyectos();}
        }
        private void MenuProyecto(FilaProyecto row)
        {
            MostrarMenuRedondo(row);
        }
        private void RenombrarFila(string path)
        {
            if(activo)return;
            string nombre=PedirTexto("Renombrar proyecto",System.IO.Path.GetFileNameWithoutExtension(path));
            // A null name means the prompt was cancelled.
            if(nombre==null)return;
            nombre=NombreSeguro(nombre);string destino=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path),nombre+".mwp");
            // Renaming to the same path, ignoring case, is allowed. A clash throws, and the menu
            // wrapper reports it.
            if(System.IO.File.Exists(destino)&&!destino.Equals(path,StringComparison.OrdinalIgnoreCase))throw new Exception("Ya existe un proyecto con ese nombre.");
            // The active project is saved before the move so the renamed file holds its latest
            // state. Pinned status moves to the new file name.
            if(path==proyectoActivo) GuardarAutomatico(); ArchivosProyecto.Renombrar(path,destino); bool estabaFijado=fijados.Remove(System.IO.Path.GetFileName(path)); if(estabaFijado) fijados.Add(System.IO.Path.GetFileName(destino));
            // proyectoActivo follows the rename, and preferences are saved so the updated pin set
            // persists.
            if(path==proyectoActivo)proyectoActivo=destino; firmaProyectos=""; RefrescarProyectos(); GuardarPreferencias();
        }
        private void ExportarFila(string path)
        {
            if(path==proyectoActivo)GuardarAutomatico();
            // The file is copied only when the chosen target differs from the source by full path,
            // overwriting any existing file there.
            using(SaveFileDialog dlg=new SaveFileDialog{Filter="Proyecto Multienvios|*.mwp",FileName=System.IO.Path.GetFileName(path)})
                if(dlg.ShowDialog(this)==DialogResult.OK&&!System.IO.Path.GetFullPath(dlg.FileName).Equals(System.IO.Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))System.IO.File.Copy(path,dlg.FileName,true);
        }
    }
}
