/*
 * Draws and edits a multi-lane video timeline: a ruler, a lane of still images, a video lane, the
 * clips' own audio, two free audio lanes, the playhead and a thin scrollbar. Time and pixels are
 * converted through PixelsPerSecond and ScrollX, and painting, hit testing and dragging all rely
 * on that same mapping. A mouse press hit-tests the lanes in a fixed priority order, records the
 * original values and an undo snapshot, and picks a mode. Later mouse moves recompute the model
 * from those originals plus the total pixel delta and ask the owner for a live refresh. Mouse
 * release commits through EndTrim or MoveClip, and dropped files are routed by the lane under the
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;

class TimelineView : Control {
    /// <summary>
    /// Pixel layout of the lanes, top to bottom: images 32–66, video 70–126, clip audio 128–174,
    /// audio 2 at 180–220 and audio 3 at 224–264, each with a few pixels of gap; the ruler takes
    /// the top 26 px and the scrollbar the bottom 12 px.
    /// </summary>
    public const int GutterWidth=72, RulerH=26;
    public const int OTop=32, OverlayHeight=34;                    // corsia immagini fisse
    public const int VTop=70, VideoHeight=56, ATop=128, AudioHeight=46, ScrollbarHeight=12;
    public const int A2Top=180, Audio2Height=40;                 // corsia audio 2 (audio separato)
    public const int A3Top=224, Audio3Height=40;                 // corsia audio 3 (musica e altro audio)
    private readonly NiceVideoMaker app;
    /// <summary>
    /// ScrollX is the pixel offset of time 0 within the area right of the gutter, so the visible
    /// left edge shows time ScrollX/PixelsPerSecond.
    /// </summary>
    public double PixelsPerSecond=60, ScrollX;
    /// <summary>
    /// Slot index for the insertion guide: insIndex during an internal clip move, dropIndex during
    /// an external drag; -1 means no guide.
    /// </summary>
    private int insIndex=-1, dropIndex=-1;

    public TimelineView(NiceVideoMaker a){
        app=a;
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.Selectable|
                 ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        TabStop=true; AllowDrop=true; BackColor=Theme.BackgroundDark;
    }

    /// <summary>
    /// Floored at 10 px so a very narrow control still gives a positive view width for the zoom and
    /// scrollbar divisions.
    /// </summary>
    public double ViewW=> Math.Max(10,Width-GutterWidth);
    /// <summary>
    /// Allows scrolling to 5 s past the content end; e.g. 20 s of content at 60 px/s is 1500 px,
    /// and with an 800 px view the maximum scroll is 700 px.
    /// </summary>
    public double MaxScroll=> Math.Max(0,(app.ContentEnd+5)*PixelsPerSecond-ViewW);
    public void ClampScroll()=>ScrollX=Theme.Clamp(ScrollX,0,MaxScroll);
    /// <summary>
    /// Inverse pair: with 60 px/s and ScrollX 120, t=2 s maps to 72+120-120=72, the first pixel
    /// after the gutter, and XToTime(72) gives back 2.
    /// </summary>
    public double TimeToX(double t)=>GutterWidth+t*PixelsPerSecond-ScrollX;
    public double XToTime(double x)=>(x-GutterWidth+ScrollX)/PixelsPerSecond;

    /// <summary>
    /// Zooms around a screen point: the time under anchorX is read before PixelsPerSecond changes,
    /// then ScrollX is solved so that the same time lands on anchorX again; the clamp can still
    /// shift it at either end of the content.
    /// </summary>
    public void SetZoom(double pps,double anchorX){
        double anchorT=XToTime(anchorX);
        PixelsPerSecond=Theme.Clamp(pps,3,800);
        ScrollX=anchorT*PixelsPerSecond-(anchorX-GutterWidth);
        ClampScroll(); Invalidate(); app.ZoomChanged();
    }
    public void FitZoom(double fraction=1.0){
        // Fits the content into the view less a 30 px margin, scaled by fraction; e.g. a 600 px
        // view and 57 s of content give 570/57 = 10 px/s. Content shorter than 1 s resets to 60
        // px/s.
        PixelsPerSecond=app.ContentEnd<1?60:Theme.Clamp((ViewW-30)*fraction/app.ContentEnd,3,800);
        ScrollX=0; Invalidate(); app.ZoomChanged();
    }
    /// <summary>
    /// Scrolls only when t falls within 10 px of the gutter or 30 px of the right edge, and then
    /// places t at 15% of the view width.
    /// </summary>
    public void EnsureVisible(double t){
        double x=TimeToX(t);
        if(x<GutterWidth+10 || x>Width-30){ ScrollX=t*PixelsPerSecond-ViewW*0.15; ClampScroll(); }
    }

    /// <summary>
    /// Formats h:mm:ss when there are hours, otherwise m:ss, and appends tenths when the major tick
    /// step is under a second; e.g. t=75.3 with a 0.5 s step gives "1:15.3".
    /// </summary>
    private static string RulerLabel(double t,double major){
        t+=1e-6;   // (t-total)*10 can fall a hair below a whole tenth: (7.8-7)*10 gives 7.99999...
        int total=(int)t, h=total/3600, m=(total/60)%60, s=total%60;
        string basic = h>0 ? h+":"+m.ToString("00")+":"+s.ToString("00") : m+":"+s.ToString("00");
        return major<1 ? basic+"."+((int)((t-total)*10)) : basic;
    }

    // ------------------------------------------------------------- DISEGNO
    protected override void OnPaint(PaintEventArgs e){
        Graphics g=e.Graphics;
        g.Clear(Theme.BackgroundDark);
        g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.None;
        int W=Width,H=Height;
        var clips=app.Clips;

        // corsie e righello
        using(var lane=new SolidBrush(Theme.Lane)){ g.FillRectangle(lane,GutterWidth,OTop,W-GutterWidth,OverlayHeight); g.FillRectangle(lane,GutterWidth,VTop,W-GutterWidth,VideoHeight); g.FillRectangle(lane,GutterWidth,ATop,W-GutterWidth,AudioHeight); g.FillRectangle(lane,GutterWidth,A2Top,W-GutterWidth,Audio2Height); g.FillRectangle(lane,GutterWidth,A3Top,W-GutterWidth,Audio3Height); }
        using(var ruler=new SolidBrush(Theme.BackgroundMid)) g.FillRectangle(ruler,GutterWidth,0,W-GutterWidth,RulerH);

        // Keeps ticks and clips out of the gutter; the gutter is also repainted after ResetClip,
        // which hides anything that still reaches it.
        g.SetClip(new Rectangle(GutterWidth,0,W-GutterWidth,H));
        // Picks the smallest major step at least 90 px wide; e.g. at 60 px/s 1 s is only 60 px but
        // 2 s is 120 px, so labels fall every 2 s with minor ticks every 0.4 s. When no step
        // reaches 90 px, 1800 s is kept.
        double[] steps={0.04,0.1,0.2,0.5,1,2,5,10,15,30,60,120,300,600,1800};
        double major=steps[steps.Length-1];
        foreach(double step in steps)
            if(step*PixelsPerSecond>=90){major=step;break;}
        double minor=major/5;
        // Starts at the first minor tick at or left of the visible edge, never before time 0; the
        // loop ends once a tick passes the right edge.
        long i0=Math.Max(0,(long)Math.Floor(XToTime(GutterWidth)/minor));
        using(var tk=new Pen(Theme.Line))
        using(var tkMajor=new Pen(Theme.Dim))
        for(long k=i0;;k++){
            double t=k*minor;
            float x=(float)TimeToX(t);
            if(x>W) break;
            // Since minor is major/5, every fifth tick is a major one, drawn from y 12 and
            // labelled; minor ticks are 6 px tall.
            bool isMajor=(k%5==0);
            g.DrawLine(isMajor?tkMajor:tk,x,isMajor?12:25-6,x,25);
            if(isMajor)
                TextRenderer.DrawText(g,RulerLabel(t,major),Theme.CaptionFont,new Point((int)x+3,0),Theme.Dim,TextFormatFlags.NoPadding);
        }

        // ----- corsia VIDEO
        double st=0;
        // Clips sit back to back, so each start is the running sum of the previous durations; st
        // is advanced before the off-screen test so skipped clips still count.
        for(int i=0;i<clips.Count;i++){
            Clip c=clips[i];
            double x0=TimeToX(st), x1=TimeToX(st+c.Dur);
            st+=c.Dur;
            if(x1<GutterWidth || x0>W) continue;
            // The -1 leaves a one-pixel seam between neighbours; a width of at least 2 keeps very
            // short clips visible.
            int rx=(int)Math.Round(x0), rw=Math.Max(2,(int)Math.Round(x1)-rx-1);
            bool sel=(app.Sel==i);
            var r=new Rectangle(rx,VTop,rw,VideoHeight);
            using(var b=new SolidBrush(Theme.VideoC)) g.FillRectangle(b,r);

            // miniature dalla banda
            var save=g.Save();
            g.SetClip(r,System.Drawing.Drawing2D.CombineMode.Intersect);
            Strip strip=app.GetStrip(c.File);
            if(strip!=null && strip.Frames.Length>0){
                Image thumb=strip.Frames[0];
                // Tile width follows the first frame's aspect ratio at lane height, with a minimum
                // of 20 px; a 16:9 frame gives 56*16/9 ≈ 99 px.
                int tw=Math.Max(20,(int)(VideoHeight*(double)thumb.Width/thumb.Height));
                for(int x=0;x<rw;x+=tw){
                    if(rx+x+tw<GutterWidth) continue;
                    if(rx+x>W) break;
                    // Picks the strip frame nearest the source time under the tile's centre (From
                    // plus the pixel offset in seconds), clamped to the strip's bounds.
                    double srcT=c.From+(x+tw/2.0)/PixelsPerSecond;
                    int j=Math.Max(0,Math.Min(strip.Frames.Length-1,(int)Math.Round(srcT/strip.Step)));
                    g.DrawImage(strip.Frames[j],new Rectangle(rx+x,VTop,tw,VideoHeight));
                }
            }
            using(var dim=new SolidBrush(Color.FromArgb(150,8,10,14))) g.FillRectangle(dim,rx,VTop,rw,17);
            // The caption shows the 1-based clip number, file name and duration, plus a speed
            // badge when Sped is set and a zoom badge above ×1.001, formatted with the invariant
            // culture.
            TextRenderer.DrawText(g,(i+1)+"  "+Path.GetFileName(c.File)+"   "+FfmpegRunner.FormatTimecode(c.Dur)
                +(c.Sped? "   ⏩ ×"+c.Speed.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture):"")
                +(c.Zoom>1.001? "   ×"+c.Zoom.ToString("0.0",System.Globalization.CultureInfo.InvariantCulture):""),
                Theme.CaptionFont,new Rectangle(rx+5,VTop+1,rw-8,16),Color.White,
                TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            g.Restore(save);

            // corsia audio + taglio audio + onde
            using(var tint=new SolidBrush(Color.FromArgb(45,Theme.AudioC))) g.FillRectangle(tint,rx,ATop,rw,AudioHeight);
            Media vin=FfmpegRunner.Cached(c.File);
            // The audio bar spans AudioTrimIn to AOut seconds from the clip's left edge, with its
            // right side capped at the clip's right edge and a width of at least 2.
            int fx1=rx+(int)Math.Round(c.AudioTrimIn*PixelsPerSecond), fx2=Math.Min(rx+rw,rx+(int)Math.Round(c.AOut*PixelsPerSecond));
            var ra=new Rectangle(fx1,ATop,Math.Max(2,fx2-fx1),AudioHeight);
            if(c.NoAudio)
                TextRenderer.DrawText(g,"audio separato (corsia AUDIO 2)",Theme.CaptionFont,new Rectangle(rx+6,ATop,Math.Max(0,rw-8),AudioHeight),Theme.BackgroundLight,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            else{
                using(var ab=new SolidBrush(Theme.AudioC)) g.FillRectangle(ab,ra);
                // The waveform is also drawn when no media info is cached yet (vin is null); it
                // starts at source time From+AudioTrimIn and is dimmed when the volume is about
                // zero.
                if(vin==null || vin.HasAudio)
                    DrawWave(g,app.GetWave(c.File),ra,c.From+c.AudioTrimIn,1.0,c.Volume<=0.001?Theme.Dim:Color.FromArgb(110,220,170),GutterWidth,W);
            }

            // dissolvenze sovrapposte
            DrawFx(g,c,rx,rw,ra,sel);

            // The selection adds a 2 px outline and 5 px grips on both video edges, and 4 px grips
            // on the trimmed audio bar unless the audio is detached.
            if(sel){
                using(var selp=new Pen(Theme.Sel,2)){ g.DrawRectangle(selp,rx+1,VTop+1,rw-2,VideoHeight-2);
                    if(!c.NoAudio) g.DrawRectangle(selp,ra.Left+1,ATop+1,ra.Width-2,AudioHeight-2); }
                using(var h=new SolidBrush(Theme.Sel)){ g.FillRectangle(h,rx,VTop,5,VideoHeight); g.FillRectangle(h,rx+rw-5,VTop,5,VideoHeight);
                    if(!c.NoAudio){ g.FillRectangle(h,ra.Left,ATop,4,AudioHeight); g.FillRectangle(h,ra.Right-4,ATop,4,AudioHeight); } }
            } else
                using(var sep=new Pen(Color.FromArgb(10,12,16))){ g.DrawRectangle(sep,rx,VTop,rw-1,VideoHeight-1); if(!c.NoAudio) g.DrawRectangle(sep,ra.Left,ATop,ra.Width-1,AudioHeight-1); }
        }
        if(clips.Count==0)
            TextRenderer.DrawText(g,"Trascina qui i video  oppure  premi  ＋ Importa",Theme.BodyFont,new Rectangle(GutterWidth+10,VTop,W-GutterWidth-20,VideoHeight+AudioHeight),Theme.Dim,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);

        // ----- corsia IMMAGINI FISSE
        if (app.OClips.Count==0)
            TextRenderer.DrawText(g,"immagini sopra il video: premi ＋ Immagine, oppure trascina qui un PNG trasparente",Theme.CaptionFont,new Rectangle(GutterWidth+10,OTop,W-GutterWidth-20,OverlayHeight),Theme.BackgroundLight,TextFormatFlags.VerticalCenter);
        // Images are drawn in list order, so later ones cover earlier ones; HitO searches from the
        // end to match that.
        foreach (var o in app.OClips) {
            int ox0=(int)Math.Round(TimeToX(o.Start)), ox1=(int)Math.Round(TimeToX(o.End));
            if (ox1<GutterWidth || ox0>W) continue;
            var r=new Rectangle(ox0,OTop,Math.Max(3,ox1-ox0-1),OverlayHeight);
            // Selection is compared by list position, the same index HitO reports.
            bool sel = (app.OverlaySel==app.OClips.IndexOf(o));
            using(var b=new SolidBrush(Color.FromArgb(104,62,132))) g.FillRectangle(b,r);
            int rtx=r.Left+5;
            Image th=app.GetOvThumb(o.File);
            if(th!=null){ var sv=g.Save(); g.SetClip(r,System.Drawing.Drawing2D.CombineMode.Intersect);
                g.DrawImage(th,rtx,r.Top+4,th.Width,th.Height); g.Restore(sv); rtx+=th.Width+6; }
            // The name and duration are written only when more than 12 px remain after the
            // thumbnail.
            if(r.Right-rtx>12)
                TextRenderer.DrawText(g,Path.GetFileName(o.File)+"   "+FfmpegRunner.FormatTimecode(o.Duration)+(o.Follow && o.HasTrack?"   ◉ segue":""),Theme.CaptionFont,
                    new Rectangle(rtx,r.Top,r.Right-rtx-4,OverlayHeight),Color.White,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
            // Diamonds mark keys at o.Start+ky.Time, only inside the visible bar; blue when the
            // key has an image and HasQ is false, gold otherwise.
            if (o.HasKeys) foreach (var ky in o.Keys) {
                double hxx=TimeToX(o.Start+ky.Time);
                if(hxx<r.Left || hxx>r.Right) continue;
                var diam=new PointF[]{new PointF((float)hxx,r.Bottom-12),new PointF((float)hxx+5,r.Bottom-7),new PointF((float)hxx,r.Bottom-2),new PointF((float)hxx-5,r.Bottom-7)};
                g.FillPolygon(ky.Img!=null && !ky.HasQ? Brushes.DeepSkyBlue : Brushes.Gold, diam);
                g.DrawPolygon(Pens.Black, diam);
            }
            if (sel) { using(var selp=new Pen(Theme.Sel,2)) g.DrawRectangle(selp,r.Left+1,r.Top+1,r.Width-2,r.Height-2);
                using(var h=new SolidBrush(Theme.Sel)){ g.FillRectangle(h,r.Left,r.Top,4,OverlayHeight); g.FillRectangle(h,r.Right-4,r.Top,4,OverlayHeight); } }
            else using(var sp=new Pen(Color.FromArgb(10,12,16))) g.DrawRectangle(sp,r.Left,r.Top,r.Width-1,OverlayHeight-1);
        }

        // transizioni (tra i clip video)
        double tt=0;
        // tt is the start of clip i, which is its boundary with clip i-1. The mark width is
        // TransIn capped at 90% of the shorter neighbour; e.g. 1 s between clips of 4 s and 0.8 s
        // gives 0.72 s, 43 px at 60 px/s.
        for(int i=0;i<clips.Count;i++){
            if(i>0 && clips[i].TransIn>.05){
                double d=Math.Min(clips[i].TransIn, 0.9*Math.Min(clips[i-1].Dur,clips[i].Dur));
                float xx=(float)TimeToX(tt), half=(float)(d*PixelsPerSecond/2);
                using(var b=new SolidBrush(Color.FromArgb(85,255,255,255))) g.FillRectangle(b,xx-half,VTop,2*half,VideoHeight);
                using(var p=new Pen(Color.FromArgb(220,255,255,255),1.5f)){ g.DrawLine(p,xx-half,VTop+VideoHeight-1,xx+half,VTop+1); g.DrawLine(p,xx-half,VTop+1,xx+half,VTop+VideoHeight-1); }
            }
            tt+=clips[i].Dur;
        }

        // ----- corsia AUDIO 2 (offset indipendente)
        int edge=(int)Math.Round(TimeToX(app.Total));
        // Each free lane shows its hint only while it holds no clip; lane 3 draws on AUDIO 3 and
        // every other Lane value on AUDIO 2.
        if(!app.AClips.Any(q=>q.Lane!=3))
            TextRenderer.DrawText(g,"audio separato: usa \"Separa audio\" nel pannello a destra, oppure trascina qui un file audio",Theme.CaptionFont,
                new Rectangle(GutterWidth+10,A2Top,W-GutterWidth-20,Audio2Height),Theme.BackgroundLight,TextFormatFlags.VerticalCenter);
        if(!app.AClips.Any(q=>q.Lane==3))
            TextRenderer.DrawText(g,"musica o altro audio: trascina qui un file audio (dalla libreria o da Esplora risorse) oppure usa \"Aggiungi audio...\" a destra",Theme.CaptionFont,
                new Rectangle(GutterWidth+10,A3Top,W-GutterWidth-20,Audio3Height),Theme.BackgroundLight,TextFormatFlags.VerticalCenter);
        for(int k=0;k<app.AClips.Count;k++){
            AClip a=app.AClips[k];
            Rectangle r=ARect(a);
            if(r.Right<GutterWidth || r.Left>W) continue;
            bool sel=(app.AudioSel==k);
            int ty=LaneTop(a);
            bool mus=a.Lane==3;
            // Both free lanes use Audio2Height as their height, which equals Audio3Height in the
            // constants.
            using(var b=new SolidBrush(mus?Theme.MusicC:Color.FromArgb(30,88,104))) g.FillRectangle(b,r);
            DrawWave(g,app.GetWave(a.File),r,a.From,1.0,mus?Color.FromArgb(180,160,240):Color.FromArgb(120,214,230),GutterWidth,W);
            if(edge<r.Right){ using(var d=new SolidBrush(Color.FromArgb(120,Theme.Lane))) g.FillRectangle(d,Math.Max(r.Left,edge),ty,r.Right-Math.Max(r.Left,edge),Audio2Height); }
            TextRenderer.DrawText(g,Path.GetFileName(a.File),Theme.CaptionFont,new Rectangle(r.Left+6,ty,Math.Max(0,r.Width-8),14),Color.White,TextFormatFlags.EndEllipsis|TextFormatFlags.NoPadding);
            DrawAFx(g,a,r,sel);
            using(var p=new Pen(sel?Theme.Sel:Color.FromArgb(10,12,16),sel?2f:1f)) g.DrawRectangle(p,r.Left,ty,r.Width-1,Audio2Height-1);
            if(sel) using(var h=new SolidBrush(Theme.Sel)){ g.FillRectangle(h,r.Left,ty,4,Audio2Height); g.FillRectangle(h,r.Right-4,ty,4,Audio2Height); }
        }

        // guida di inserimento e clip trascinato
        int slot=(mode==Move && moved)?insIndex:dropIndex;
        // The guide sits at the end of the first slot clips and spans the video and clip-audio
        // lanes.
        if(slot>=0){ double slotT=0; for(int i=0;i<slot && i<clips.Count;i++) slotT+=clips[i].Dur; using(var b=new SolidBrush(Theme.Accent)) g.FillRectangle(b,(int)TimeToX(slotT)-2,VTop-4,4,VideoHeight+AudioHeight+8); }
        // The ghost follows the cursor minus grabOff, the grip offset in seconds, so the clip
        // keeps the spot where it was grabbed; its width is the clip duration, at least 4 px.
        if(mode==Move && moved && hitIdx>=0 && hitIdx<clips.Count){
            var dc=clips[hitIdx]; int rx=(int)(mouseX-grabOff*PixelsPerSecond), rw=Math.Max(4,(int)(dc.Dur*PixelsPerSecond));
            using(var b=new SolidBrush(Color.FromArgb(120,Theme.Accent))) g.FillRectangle(b,rx,VTop,rw,VideoHeight+AudioHeight);
            using(var p=new Pen(Theme.Accent,2)) g.DrawRectangle(p,rx,VTop,rw,VideoHeight+AudioHeight);
        }

        // playhead
        float phx=(float)TimeToX(app.Playhead);
        // The playhead line stops above the scrollbar strip; the pentagon head sits on the ruler.
        if(phx>=GutterWidth-1 && phx<=W){
            using(var p=new Pen(Theme.Red,1.5f)) g.DrawLine(p,phx,0,phx,H-ScrollbarHeight-1);
            using(var b=new SolidBrush(Theme.Red)) g.FillPolygon(b,new[]{new PointF(phx-7,0),new PointF(phx+7,0),new PointF(phx+7,9),new PointF(phx,17),new PointF(phx-7,9)});
        }

        // gutter (sopra tutto)
        g.ResetClip();
        using(var b=new SolidBrush(Theme.BackgroundDark)) g.FillRectangle(b,0,0,GutterWidth,H);
        using(var p=new Pen(Theme.Line)) g.DrawLine(p,GutterWidth-1,0,GutterWidth-1,H);
        DrawLabel(g,"IMMAGINI",OTop,OverlayHeight); DrawLabel(g,"VIDEO",VTop,VideoHeight); DrawLabel(g,"AUDIO",ATop,AudioHeight); DrawLabel(g,"AUDIO 2",A2Top,Audio2Height);  DrawLabel(g,"AUDIO 3",A3Top,Audio3Height);

        // mini barra di scorrimento orizzontale
        double me=MaxScroll;
        if(me>0){
            // The thumb width is the view width times its share of the whole scrollable length, at
            // least 30 px; e.g. a view of 800 and MaxScroll of 800 give a 400 px thumb that
            // travels over the remaining 400 px.
            double th=Math.Max(30,ViewW*ViewW/(ViewW+me));
            double px=GutterWidth+ScrollX/me*(ViewW-th);
            using(var b=new SolidBrush(Theme.BackgroundLight)) g.FillRectangle(b,(int)px,H-ScrollbarHeight,(int)th,ScrollbarHeight-3);
        }
    }

    /// Dissolvenze sovrapposte: triangoli e maniglie sul clip selezionato, curva del volume.
    private void DrawFx(Graphics g,Clip c,int rx,int rw,Rectangle ra,bool sel){
        using(var fade=new SolidBrush(Color.FromArgb(130,0,0,0))){
            if(c.VFadeIn>.001){ float w=(float)(c.VFadeIn*PixelsPerSecond); g.FillPolygon(fade,new[]{new PointF(rx,VTop),new PointF(rx,VTop+VideoHeight),new PointF(rx+w,VTop+VideoHeight)}); }
            if(c.VFadeOut>.001){ float w=(float)(c.VFadeOut*PixelsPerSecond); g.FillPolygon(fade,new[]{new PointF(rx+rw,VTop),new PointF(rx+rw,VTop+VideoHeight),new PointF(rx+rw-w,VTop+VideoHeight)}); }
            if(c.AFadeIn>.001 && !c.NoAudio){ float w=(float)(c.AFadeIn*PixelsPerSecond); g.FillPolygon(fade,new[]{new PointF(ra.Left,ATop+3),new PointF(ra.Left+w,ATop+3),new PointF(ra.Left,ATop+AudioHeight-3)}); }
            if(c.AFadeOut>.001 && !c.NoAudio){ float w=(float)(c.AFadeOut*PixelsPerSecond); g.FillPolygon(fade,new[]{new PointF(ra.Right,ATop+3),new PointF(ra.Right-w,ATop+3),new PointF(ra.Right,ATop+AudioHeight-3)}); }
        }
        // Anti-aliasing is switched on only for the curve and handles and restored at the end,
        // because the rest of OnPaint draws with SmoothingMode.None.
        var sm=g.SmoothingMode; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // curva del volume (solo sull'audio visibile)
        if(!c.NoAudio){
        double a0=c.AudioTrimIn, b0=c.AOut;
        var pts=new List<PointF>();
        // The curve runs over the trimmed audio only: its endpoints use c.Gain at the trim-in and
        // trim-out source times, and envelope points, stored in source time, are kept only when
        // strictly inside that range.
        pts.Add(new PointF(ra.Left,(float)GainToY(c.Gain(c.From+a0))));
        foreach(EnvelopePoint p in c.Envelope){
            double lx=p.Time-c.From;
            // Interior points are placed at Volume*Gain on the same 0–2 scale that HitFx and the
            // FxDrag mode use.
            if(lx>a0 && lx<b0) pts.Add(new PointF((float)(rx+lx*PixelsPerSecond),(float)GainToY(c.Volume*p.Gain)));
        }
        pts.Add(new PointF(ra.Right,(float)GainToY(c.Gain(c.From+b0))));
        using(var curve=new Pen(Color.FromArgb(sel||c.Envelope.Count>0?255:150,255,214,80),1.3f))
            g.DrawLines(curve,pts.ToArray());
        // The first and last entries are the synthetic range ends, so only real envelope points
        // get a dot.
        for(int i=1;i<pts.Count-1;i++){
            using(var b=new SolidBrush(Color.White)) g.FillEllipse(b,pts[i].X-4,pts[i].Y-4,8,8);
            using(var p=new Pen(Color.FromArgb(255,214,80),1.5f)) g.DrawEllipse(p,pts[i].X-4,pts[i].Y-4,8,8);
        }}
        // Fade handles appear only on a selected clip wider than 30 px, at the same positions
        // HitFx tests, so any move here must be matched there.
        if(sel && rw>30){ Action<double,double> hd=delegate(double hx,double hy){ using(var b=new SolidBrush(Color.White)) g.FillRectangle(b,(float)hx-4,(float)hy-4,8,8); using(var p=new Pen(Theme.Sel,1.5f)) g.DrawRectangle(p,(float)hx-4,(float)hy-4,8,8); };
            hd(rx+c.VFadeIn*PixelsPerSecond,VTop+VideoHeight-6); hd(rx+rw-c.VFadeOut*PixelsPerSecond,VTop+VideoHeight-6);
            if(!c.NoAudio){ hd(ra.Left+c.AFadeIn*PixelsPerSecond,ATop+5); hd(ra.Right-c.AFadeOut*PixelsPerSecond,ATop+5); } }
        g.SmoothingMode=sm;
    }

    private void DrawLabel(Graphics g,string s,int top,int h){
        TextRenderer.DrawText(g,s,Theme.CaptionFontBold,new Rectangle(8,top,GutterWidth-12,h),Theme.Dim,TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Samples are read at 25 per second of source. Each pixel column takes the peak of the samples
    /// it covers, shapes it with pk^0.6 and scales it by vol, capped at 1.6 (callers here pass
    /// 1.0). E.g. a peak of 0.5 in a 46 px lane gives 0.66×21 ≈ 13 px each side of the middle.
    /// </summary>
    private void DrawWave(Graphics g,Wave w,Rectangle r,double srcFrom,double vol,Color col,int clipL,int clipR){
        if(w==null || w.Samples.Length==0) return;
        int midY=r.Top+r.Height/2, amp=r.Height/2-2;
        int x0=Math.Max(r.Left,clipL), x1=Math.Min(r.Right,clipR);
        using(var p=new Pen(col)){
            for(int x=x0;x<x1;x++){
                double ta=srcFrom+(x-r.Left)/PixelsPerSecond;
                // pb reaches the sample under the next column, so at low zoom a column covers
                // several samples and no peaks are skipped; the loop stops where the source data
                // ends.
                int pa=(int)(ta*25), pb=Math.Max(pa,(int)((ta+1.0/PixelsPerSecond)*25));
                if(pa>=w.Samples.Length) break;
                pb=Math.Min(pb,w.Samples.Length-1);
                float pk=0; for(int k=pa;k<=pb;k++) if(w.Samples[k]>pk) pk=w.Samples[k];
                double level=Math.Min(1,Math.Pow(pk,0.6)*Math.Min(vol,1.6));
                int y0=Math.Max(1,(int)(level*amp));
                g.DrawLine(p,x,midY-y0,x,midY+y0);
            }
        }
    }

    // -------------------------------------------------------------- MOUSE
    const int None=0,Playhead=1,TrimIn=2,TrimOut=3,Move=4,Scrollbar=5,Pan=6;
    const int Fx=7,FxDrag=10,AMove=11,ATrimL=12,ATrimR=13,AFxMove=14,APtDrag=15;
    const int OMoveOv=16,OLeft=17,ORight=18;                 // imm.: sposta, taglia inizio, cambia durata
    /// <summary>
    /// Values captured on mouse down; moves compute from these originals plus the total delta
    /// rather than adding up per-event steps.
    /// </summary>
    private int mode=None, hitIdx, downX, mouseX;
    private double grabOff, origFrom, origTo, panStart;
    private int fxKind,ptIdx;                    // 1-4 maniglie delle dissolvenze; 6-7 bordi dell'audio
    private double fxOrig;
    private int aIdx;
    private double aOrigStart,aOrigFrom,aOrigTo,aGrab;
    private int oIdx;
    private double oOrigStart,oOrigDur,oGrab;
    private ContextMenuStrip menu;
    /// <summary>
    /// before is the app.Snap() snapshot taken on press and handed to EndTrim on release; moved
    /// separates a click from a drag once the threshold is passed.
    /// </summary>
    private string before; private bool moved;

    /// <summary>
    /// A single menu instance is reused and rebuilt each time; t is the clip time under the
    /// right-click, captured for the split.
    /// </summary>
    private void ShowMenuA(Point pt,double t){
        if(menu==null) menu=new ContextMenuStrip();
        menu.Items.Clear();
        menu.Items.Add("Dividi qui",null,delegate{ app.SplitAudioAt(t); });
        menu.Items.Add("Duplica",null,delegate{ app.DuplicateSel(); });
        menu.Items.Add("Elimina",null,delegate{ app.DeleteSel(); });
        menu.Show(this,pt);
    }

    /// Immagini fisse: stesso schema dei clip (spostare, allungare, tagliare).
    private int HitO(int x,int y,out int idx){
        idx=-1;
        if(y<OTop || y>=OTop+OverlayHeight) return None;
        for(int i=app.OClips.Count-1;i>=0;i--){
            OClip o=app.OClips[i];
            double xa=TimeToX(o.Start), xb=TimeToX(o.End);
            if(x<xa-4 || x>xb+4) continue;
            idx=i;
            if(Math.Abs(x-xa)<=6) return OLeft;
            if(Math.Abs(x-xb)<=6) return ORight;
            if(x>xa && x<xb) return OMoveOv;
        }
        idx=-1; return None;
    }
    private void ShowMenuO(Point pt){
        if(menu==null) menu=new ContextMenuStrip();
        menu.Items.Clear();
        menu.Items.Add("Duplica",null,delegate{ app.DuplicateSel(); });
        menu.Items.Add("Rimuovi inseguimento",null,delegate{ app.RemoveTrackSel(); });
        menu.Items.Add("Elimina",null,delegate{ app.DeleteSel(); });
        menu.Show(this,pt);
    }

    private void ShowMenu(Point pt,double t){
        if(menu==null) menu=new ContextMenuStrip();
        menu.Items.Clear();
        menu.Items.Add("Dividi qui (audio e video)",null,delegate{ app.SplitAt(t); });
        menu.Items.Add("Separa / ripristina audio",null,delegate{ app.ToggleDetach(); });
        menu.Items.Add("Dissolvenza con il clip precedente (sì/no)",null,delegate{ app.ToggleTransition(); });
        menu.Items.Add("Velocità del clip… (accelera / rallenta)",null,delegate{ app.SpeedClicked(); });
        menu.Items.Add("Duplica",null,delegate{ app.DuplicateSel(); });
        menu.Items.Add("Azzera audio (taglio, punti, dissolvenze)",null,delegate{ app.ResetAudioSel(); });
        menu.Items.Add("Elimina",null,delegate{ app.DeleteSel(); });
        menu.Show(this,pt);
    }

    /// <summary>
    /// Focus is taken before the Busy check, so a click while busy still focuses the timeline but
    /// changes nothing.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){
        Focus();
        if(app.Busy){ return; }
        mouseX=e.X;
        if(e.Button==MouseButtons.Middle){ mode=Pan; downX=e.X; panStart=ScrollX; return; }
        // Right-click priority: free audio (a hit on an envelope point deletes it, otherwise
        // menu), then images, then a clip volume point (deleted), then the clip menu.
        if(e.Button==MouseButtons.Right){
            if(e.X<GutterWidth) return;                          // gutter: nessuna azione
            int xi,xp;
            int fh=HitFx(e.X,e.Y,out xi,out xp);
            int ai,ap2, tha=HitA(e.X,e.Y,out ai,out ap2);
            if(tha==3) app.DeleteAPoint(ai,ap2);
            else if(tha!=None){ app.SelectA(ai); ShowMenuA(e.Location,XToTime(e.X)); }
            else{ int oi; if(HitO(e.X,e.Y,out oi)!=None){ app.SelectO(oi); ShowMenuO(e.Location); }
              else if(fh==5) app.DeletePoint(xi,xp);
              else{ int ci,ce; if(HitClip(e.X,e.Y,out ci,out ce)){ app.SelectClip(ci); ShowMenu(e.Location,XToTime(e.X)); } }
            }
            return;
        }
        if(e.Button!=MouseButtons.Left) return;
        // The scrollbar strip is tested before the gutter, so it can be grabbed across the full
        // width.
        if(OnScrollbar(e.Y)){ mode=Scrollbar; downX=e.X; panStart=ScrollX; return; }
        if(e.X<GutterWidth) return;                               // gutter sinistro: non fa nulla
        // The ruler band above the image lane scrubs the playhead.
        if(e.Y<OTop-2){ mode=Playhead; app.SetPlayhead(XToTime(e.X)); return; }  // righello: riposiziona la testina
        int oidx; int oh=HitO(e.X,e.Y,out oidx);
        if(oh!=None){
            app.SelectO(oidx); oIdx=oidx; downX=e.X; before=app.Snap();
            OClip o=app.OClips[oidx]; oOrigStart=o.Start; oOrigDur=o.Duration;
            moved=false; mode=(oh==OMoveOv?OMoveOv:(oh==OLeft?OLeft:ORight));
            oGrab=XToTime(e.X)-o.Start;
            Invalidate(); return;
        }
        int aidx,ah2;
        int aHit=HitA(e.X,e.Y,out aidx,out ah2);
        if(aHit!=None){
            app.SelectA(aidx); aIdx=aidx; downX=e.X; before=app.Snap();
            AClip a=app.AClips[aidx]; aOrigStart=a.Start; aOrigFrom=a.From; aOrigTo=a.To;
            moved=false;
            // HitA codes: 1–2 fade handles, 3 envelope point, 4–5 edges, 6 on the volume curve, 7
            // body.
            if(aHit==1||aHit==2){ mode=AFxMove; fxKind=aHit; fxOrig=(aHit==1?a.FadeIn:a.FadeOut); }
            else if(aHit==3){ ptIdx=ah2; mode=APtDrag; }
            else if(aHit==4) mode=ATrimL;
            else if(aHit==5) mode=ATrimR;
            else if(aHit==6){                              // aggiungi punto
                // Converts the click to source time, inserts at the sorted position with the gain
                // the envelope already has there so the curve keeps its shape, then drags the new
                // point at once.
                double sa=a.From+XToTime(e.X)-a.Start; int k=0;
                while(k<a.Envelope.Count && a.Envelope[k].Time<sa) k++;
                a.Envelope.Insert(k,new EnvelopePoint{Time=sa,Gain=a.Env(sa)});
                ptIdx=k; mode=APtDrag; app.FxLive();
            } else { mode=AMove; aGrab=XToTime(e.X)-a.Start; }
            Invalidate(); return;
        }
        int fi,fp;
        int fHit=HitFx(e.X,e.Y,out fi,out fp);
        if(fHit!=None){
            app.SelectClip(fi); hitIdx=fi; downX=e.X; before=app.Snap();
            Clip c=app.Clips[fi];
            if(fHit==5){ ptIdx=fp; mode=FxDrag; }
            else if(fHit==8){                         // aggiungi punto sulla curva del volume
                // Same insertion for a video clip's audio, with the clip's timeline start from
                // ClipStart.
                double sx=c.From+XToTime(e.X)-app.ClipStart(fi); int k=0;
                while(k<c.Envelope.Count && c.Envelope[k].Time<sx) k++;
                c.Envelope.Insert(k,new EnvelopePoint{Time=sx,Gain=c.Env(sx)}); ptIdx=k; mode=FxDrag; app.FxLive();
            } else { mode=Fx; fxKind=fHit;
                // fxOrig keeps the value the handle moves: the fade length for 1–4, the audio
                // trim-in for 6 and AOut for 7.
                fxOrig=fHit==1?c.VFadeIn:fHit==2?c.VFadeOut:fHit==3?c.AFadeIn:fHit==4?c.AFadeOut:fHit==6?c.AudioTrimIn:c.AOut; }
            Invalidate(); return;
        }
        int i,edge;
        // A click on empty lane space clears the selection and scrubs.
        if(!HitClip(e.X,e.Y,out i,out edge)){
            app.Deselect(); mode=Playhead; app.SetPlayhead(XToTime(e.X)); Invalidate(); return;
        }
        app.SelectClip(i); hitIdx=i; downX=e.X; moved=false;
        Clip cg=app.Clips[i]; origFrom=cg.From; origTo=cg.To;
        double cs=app.ClipStart(i); grabOff=XToTime(e.X)-cs;
        // Edge grips trim only in the video lane; pressing a clip's audio edge moves the clip.
        // Move also puts the playhead inside the clip, 0.01 s before its end at most.
        if(e.Y<ATop && edge==1){ mode=TrimIn; before=app.Snap(); }
        else if(e.Y<ATop && edge==2){ mode=TrimOut; before=app.Snap(); }
        else { mode=Move; app.SetPlayhead(Theme.Clamp(XToTime(e.X),cs,cs+cg.Dur-0.01)); }
        Invalidate();
    }

    /// <summary>
    /// The grip is at most 8 px and at most a third of the clip width; e.g. a 12 px clip has 4 px
    /// grips. edge is 1 for left, 2 for right and 0 in the middle.
    /// </summary>
    private bool HitClip(int x,int y,out int idx,out int edge){
        idx=-1; edge=0;
        if(y<VTop || y>=ATop+AudioHeight) return false;
        double t=0;
        for(int i=0;i<app.Clips.Count;i++){
            double x0=TimeToX(t), x1=TimeToX(t+app.Clips[i].Dur);
            t+=app.Clips[i].Dur;
            if(x>=x0 && x<x1){
                idx=i;
                double grip=Math.Min(8,(x1-x0)/3);
                if(x-x0<grip) edge=1; else if(x1-x<grip) edge=2;
                return true;
            }
        }
        return false;
    }

    private int LaneTop(AClip a)=>a.Lane==3?A3Top:A2Top;

    /// <summary>
    /// Only counts when there is something to scroll, so otherwise the bottom strip acts as lane
    /// space.
    /// </summary>
    private bool OnScrollbar(int y)=>y>=Height-ScrollbarHeight && MaxScroll>0;

    /// <summary>
    /// A 7 px box in each direction around a handle.
    /// </summary>
    private static bool Near(double x,double y,double px,double py)=>Math.Abs(x-px)<=7 && Math.Abs(y-py)<=7;

    /// <summary>
    /// Maps gain 0–2 into the audio lane with 4 px margins: gain 2 at y 132, gain 0 at y 170, gain
    /// 1 halfway at 151. YToGain is the inverse, clamped to 0–2.
    /// </summary>
    private double GainToY(double g)=>ATop+4+(AudioHeight-8)*(1-Theme.Clamp(g,0,2)/2);
    private double YToGain(double y)=>Theme.Clamp((1-(y-(ATop+4))/(AudioHeight-8))*2,0,2);

    /// 1-4 maniglie delle dissolvenze, 5 punto del volume, 6-7 bordi dell'audio, 8 curva del volume, 0 niente.
    private int HitFx(int x,int y,out int idx,out int pt){
        idx=-1; pt=-1;
        if(y<VTop || y>=ATop+AudioHeight) return None;
        double t=0;
        for(int i=0;i<app.Clips.Count;i++){
            Clip c=app.Clips[i];
            double x0=TimeToX(t), x1=TimeToX(t+c.Dur)-1; t+=c.Dur;
            if(x<x0-8 || x>x1+8) continue;
            bool selwide = (app.Sel==i && x1-x0>30);
            // In the video lane only the fade handles of a selected clip wider than 30 px count;
            // anything else moves on to the next clip, whose ±8 px range can overlap this one.
            if(y<ATop){
                if(selwide){
                    if(Near(x,y,x0+c.VFadeIn*PixelsPerSecond,VTop+VideoHeight-6)){ idx=i; return 1; }
                    if(Near(x,y,x1-c.VFadeOut*PixelsPerSecond,VTop+VideoHeight-6)){ idx=i; return 2; }
                }
            } else {
                // A detached clip has no targets in the audio lane.
                if(c.NoAudio) continue;
                double ax0=x0+c.AudioTrimIn*PixelsPerSecond, ax1=x0+c.AOut*PixelsPerSecond;
                if(selwide){
                    if(Near(x,y,ax0+c.AFadeIn*PixelsPerSecond,ATop+5)){ idx=i; return 3; }
                    if(Near(x,y,ax1-c.AFadeOut*PixelsPerSecond,ATop+5)){ idx=i; return 4; }
                }
                for(int k=0;k<c.Envelope.Count;k++){
                    double cx=c.Envelope[k].Time-c.From;
                    if(cx<c.AudioTrimIn || cx>c.AOut) continue;
                    // Points outside the trimmed audio are not hittable, matching what DrawFx
                    // shows.
                    if(Near(x,y,x0+cx*PixelsPerSecond,GainToY(c.Volume*c.Envelope[k].Gain))){ idx=i; pt=k; return 5; }
                }
                if(Math.Abs(x-ax0)<=6){ idx=i; return 6; }
                // Right of the cut the next clip's audio start wins; with none there the end is kept.
                if(Math.Abs(x-ax1)<=6){ idx=i; if(x<=x1) return 7; }
                // Within 5 px vertically of the volume curve, between the audio edges.
                if(x>ax0 && x<ax1 && Math.Abs(y-GainToY(c.Gain(c.From+(x-x0)/PixelsPerSecond)))<=5){ idx=i; return 8; }
            }
        }
        // idx is set here only when the cut-end test matched right of the clip and no later clip
        // claimed the spot, so the end grip is returned.
        return idx>=0 ? 7 : None;
    }

    /// <summary>
    /// Uses the same one-pixel seam and 3 px minimum width as the video clips.
    /// </summary>
    private Rectangle ARect(AClip a){
        int x0=(int)Math.Round(TimeToX(a.Start)), x1=(int)Math.Round(TimeToX(a.End));
        return new Rectangle(x0,LaneTop(a),Math.Max(3,x1-x0-1),Audio2Height);
    }
    /// <summary>
    /// Lane-parameter versions of GainToY and YToGain for the free audio lanes.
    /// </summary>
    private double GainToYL(double g,int top,int h)=>top+4+(h-8)*(1-Theme.Clamp(g,0,2)/2);
    private double YToGainL(double y,int top,int h)=>Theme.Clamp((1-(y-(top+4))/(h-8))*2,0,2);

    /// <summary>
    /// Like DrawFx but over the whole clip: the curve runs from Gain(From) to Gain(To), and
    /// envelope points are drawn when their offset from From lies strictly inside 0 and Dur.
    /// </summary>
    private void DrawAFx(Graphics g,AClip a,Rectangle r,bool sel){
        int top=LaneTop(a);
        using(var fade=new SolidBrush(Color.FromArgb(130,0,0,0))){
            if(a.FadeIn>.001){ float w=(float)(a.FadeIn*PixelsPerSecond); g.FillPolygon(fade,new[]{new PointF(r.Left,top+3),new PointF(r.Left+w,top+3),new PointF(r.Left,top+Audio2Height-3)}); }
            if(a.FadeOut>.001){ float w=(float)(a.FadeOut*PixelsPerSecond); g.FillPolygon(fade,new[]{new PointF(r.Right,top+3),new PointF(r.Right-w,top+3),new PointF(r.Right,top+Audio2Height-3)}); }
        }
        var pts=new List<PointF>();
        pts.Add(new PointF(r.Left,(float)GainToYL(a.Gain(a.From),top,Audio2Height)));
        foreach(EnvelopePoint p in a.Envelope){
            double lx=p.Time-a.From;
            if(lx>0 && lx<a.Dur) pts.Add(new PointF((float)(r.Left+lx*PixelsPerSecond),(float)GainToYL(a.Volume*p.Gain,top,Audio2Height)));
        }
        pts.Add(new PointF(r.Right,(float)GainToYL(a.Gain(a.To),top,Audio2Height)));
        var sm=g.SmoothingMode; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using(var curve=new Pen(Color.FromArgb(sel||a.Envelope.Count>0?255:150,255,214,80),1.3f))
            g.DrawLines(curve,pts.ToArray());
        for(int i=1;i<pts.Count-1;i++){
            using(var b=new SolidBrush(Color.White)) g.FillEllipse(b,pts[i].X-4,pts[i].Y-4,8,8);
            using(var p=new Pen(Color.FromArgb(255,214,80),1.5f)) g.DrawEllipse(p,pts[i].X-4,pts[i].Y-4,8,8);
        }
        if(sel && r.Width>30){ Action<double,double> hd=delegate(double hx,double hy){ using(var b=new SolidBrush(Color.White)) g.FillRectangle(b,(float)hx-4,(float)hy-4,8,8); using(var p=new Pen(Theme.Sel,1.5f)) g.DrawRectangle(p,(float)hx-4,(float)hy-4,8,8); };
            hd(r.Left+a.FadeIn*PixelsPerSecond,top+5); hd(r.Right-a.FadeOut*PixelsPerSecond,top+5); }
        g.SmoothingMode=sm;
    }

    /// <summary>
    /// Searches from the last clip so the one drawn on top wins, and only clips whose lane contains
    /// y. Codes: 1–2 fade handles of a selected clip wider than 30 px, 3 point, 4–5 edges, 6 curve,
    /// 7 body.
    /// </summary>
    private int HitA(int x,int y,out int idx,out int pt){
        idx=-1; pt=-1;
        if(y<A2Top || y>=A3Top+Audio3Height) return None;
        for(int i=app.AClips.Count-1;i>=0;i--){
            AClip a=app.AClips[i];
            int ty=LaneTop(a);
            if(y<ty || y>=ty+Audio2Height) continue;
            Rectangle r=ARect(a);
            if(x<r.Left-8 || x>r.Right+8) continue;
            bool selwide=(app.AudioSel==i) && r.Width>30;
            if(selwide){
                if(Near(x,y,r.Left+a.FadeIn*PixelsPerSecond,ty+5)){ idx=i; return 1; }
                if(Near(x,y,r.Right-a.FadeOut*PixelsPerSecond,ty+5)){ idx=i; return 2; }
            }
            for(int k=0;k<a.Envelope.Count;k++){
                double ax=a.Envelope[k].Time-a.From;
                if(ax<0 || ax>a.Dur) continue;
                if(Near(x,y,r.Left+ax*PixelsPerSecond,GainToYL(a.Volume*a.Envelope[k].Gain,ty,Audio2Height))){ idx=i; pt=k; return 3; }
            }
            if(Math.Abs(x-r.Left)<=6){ idx=i; return 4; }
            if(Math.Abs(x-r.Right)<=6){ idx=i; return 5; }
            if(x>r.Left && x<r.Right){
                idx=i;
                // 6 when within 5 px of the volume curve at that x, otherwise 7.
                return Math.Abs(y-GainToYL(a.Gain(a.From+(x-r.Left)/PixelsPerSecond),ty,Audio2Height))<=5 ? 6 : 7;
            }
        }
        return None;
    }

    /// Magnete: i bordi del clip trascinato si agganciano ai bordi dei clip, delle tracce audio e alla testina.
    private double SnapStart(double start,double dur,int skip){
        var marks=new List<double>{0,app.Playhead};
        double t=0; foreach(Clip q in app.Clips){ marks.Add(t); t+=q.Dur; marks.Add(t); }
        for(int k=0;k<app.AClips.Count;k++) if(k!=skip){ marks.Add(app.AClips[k].Start); marks.Add(app.AClips[k].End); }
        double best=start, th=8.0/PixelsPerSecond;
        foreach(double m in marks){
            double d=Math.Abs(start-m); if(d<th){ th=d; best=m; }
            double d2=Math.Abs(start+dur-m); if(d2<th){ th=d2; best=m-dur; }
        }
        return best;
    }

    /// <summary>
    /// While no drag is active, only the cursor changes, following the same priority as the mouse
    /// press.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){
        mouseX=e.X;
        if(mode==None){
            if(app.Busy) Cursor=Cursors.Default;
            else{ int oi; int oh=HitO(e.X,e.Y,out oi);
                if(oh!=None) Cursor=oh==OMoveOv?Cursors.SizeAll:Cursors.SizeWE;
                else{ int any,ph;
                    int ah=HitA(e.X,e.Y,out any,out ph);
                // Free audio: fade handles show a hand, a point or the curve SizeNS, an edge
                // SizeWE, the body SizeAll.
                if(ah!=None) Cursor=ah>2?(ah==3||ah==6?Cursors.SizeNS:(ah<=5?Cursors.SizeWE:Cursors.SizeAll)):Cursors.Hand;
                else{ int hit,pt; int hh=HitFx(e.X,e.Y,out hit,out pt);
                    if(hh>=1 && hh<=4) Cursor=Cursors.Hand;
                    else if(hh==5 || hh==8) Cursor=Cursors.SizeNS;
                    else if(hh==6 || hh==7) Cursor=Cursors.SizeWE;
                    else Cursor=(e.Y<ATop && HitClip(e.X,e.Y,out any,out ph) && ph!=0)?Cursors.SizeWE:Cursors.Default;
                  }
                }
              }
            return;
        }
        if(mode==Playhead){ app.SetPlayhead(XToTime(e.X)); EnsureEdge(e.X); }
        else if(mode==TrimIn || mode==TrimOut){
            Clip c=app.Clips[hitIdx];
            double dx=(e.X-downX)/PixelsPerSecond;
            // Without cached media, the source end is taken as an hour past the original out
            // point. Either trim keeps at least 0.2 s of clip.
            Media fin=FfmpegRunner.Cached(c.File); double srcDur=fin!=null? fin.Duration : origTo+3600;
            if(mode==TrimIn) c.From=Theme.Clamp(origFrom+dx,0,origTo-0.2);
            else c.To=Theme.Clamp(origTo+dx,origFrom+0.2,srcDur);
            app.TrimLive(hitIdx,mode==TrimIn); Invalidate();
        }
        else if(mode==Fx){
            Clip c=app.Clips[hitIdx];
            double dx=(e.X-downX)/PixelsPerSecond;
            // This is the clip's timeline length; video fades together never
            // exceed it.
            double clipDur=c.Dur;
            switch(fxKind){
                // Video fades together never exceed the clip, and audio fades together never
                // exceed the trimmed audio length AOut-AudioTrimIn.
                case 1: c.VFadeIn=Theme.Clamp(fxOrig+dx,0,clipDur-c.VFadeOut); break;
                case 2: c.VFadeOut=Theme.Clamp(fxOrig-dx,0,clipDur-c.VFadeIn); break;
                case 3: c.AFadeIn=Theme.Clamp(fxOrig+dx,0,c.AOut-c.AudioTrimIn-c.AFadeOut); break;
                case 4: c.AFadeOut=Theme.Clamp(fxOrig-dx,0,c.AOut-c.AudioTrimIn-c.AFadeIn); break;
                // The trim-in is stored as AFrom, an absolute source time From+na, and a value
                // within 0.001 of zero is stored as exactly 0; at least 0.1 s stays before AOut.
                case 6: { double na=Theme.Clamp(fxOrig+dx,0,c.AOut-0.1); c.AFrom=na<=0.001?0:c.From+na; } break;
                // Dragged to within 0.001 of the clip end, AudioTo is stored as 1e9; otherwise it
                // is the absolute source time From+nb.
                case 7: { double nb=Theme.Clamp(fxOrig+dx,c.AudioTrimIn+0.1,clipDur); c.AudioTo=nb>=clipDur-0.001?1e9:c.From+nb; } break;
            }
            app.FxLive(); Invalidate();
        }
        else if(mode==OMoveOv){
            if(Math.Abs(e.X-downX)>3) moved=true;
            // The image start is snapped to the marks (skip -1 excludes no audio clip) and never
            // goes below 0.
            if(moved){ OClip o=app.OClips[oIdx]; o.Start=Math.Max(0,SnapStart(XToTime(e.X)-oGrab,o.Duration,-1)); app.OvLive(o,true); Invalidate(); EnsureEdge(e.X); }
        }
        else if(mode==OLeft || mode==ORight){
            OClip o=app.OClips[oIdx]; double dx=(e.X-downX)/PixelsPerSecond;
            // The left trim keeps the end fixed; e.g. start 10, duration 4 and a 2 s drag left
            // give start 8, duration 6. At least 0.2 s always remains.
            if(mode==OLeft){ double ns=Theme.Clamp(oOrigStart+dx,0,oOrigStart+oOrigDur-0.2); o.Duration=oOrigDur-(ns-oOrigStart); o.Start=ns; app.OvLive(o,true); }
            else { o.Duration=Math.Max(0.2,oOrigDur+dx); app.OvLive(o,false); }
            Invalidate();
        }
        else if(mode==AMove){
            if(Math.Abs(e.X-downX)>3) moved=true;
            // The lane follows the cursor: above y 222 it is lane 2, otherwise lane 3, the same
            // split the drop handler uses.
            if(moved){ AClip a=app.AClips[aIdx]; a.Start=Math.Max(0,SnapStart(XToTime(e.X)-aGrab,a.Dur,aIdx)); a.Lane=(e.Y<A2Top+Audio2Height+2)?2:3; app.FxLive(); Invalidate(); EnsureEdge(e.X); }
        }
        else if(mode==ATrimL || mode==ATrimR){
            AClip a=app.AClips[aIdx]; double dx=(e.X-downX)/PixelsPerSecond;
            Media fin=FfmpegRunner.Cached(a.File); double srcDur=fin!=null? fin.Duration : aOrigTo+3600;
            // From and Start shift together so the audio stays in place on the timeline. The lower
            // bound keeps Start from going below 0; e.g. Start 1 with From 5 can only extend back
            // to From 4, Start 0. At least 0.1 s stays.
            if(mode==ATrimL){ double na=Theme.Clamp(aOrigFrom+dx,Math.Max(0,aOrigFrom-aOrigStart),aOrigTo-0.1); a.From=na; a.Start=aOrigStart+(na-aOrigFrom); }
            else a.To=Theme.Clamp(aOrigTo+dx,aOrigFrom+0.1,srcDur);
            app.FxLive(); Invalidate();
        }
        else if(mode==AFxMove){
            AClip a=app.AClips[aIdx]; double dx=(e.X-downX)/PixelsPerSecond;
            if(fxKind==1) a.FadeIn=Theme.Clamp(fxOrig+dx,0,a.Dur-a.FadeOut); else a.FadeOut=Theme.Clamp(fxOrig-dx,0,a.Dur-a.FadeIn);
            app.FxLive(); Invalidate();
        }
        else if(mode==APtDrag){
            // Guards against the envelope having shrunk since the press.
            AClip a=app.AClips[aIdx]; if(ptIdx>=a.Envelope.Count) return;
            EnvelopePoint p=a.Envelope[ptIdx]; int n=a.Envelope.Count;
            double st=a.From+XToTime(e.X)-a.Start;
            // A point stays 0.02 s from its neighbours, and the outer points stay within From..To.
            // The gain is divided by Volume so that the drawn Volume*Gain lands under the cursor;
            // near zero volume the raw gain is stored, clamped to 0–8.
            double lo=ptIdx>0? a.Envelope[ptIdx-1].Time+0.02 : a.From;
            double hi=ptIdx<n-1? a.Envelope[ptIdx+1].Time-0.02 : a.To;
            p.Time=Theme.Clamp(st,lo,hi);
            double g=YToGainL(e.Y,LaneTop(a),Audio2Height);
            p.Gain=Theme.Clamp(a.Volume>0.01? g/a.Volume : g,0,8);
            app.FxLive(); Invalidate();
        }
        else if(mode==FxDrag){
            Clip c=app.Clips[hitIdx]; if(ptIdx>=c.Envelope.Count) return;
            EnvelopePoint p=c.Envelope[ptIdx]; int n=c.Envelope.Count;
            double st=c.From+XToTime(e.X)-app.ClipStart(hitIdx);
            // Same rules for clip audio, bounded by the trimmed audio range in source time.
            double lo=ptIdx>0? c.Envelope[ptIdx-1].Time+0.02 : c.From+c.AudioTrimIn;
            double hi=ptIdx<n-1? c.Envelope[ptIdx+1].Time-0.02 : c.From+c.AOut;
            p.Time=Theme.Clamp(st,lo,hi);
            double g=YToGain(e.Y);
            p.Gain=Theme.Clamp(c.Volume>0.01? g/c.Volume : g,0,8);
            app.FxLive(); Invalidate();
        }
        else if(mode==Move){
            if(Math.Abs(e.X-downX)>4) moved=true;
            // The insertion slot is chosen from the dragged clip's centre, not from the cursor.
            if(moved){ double ta=XToTime(e.X)-grabOff+ app.Clips[hitIdx].Dur/2;  // trascina il centro clip
                insIndex=InsertIndexAt(ta); Invalidate(); EnsureEdge(e.X); }
        }
        else if(mode==Scrollbar){
            double me=MaxScroll;
            double th=Math.Max(30,ViewW*ViewW/(ViewW+me));
            // Thumb travel over the track (ViewW minus thumb) maps linearly onto the whole
            // MaxScroll range.
            ScrollX=panStart+((e.X-downX)/Math.Max(1,ViewW-th))*me;
            ClampScroll(); Invalidate();
        }
        else if(mode==Pan){
            // Panning moves the content one pixel per pixel of mouse travel.
            ScrollX=panStart-(e.X-downX); ClampScroll(); Invalidate();
        }
    }

    /// Spinge lo scorrimento se il trascinamento tocca il bordo.
    private void EnsureEdge(int x){
        // Scrolls 12 px per mouse-move event within 20 px of either edge, so auto-scroll only
        // advances while the mouse keeps moving.
        if(x>Width-20) ScrollX+=12; else if(x<GutterWidth+20) ScrollX-=12; else return;
        ClampScroll(); Invalidate();
    }

    /// <summary>
    /// Returns the slot before the first clip whose midpoint lies right of t; with clips of 4 s and
    /// 6 s, t=1.9 gives 0, t=2.5 gives 1 and t=7.5 gives 2.
    /// </summary>
    private int InsertIndexAt(double t){
        double st=0; int n=app.Clips.Count;
        for(int i=0;i<n;i++){
            double d=app.Clips[i].Dur;
            if(t<st+d/2) return i;
            st+=d;
        }
        return n;
    }

    protected override void OnMouseUp(MouseEventArgs e){
        // The mode is cleared first. AMove through ORight covers every free-audio and image mode,
        // so each of them commits the press-time snapshot even when nothing moved.
        int m=mode; mode=None;
        if(m==TrimIn||m==TrimOut||m==Fx||m==FxDrag||(m>=AMove && m<=ORight))
            app.EndTrim(before);
        else if(m==Move && moved){ int dest=insIndex; insIndex=-1; app.MoveClip(hitIdx,dest); }
        moved=false; insIndex=-1; Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e){
        if(app.Busy || e.Button!=MouseButtons.Left) return;
        int i,p;
        if(HitFx(e.X,e.Y,out i,out p)==5) app.DeletePoint(i,p);
        else if(HitA(e.X,e.Y,out i,out p)==3) app.DeleteAPoint(i,p);
    }

    protected override void OnMouseWheel(MouseEventArgs e){
        // Ctrl zooms by 25% steps around the cursor through SetZoom.
        if((ModifierKeys&Keys.Control)!=0) SetZoom(PixelsPerSecond*(e.Delta>0?1.25:0.8),e.X);
        else { ScrollX-=e.Delta*0.6; ClampScroll(); Invalidate(); }   // rotella 120 ≈ 72 px
    }

    protected override void OnMouseLeave(EventArgs e){ if(mode==None) Cursor=Cursors.Default; }

    protected override bool IsInputKey(Keys k){ return false; }     // freccia e tab restano alla finestra

    // ------------------------------------------------------ DRAG & DROP
    private int DropIndexAt(int cx){
        Point p=PointToClient(new Point(cx,0));
        return InsertIndexAt(XToTime(p.X));
    }

    /// <summary>
    /// Accepts file lists and plain strings; the string form is checked only on drop.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs e){
        e.Effect=(e.Data.GetDataPresent(DataFormats.FileDrop)||e.Data.GetDataPresent(DataFormats.StringFormat))?DragDropEffects.Copy:DragDropEffects.None;
    }
    protected override void OnDragOver(DragEventArgs e){
        e.Effect=(e.Data.GetDataPresent(DataFormats.FileDrop)||e.Data.GetDataPresent(DataFormats.StringFormat))?DragDropEffects.Copy:DragDropEffects.None;
        // Repaints only when the slot changes, to avoid a repaint on every drag-over event.
        int d=DropIndexAt(e.X);
        if(d!=dropIndex){ dropIndex=d; Invalidate(); }
    }
    protected override void OnDragLeave(EventArgs e){ dropIndex=-1; Invalidate(); }
    /// <summary>
    /// Files dropped on the image lane become images at the drop time. Drops on the free lanes
    /// become audio on the lane under the cursor, from files or from a string that starts with the
    /// 7-character "EVFILE|" prefix followed by one path. Anything else, including unmatched data
    /// on those lanes, goes to DropOnTimeline with the clip slot.
    /// </summary>
    protected override void OnDragDrop(DragEventArgs e){
        Point pt=PointToClient(new Point(e.X,e.Y));
        int dest=DropIndexAt(e.X);
        dropIndex=-1; Invalidate();
        if(pt.Y>=OTop && pt.Y<OTop+OverlayHeight && e.Data.GetDataPresent(DataFormats.FileDrop)){
            app.AddOverlayFiles((string[])e.Data.GetData(DataFormats.FileDrop),Math.Max(0,XToTime(pt.X)));
            return;
        }
        if(pt.Y>=A2Top && pt.Y<A3Top+Audio3Height){
            int lane=pt.Y>=A2Top+Audio2Height+2 ? 3 : 2;   // si aggancia alla corsia di destinazione
            string[] afs=null;
            if(e.Data.GetDataPresent(DataFormats.FileDrop)) afs=(string[])e.Data.GetData(DataFormats.FileDrop);
            else if(e.Data.GetDataPresent(DataFormats.StringFormat)){ string s=(string)e.Data.GetData(DataFormats.StringFormat); if(s!=null && s.StartsWith("EVFILE|")) afs=new[]{ s.Substring(7) }; }
            if(afs!=null){ app.AddAudioFiles(afs,Math.Max(0,XToTime(pt.X)),lane); return; }
        }
        app.DropOnTimeline(e.Data,dest);
    }
}
