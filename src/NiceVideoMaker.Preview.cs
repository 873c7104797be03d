/*
 * Handles the editor's preview area: it draws the current frame with a brightness adjustment,
 * zooms and pans that view, and turns mouse input into edits. Mouse down decides one action in a
 * fixed order: pan the view, paint, move/scale/rotate/warp the selected overlay, or pan a zoomed
 * clip. Move events continue whichever action was chosen, and mouse up commits it against the
 * snapshot taken at mouse down. Screen positions are converted through ViewFrame, so edits stay in
 * frame-relative units at any zoom. The file also builds the media library panel and lays out the
 * separate media viewer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

partial class NiceVideoMaker : Form {
    int OverlayIndexAt(PointF m) { //hit-test degli overlay nel frame corrente
        if(Busy||playing)return -1;
        // Scans from the end of the list so the overlay drawn last wins where overlays overlap.
        // The time test has an inclusive Start and an exclusive End.
        for(int i=OClips.Count-1;i>=0;i--){var a=OClips[i];
            if(Playhead<a.Start||Playhead>=a.End)continue;
            if(InQuad(m,OvDisplayQuad(a)))return i;}
        return -1;
    }
    Cursor OvHover(MouseEventArgs e) { //forma del cursore sull'overlay (null = fuori)
        if(OverlaySel<0||OverlaySel>=OClips.Count||Busy||playing)return null;
        var a=OClips[OverlaySel];if(Playhead<a.Start||Playhead>=a.End)return null;
        var pts=OvDisplayQuad(a);var m=new PointF(e.X,e.Y);double dmin=double.MaxValue;
        for(int i=0;i<4;i++){
            // A corner counts as hit inside a 9 px box around it; Ctrl switches that corner from
            // scaling to warping.
            if(Math.Abs(pts[i].X-e.X)<=9&&Math.Abs(pts[i].Y-e.Y)<=9)
                return Control.ModifierKeys.HasFlag(Keys.Control)?Cursors.Cross:Cursors.SizeNWSE;
            dmin=Math.Min(dmin,Dist(m,pts[i]));}
        if(InQuad(m,pts))return Cursors.SizeAll;
        // Outside the quad, the rotate cursor appears only while the nearest corner is within
        // RotZone.
        return dmin<=RotZone?RotCursor.Get():null;
    }
    bool PreviewOvDown(MouseEventArgs e) { //avvia selezione handle / trascinamento / contorno
        if(OverlaySel<0||OverlaySel>=OClips.Count||Busy||playing)return false;
        var a=OClips[OverlaySel];if(Playhead<a.Start||Playhead>=a.End)return false;
        var pts=OvDisplayQuad(a);var m=new PointF(e.X,e.Y);int handle=-1;double dmin=double.MaxValue;
        for(int i=0;i<4;i++){
            // If two corners fall inside the 9 px box, the later index wins because handle is
            // overwritten.
            if(Math.Abs(pts[i].X-m.X)<=9&&Math.Abs(pts[i].Y-m.Y)<=9)handle=i;
            dmin=Math.Min(dmin,Dist(m,pts[i]));}
        bool inside=InQuad(m,pts);
        if(handle<0&&!inside&&dmin>RotZone)return false;
        // A drawing grows to the whole frame before its first key (EnsureKey); growing it before the
        // working copy is taken keeps the whole drag on the grown layer, as on a drawing with keys.
        if(!OvAtBase(a)&&!a.HasKeys&&IsPaintFile(a.File)){ExpandForPaint(a);pts=OvDisplayQuad(a);}
        // The starting values are captured once here. PreviewOvMove computes every step from them
        // rather than adding up small deltas, and mouse up commits against ovBefore as a single
        // undo step.
        ovBefore=Snap();ovStart=e.Location;ovWorkObj=OvWork(a);overlayStartX=ovWorkObj.CenterX;overlayStartY=ovWorkObj.CenterY;
        overlayStartScale=ovWorkObj.Scale;ovRot0=ovWorkObj.Rot;
        preview.Capture=true;
        if(handle>=0&&Control.ModifierKeys.HasFlag(Keys.Control)){
            // ovMode values are 1 move, 2 scale, 3 rotate and 4 corner warp; 0 means no overlay
            // drag is active.
            ovMode=4;ovCorner=handle;
            if(ovWorkObj.Warp==null||ovWorkObj.Warp.Length!=8)ovWorkObj.Warp=new float[8];//warp a 4 angoli
        }else if(handle>=0){ovMode=2;ovDist0=Math.Max(1,Dist(m,Centroid(pts)));}//scala intorno al centro
        else if(inside){ovMode=1;}
        else{ovMode=3;var c=Centroid(pts);overlayStartAngle=Math.Atan2(e.Y-c.Y,e.X-c.X);
            preview.Cursor=RotCursor.Get();}//rotazione a maniglia sagomata, gradi
        return true;
    }
    void PreviewOvMove(MouseEventArgs e) { //sposta / scala / ruota l'overlay
        if(ovMode==0||OverlaySel<0||OverlaySel>=OClips.Count)return;
        var a=OClips[OverlaySel];var img=PreviewImageSize();
        OClip wk=ovWorkObj??a;
        if(ovMode==1){
            // Pixel deltas are divided by the rendered frame size, so the centre stays a fraction
            // of the frame: with an 800 px wide frame, an 80 px drag adds 0.1 to CenterX.
            wk.CenterX=overlayStartX+(e.X-ovStart.X)/img.Width;
            wk.CenterY=overlayStartY+(e.Y-ovStart.Y)/img.Height;
        }else if(ovMode==2){
            var pts=OvDisplayQuad(a);var c=Centroid(pts);var m=new PointF(e.X,e.Y);
            // Scale follows the ratio of the current to the starting distance from the centroid:
            // start 1.0, ovDist0 100 and now 150 gives 1.5, clamped to 0.02–3.0.
            wk.Scale=Theme.Clamp(overlayStartScale*Dist(m,c)/ovDist0,0.02,3.0);
        }else if(ovMode==4){ //trascina uno spigolo: il quad segue il mouse, il media si deforma (warp)
            int fw=(int)img.Width,fh=(int)img.Height;
            var o=ViewOrigin();
            var inv=ImageWarper.InverseAt(a,Playhead-a.Start,fw,fh);
            // The mouse is made relative to the frame's top-left corner and passed through the
            // inverse warp at the overlay's local time before the corner is set.
            var lp=inv(new PointF(e.X-o.X,e.Y-o.Y));
            ImageWarper.SetCornerFromPoint(wk,ovCorner,lp,fw,fh);
        }else{
            var c=Centroid(OvDisplayQuad(a));
            double cur=Math.Atan2(e.Y-c.Y,e.X-c.X);
            double da=cur-overlayStartAngle;
            while(da>Math.PI)da-=2*Math.PI;while(da<-Math.PI)da+=2*Math.PI;
            double deg=ovRot0+da*180.0/Math.PI;
            if(Control.ModifierKeys.HasFlag(Keys.Shift))deg=Math.Round(deg/15)*15;
            while(deg>180)deg-=360;while(deg<=-180)deg+=360;
            wk.Rot=Math.Round(deg,1);
        }
        // The edit goes to the working copy through OvStore; playback is paused so the edited
        // frame stays on screen.
        OvStore(a,wk);PausePlayback();
        UpdateOvInspector();preview.Invalidate();
    }
    void UpdateBrightLabel() {
        brightLbl.Text="Luminosità anteprima: "+(pvBright>0?"+":"")+pvBright+"%";
    }
    ImageAttributes BrightAttrs() {
        // Below zero, RGB is multiplied by 1+b/100 (-30 gives 0.7). Above zero, the bottom row
        // adds b/100 to each channel (+20 adds 0.2). Alpha is left unchanged.
        float s=pvBright<0?1+pvBright/100f:1f;
        float o=pvBright>0?pvBright/100f:0f;
        var cm=new ColorMatrix(new[] {
            new[]{s,0,0,0,0},new[]{0,s,0,0,0},new[]{0,0,s,0,0},
            new[]{0,0,0,1f,0},new[]{o,o,o,0,1} });
        var attr=new ImageAttributes();attr.SetColorMatrix(cm);
        return attr;
    }
    Bitmap ApplyBright(Bitmap src) {
        // At zero brightness the source itself is returned, not a copy. Callers must check viewBmp
        // against lastFrame before disposing either one.
        if(src==null||pvBright==0)return src;
        var dst=new Bitmap(src.Width,src.Height);
        using(var g=Graphics.FromImage(dst))
        using(var attr=BrightAttrs())
            g.DrawImage(src,new Rectangle(0,0,dst.Width,dst.Height),0,0,src.Width,src.Height,
                GraphicsUnit.Pixel,attr);
        return dst;
    }
    void ShowFrameBitmap(Bitmap original) //mostra un frame e ne tiene l'originale per la luminosità
    {
        var old=lastFrame;var oldView=viewBmp;
        lastFrame=original;viewBmp=ApplyBright(original);
        // ShowFrameBitmap takes ownership of original. The old view bitmap is disposed only when
        // it is a separate copy, so the same bitmap is never disposed twice.
        if(oldView!=null&&oldView!=old)oldView.Dispose();
        if(old!=null)old.Dispose();
        preview.Invalidate();
    }
    void RefreshBright() { //ricalcola la cache di luminosità sull'ultimo frame e ridisegna (niente seek)
        if(lastFrame==null){preview.Invalidate();return;}
        var old=viewBmp;
        viewBmp=ApplyBright(lastFrame);
        if(old!=null&&old!=lastFrame)old.Dispose();
        preview.Invalidate();
    }
    SizeF FitSize() {
        double ar=16.0/9.0;
        // The aspect ratio comes from the first timeline clip's cached media info; without it,
        // 16:9 is used.
        var m=Clips.Count>0?FfmpegRunner.Cached(Clips[0].File):null;
        if(m!=null&&m.Width>0&&m.Height>0)ar=(double)m.Width/m.Height;
        double w=Math.Max(1,preview.ClientSize.Width),h=Math.Max(1,preview.ClientSize.Height);
        // Letterboxes the frame into the control: in a 1000×400 area at 16:9, the wide branch
        // gives 711×400.
        if(w/h>ar)w=h*ar;else h=w/ar;
        return new SizeF((float)w,(float)h);
    }
    RectangleF ViewFrame() { //riquadro del video renderizzato entro l'area visibile
        SizeF fit=FitSize();
        // The frame is centred in the control, offset by the pan, and scaled about its own centre
        // by viewZoom.
        float cx=preview.ClientSize.Width/2f+viewPanX,cy=preview.ClientSize.Height/2f+viewPanY;
        float fw=fit.Width*viewZoom,fh=fit.Height*viewZoom;
        return new RectangleF(cx-fw/2,cy-fh/2,fw,fh);
    }
    Point ViewOrigin() {
        var f=ViewFrame();return new Point((int)Math.Round(f.X),(int)Math.Round(f.Y));
    }
    void ClampView() { //il video non può uscire del tutto dall'area visibile
        if(viewZoom<=1.0001f){viewZoom=1;viewPanX=0;viewPanY=0;return;} //zoom a 100%: posizione di default, nessuno scrolling
        var fit=FitSize();
        float fw=fit.Width*viewZoom,fh=fit.Height*viewZoom;
        float cw=preview.ClientSize.Width,ch=preview.ClientSize.Height;
        const float margin=80f;//lascia ~80px di video visibili ai bordi
        float x=cw/2f+viewPanX-fw/2f,y=ch/2f+viewPanY-fh/2f;
        // Limits the frame's left edge so that at least 80 px of video stay visible on either
        // side. Pan is then recomputed from the clamped edge.
        x=Math.Max(margin-fw,Math.Min(cw-margin,x));
        y=Math.Max(margin-fh,Math.Min(ch-margin,y));
        viewPanX=x+fw/2f-cw/2f;viewPanY=y+fh/2f-ch/2f;
    }
    void ViewZoomAt(Point mp,float factor) { //zoom preview verso il mouse: avvicina/allontana, fa scorrere, mai sotto il 100%
        // Records which fraction of the frame is under the mouse, so the same image point stays
        // under the cursor after zooming.
        var f=ViewFrame();float fx=(mp.X-f.X)/f.Width,fy=(mp.Y-f.Y)/f.Height;
        // Zoom is kept between 1× and 24×.
        float nz=Math.Max(1f,Math.Min(24f,viewZoom*factor));
        if(Math.Abs(nz-viewZoom)<0.0001f)return; //ai limiti non c'è niente da fare
        viewZoom=nz;
        var fit=FitSize();
        float nw=fit.Width*viewZoom,nh=fit.Height*viewZoom;
        // Places the new frame so that fraction lands on the mouse again. At fx 0.5 the zoom stays
        // centred on the cursor.
        float nx=mp.X-fx*nw,ny=mp.Y-fy*nh;
        viewPanX=nx+nw/2f-preview.ClientSize.Width/2f;
        viewPanY=ny+nh/2f-preview.ClientSize.Height/2f;
        ClampView();UpdateViewZoomBtn();preview.Invalidate();RequestFrame();
    }
    void ViewReset() {
        viewZoom=1;viewPanX=0;viewPanY=0;UpdateViewZoomBtn();preview.Invalidate();RequestFrame();
    }
    void UpdateViewZoomBtn() {
        if(viewZoomBtn!=null){viewZoomBtn.Text=((int)Math.Round(viewZoom*100))+"%";
            viewZoomBtn.BackColor=viewZoom>1.001f?Theme.AccentDark:Theme.BackgroundMid;}
    }

    void DrawBase(Graphics g) //il video sulla preview nella vista zoomata (con nero attorno)
    {
        // Nothing is drawn while the media control is visible on top of the preview.
        if(viewBmp==null||(media!=null&&media.Visible))return;
        var f=ViewFrame();
        var sz=preview.ClientSize;
        if(sz.Width<1||sz.Height<1)return;
        // the expensive part (scaling the frame to the screen resolution) is
        // cached: while playing, the source image changes on every tick, so it
        // is scaled once for that frame and reused for the overlays and pauses
        if(baseCache==null||baseCacheSrc!=viewBmp||baseCacheRect!=f||baseCacheSize!=sz) {
            if(baseCache!=null)baseCache.Dispose();
            baseCache=new Bitmap(sz.Width,sz.Height,PixelFormat.Format32bppPArgb);
            baseCacheSrc=viewBmp;baseCacheRect=f;baseCacheSize=sz;
            using(var bg=Graphics.FromImage(baseCache)) {
                bg.Clear(Color.Black);
                // From 3× zoom up, nearest-neighbour scaling shows individual pixels instead of
                // blurring them.
                bg.InterpolationMode=viewZoom>=3?InterpolationMode.NearestNeighbor:InterpolationMode.HighQualityBilinear;//pixel nitidi quando si entra molto dentro
                bg.PixelOffsetMode=PixelOffsetMode.Half;
                bg.DrawImage(viewBmp,f);
            }
        }
        // only the part being repainted is copied
        var area=Rectangle.Intersect(Rectangle.Ceiling(g.ClipBounds),new Rectangle(0,0,sz.Width,sz.Height));
        if(area.Width<1||area.Height<1)return;
        // The cache is fully painted over black, so it is drawn as it is (a SourceCopy draw shows
        // nothing in Mono's double buffer).
        g.DrawImage(baseCache,area,area.X,area.Y,area.Width,area.Height,GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Returns the clip under the playhead only when it is zoomed past 1×. At 1× the whole image is
    /// shown and there is nothing to pan.
    /// </summary>
    Clip PanClip(out int idx) { idx=-1;double p;if(Busy||playing||!Locate(Playhead,out idx,out p))return null;return Clips[idx].Zoom>1.001?Clips[idx]:null; }
    SizeF PreviewImageSize() {
        return ViewFrame().Size;//vista zoomata: zoom/pan si fanno sul riquadro del video
    }
    void PreviewMouseDown(object s,MouseEventArgs e) {
        // View panning comes first, so middle button or Space+drag never edits an overlay or a
        // clip.
        if(e.Button==MouseButtons.Middle||(e.Button==MouseButtons.Left&&Native.KeyDown((int)Keys.Space))) { //pan preview: tasto centrale oppure trascina con spazio premuto
            viewPanning=true;vpStart=e.Location;viewPanStartX=viewPanX;viewPanStartY=viewPanY;preview.Capture=true;preview.Cursor=Cursors.Hand;return;}
        if(paintMode&&PaintDown(e))return;
        if(e.Button!=MouseButtons.Left)return;
        // with no overlay selected, clicking one selects it first
        if(OverlaySel<0){int oi=OverlayIndexAt(new PointF(e.X,e.Y));if(oi>=0)SelectO(oi);}
        if(PreviewOvDown(e))return;
        int idx;var c=PanClip(out idx);if(c==null)return;
        // The start values and the undo snapshot are kept for the move and up handlers; ZoomThumb
        // is called before any move happens.
        panning=true;panIdx=idx;panStart=e.Location;panPX0=c.PosX;panPY0=c.PosY;panBefore=Snap();
        SelectClip(idx);
        preview.Capture=true;
        ZoomThumb(c);
    }
    void PreviewMouseMove(object s,MouseEventArgs e) {
        if(viewPanning) {
            viewPanX=viewPanStartX+(e.X-vpStart.X);viewPanY=viewPanStartY+(e.Y-vpStart.Y);
            ClampView();preview.Invalidate();return;}
        if(paintMode&&PaintMove(e))return;
        if(ovMode!=0){PreviewOvMove(e);return;}
        if(!panning) {
            if(Native.KeyDown((int)Keys.Space)){preview.Cursor=Cursors.Hand;return;} //spazio premuto: la preview diventa un pan
            // The overlay cursor takes priority; otherwise a hand shows where a zoomed clip can be
            // panned.
            int i;var c=OvHover(e)??(PanClip(out i)!=null?Cursors.Hand:Cursors.Default);
            preview.Cursor=c;return;}
        if(panIdx>=Clips.Count)return;var clp=Clips[panIdx];var img=PreviewImageSize();
        // Clip panning is scaled by the overflow (Zoom-1): at zoom 2 in an 800 px frame, a 400 px
        // drag moves PosX by 0.5. The 0.01 floor avoids dividing by zero near 1×.
        double spare=Math.Max(0.01,clp.Zoom-1);//quanto si può spostare l'immagine oltre il bordo
        clp.PosX=Theme.Clamp(panPX0+(e.X-panStart.X)/(img.Width*spare),0,1);
        clp.PosY=Theme.Clamp(panPY0+(e.Y-panStart.Y)/(img.Height*spare),0,1);
        FxLive();RequestFrame();preview.Invalidate();
    }
    void PreviewMouseUp(object s,MouseEventArgs e) {
        if(viewPanning){viewPanning=false;preview.Capture=false;preview.Cursor=Cursors.Default;return;}
        if(paintMode&&PaintUp(e))return;
        // Ending an overlay drag drops the working copy and commits the whole drag as one undo
        // step against the mouse-down snapshot.
        if(ovMode!=0){ovMode=0;ovWorkObj=null;preview.Capture=false;Commit(ovBefore);UpdateTitle();preview.Invalidate();return;}
        if(!panning)return;
        panning=false;preview.Capture=false;Commit(panBefore);UpdateTitle();
        if(panThumb!=null){panThumb.Dispose();panThumb=null;}preview.Invalidate();
    }
    void PreviewPaint(object s,PaintEventArgs e) {
        DrawBase(e.Graphics);
        DrawOverlays(e.Graphics);DrawBrushRing(e.Graphics);
        int idx=panning?panIdx:zoomIdx;
        if(!panning&&!zoomShow)return;if(idx<0||idx>=Clips.Count)return;
        var c=Clips[idx];var g=e.Graphics;var img=PreviewImageSize();
        float frameLeft=ViewFrame().X,frameTop=ViewFrame().Y;//origine (in coord. finestra) dell'immagine zoomata
        // The inset is 32% of the frame width but at least 150 px, keeps the frame's aspect ratio,
        // and sits 20 px inside the bottom-right of whichever ends first, frame or window.
        float tw=Math.Max(150,img.Width*0.32f),th=tw*img.Height/img.Width;
        float tx=Math.Min(frameLeft+img.Width,preview.ClientSize.Width)-tw-20;//ancorato all'area immagine visibile, sempre dentro la finestra
        float ty=Math.Min(frameTop+img.Height,preview.ClientSize.Height)-th-20;
        g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;
        g.FillRectangle(Brushes.Black,tx-6,ty-6,tw+12,th+12);g.FillRectangle(Brushes.White,tx-3,ty-3,tw+6,th+6);
        if(panThumb!=null)g.DrawImage(panThumb,tx,ty,tw,th);else using(var b=new SolidBrush(Theme.BackgroundDark))g.FillRectangle(b,tx,ty,tw,th);//thumb = frame nudo sotto gli effetti
        // The visible window's size is the inset divided by the clip's zoom, and PosX/PosY place
        // it within the spare space: PosX 0 is left, 1 is right.
        float vw=tw/(float)c.Zoom,vh=th/(float)c.Zoom;
        float vx=tx+(float)c.PosX*(tw-vw),vy=ty+(float)c.PosY*(th-vh);
        using(var d=new Region(new RectangleF(tx,ty,tw,th))) {
            d.Exclude(new RectangleF(vx,vy,vw,vh));
            // Everything outside the visible window is darkened with a translucent black fill.
            using(var b=new SolidBrush(Color.FromArgb(130,0,0,0)))g.FillRegion(b,d);}
        // Lines and frames are drawn black and wide first, then white and thin, so they stand out
        // on light and dark images.
        using(var p=new Pen(Color.Black,3.5f)){g.DrawLine(p,tx,ty,tx+tw,ty+th);g.DrawLine(p,tx+tw,ty,tx,ty+th);}
        using(var p=new Pen(Color.White,1.5f)){g.DrawLine(p,tx,ty,tx+tw,ty+th);g.DrawLine(p,tx+tw,ty,tx,ty+th);}
        using(var p=new Pen(Color.Black,5))g.DrawRectangle(p,vx,vy,vw,vh);
        using(var p=new Pen(Color.White,2))g.DrawRectangle(p,vx,vy,vw,vh);
    }
    void LayoutViewer() {
        if(viewerHost==null||media==null)return;
        double ar=16.0/9.0;
        if(Clips.Count>0) { var m=FfmpegRunner.Cached(Clips[0].File);
            if(m!=null&&m.Width>0&&m.Height>0)ar=(double)m.Width/m.Height; }
        int hw=viewerHost.ClientSize.Width,hh=viewerHost.ClientSize.Height;
        // Layout is skipped while the host is smaller than 10 px, for example when minimised.
        if(hw<10||hh<10)return;
        int w=hw,h=(int)(hw/ar);
        if(h>hh) { h=hh;w=(int)(hh*ar); }
        // Uses the same aspect source as FitSize and centres the media control, letterboxed inside
        // the host.
        media.SetBounds((hw-w)/2,(hh-h)/2,w,h);
    }
    Panel BuildPool() {
        var p=new Panel{Dock=DockStyle.Left,Width=280,BackColor=Theme.BackgroundDark,Padding=new Padding(8,0,4,0),Visible=false};
        var hdr=new Panel{Dock=DockStyle.Top,Height=38,BackColor=Theme.BackgroundDark};
        hdr.Controls.Add(new Label{Text="LIBRERIA MEDIA",Left=8,Top=12,Width=130,ForeColor=Theme.Dim,Font=Theme.CaptionFontBold});
        var imp=Btn("＋",146,6,34,26,Theme.BackgroundLight,()=>PickVideos(),"Importa file",Theme.BodyFontBold);
        var cls=Btn("✕  Chiudi",186,6,82,26,Theme.BackgroundLight,()=>ToggleLibrary(),"Chiude la libreria media",null);
        hdr.Controls.AddRange(new Control[]{imp,cls});
        poolImgs=new ImageList{ImageSize=new Size(96,54),ColorDepth=ColorDepth.Depth32Bit};
        var ph=new Bitmap(96,54);using(var g=Graphics.FromImage(ph))g.Clear(Theme.BackgroundLight);
        // The grey placeholder is image index 0, the fallback for tiles that have no thumbnail.
        poolImgs.Images.Add(ph);
        poolList=new ListView{Dock=DockStyle.Fill,View=View.Tile,BackColor=Theme.BackgroundDark,ForeColor=Theme.Text,
            BorderStyle=BorderStyle.None,LargeImageList=poolImgs,TileSize=new Size(246,64),
            MultiSelect=false,Font=Theme.BodyFont,HideSelection=false};
        tips.SetToolTip(poolList,"Doppio clic o trascina un file sulla timeline per aggiungerlo");
        poolList.ItemDrag+=(s,e)=>{var it=e.Item as ListViewItem;
            // Each item's Tag holds the file path; the drag payload prefixes it with "EVFILE|" for
            // the timeline drop handler.
            if(it!=null)poolList.DoDragDrop("EVFILE|"+((string)it.Tag),DragDropEffects.Copy);};
        poolList.DoubleClick+=(s,e)=>{if(poolList.SelectedItems.Count>0)
            AddClipAt((string)poolList.SelectedItems[0].Tag,Clips.Count,0);};
        var cm=new ContextMenuStrip();
        cm.Items.Add("Aggiungi alla timeline",null,(s,e)=>{if(poolList.SelectedItems.Count>0)
            AddClipAt((string)poolList.SelectedItems[0].Tag,Clips.Count,0);});
        cm.Items.Add("Rimuovi dalla libreria",null,(s,e)=>{if(poolList.SelectedItems.Count>0)
            poolList.Items.Remove(poolList.SelectedItems[0]);});
        poolList.ContextMenuStrip=cm;
        // The fill list is added before the top-docked header because WinForms docks the
        // last-added control first, so the header takes the top strip and the list fills the rest.
        p.Controls.Add(poolList);p.Controls.Add(hdr);
        return p;
    }
    void ToggleLibrary() { pool.Visible=!pool.Visible;
        bLib.BackColor=pool.Visible?Theme.AccentDark:Theme.BackgroundLight;
        // The hover colour is recomputed from the new back colour so the button's highlight
        // matches its toggle state.
        bLib.FlatAppearance.MouseOverBackColor=Theme.Lighten(bLib.BackColor,22); }
}
