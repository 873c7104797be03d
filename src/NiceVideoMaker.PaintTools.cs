/*
 * Lets the user retouch image overlay layers in place, working in layer pixel space through a
 * homography between the layer's screen quad and its pixel rectangle. Each brush or eraser stroke
 * starts on mouse down by snapshotting the layer. It stamps soft dabs against that snapshot while
 * the mouse moves and, on release, stores the touched rectangle's old pixels as an undo patch. The
 * selection path lifts a polygon into a floating image, re-pastes it through Recomposite after
 * each transform, and ends in CommitFloat, CancelFloat or DiscardFloat. Undo patches, dirty-file
 * marks and a 2-second restartable timer for FlushPaint are shared by strokes, clears and
 * committed selections.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// ------------------------------------------------------------------ Paint -
// Ritocco delle immagini dentro alla clip. Col contagocce si prende il colore
// dal fotogramma mostrato, parti colorate comprese. Le stesure stanno in RAM,
// un colpo di pennello per annullo.
partial class NiceVideoMaker {
    // dal punto sullo schermo al pixel dello strato
    bool PaintMap(OClip o, OvImage im, Point m, out PointF p, out double scale) {
        // The homography maps the layer's on-screen quad onto the rectangle (0,0)-(Width,Height),
        // so the mouse point comes out in layer pixel coordinates. The scale is the screen length
        // of the top edge divided by the image width.
        PointF[] quad = OvDisplayQuad(o);
        p = PointF.Empty;
        scale = Dist(quad[0], quad[1]) / Math.Max(1, im.Width);
        double[] H = ImageWarper.Homography(quad, new PointF[] { new PointF(0, 0), new PointF(im.Width, 0), new PointF(im.Width, im.Height), new PointF(0, im.Height) });
        // A degenerate quad gives no homography. In that case the caller gets false and skips the
        // stamp.
        if (H == null) return false;
        p = ImageWarper.ApplyH(H, new PointF(m.X, m.Y));
        return !(float.IsNaN(p.X) || float.IsNaN(p.Y));
    }

    // pixel dello schermo per pixel dello strato
    double PaintScale(OClip o, OvImage im) {
        PointF[] quad = OvDisplayQuad(o);
        // The 1e-6 floor keeps later divisions by this scale finite. Example: a 500 px wide top
        // edge showing a 1000 px layer gives 0.5.
        return Math.Max(1e-6, Dist(quad[0], quad[1]) / Math.Max(1, im.Width));
    }

    bool PaintDown(MouseEventArgs e) {
        OClip o = PaintTarget();
        // Returning false hands the click back to the caller. True means the event was consumed,
        // even when nothing is painted.
        if (o == null) return false;
        if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return true;   // altri tasti: ignorati
        if (Busy) return true;
        OvImage im = ImageWarper.Load(o.File);
        if (im == null) return true;
        // The layer is visible only in the half-open range [Start, End). The Start side gets a
        // 1e-6 tolerance.
        if (Playhead < o.Start - 1e-6 || Playhead >= o.End) {
            SetStatus("Il disegno compare da " + FfmpegRunner.FormatTimecode(o.Start) + " a " + FfmpegRunner.FormatTimecode(o.End) + ": posiziona il cursore in quel tratto per dipingere.");
            return true;
        }
        PausePlayback();
        if (e.Button == MouseButtons.Right) {
            // regolazione al volo: sinistra/destra dimensione, su/giù durezza
            if (pTool == 3) return true;
            // The size and hardness at press time are kept, so every move is measured from the
            // press point, not added step by step.
            pAdjust = true;
            pAdjStart = e.Location;
            pAdjAnchor = e.Location;
            pAdjSize0 = pSize;
            pAdjHard0 = pHard;
            preview.Capture = true;
            preview.Cursor = BlankCursor();
            preview.Invalidate();
            return true;
        }
        // A sample taken with the dropper tool (2) switches back to the brush (0). A sample taken
        // through a modifier key leaves the tool unchanged.
        if (Dropper()) { SampleColor(e.Location); if (pTool == 2) { pTool = 0; PaintPanelSync(); } return true; }
        // EnsureRedrawTarget may swap in a different clip, so the image is reloaded for it. The
        // swap is skipped only while a lifted selection is floating.
        if (pTool != 3 || !fActive) { OClip t = EnsureRedrawTarget(); if (t != null) { o = t; im = ImageWarper.Load(o.File); if (im == null) return true; } }
        if (pTool == 3) return SelDown(o, im, e);
        PointF p; double sc;
        if (!PaintMap(o, im, e.Location, out p, out sc)) return true;
        pCur = im;
        pCurFile = o.File;
        // pBase is the layer before the stroke. Every dab blends against it, and EndStroke copies
        // the undo patch from it.
        pBase = (int[])im.Pixels.Clone();
        // Holds the highest coverage each pixel has received during this stroke. It is reset here
        // so the new stroke starts from zero.
        strokeCoverage = new byte[im.Width * im.Height];
        pDirty = Rectangle.Empty;
        painting = true;
        preview.Capture = true;
        PaintStamp(p.X, p.Y, p.X, p.Y, true);
        preview.Invalidate();
        return true;
    }

    bool PaintMove(MouseEventArgs e) {
        OClip o = PaintTarget();
        if (o == null) return false;
        Point prev = pMouse;
        pMouse = e.Location;
        pMouseIn = true;
        OvImage im = ImageWarper.Load(o.File);
        if (im == null) return true;
        if (pAdjust) {
            double sc = PaintScale(o, im);
            int dx = e.X - pAdjStart.X, dy = e.Y - pAdjStart.Y;
            // A horizontal drag of dx screen pixels changes the radius by dx in layer units, hence
            // 2*dx/sc for the diameter. Example: sc=0.5 and dx=10 add 40 px, clamped to 1..400.
            pSize = (float)Math.Max(1, Math.Min(400, pAdjSize0 + 2 * dx / sc));
            // Dragging up raises hardness. 150 screen pixels cover the full 0..1 range.
            pHard = Math.Max(0f, Math.Min(1f, pAdjHard0 - dy / 150f));
            PaintPanelSync();
            preview.Invalidate();
            return true;
        }
        if (pTool == 3) return SelMove(o, im, e);
        if (painting) {
            PointF p; double sc;
            // Stamping continues from pLast, the previous layer point. A failed mapping drops only
            // this segment, and the next move still starts from the old pLast.
            if (PaintMap(o, im, e.Location, out p, out sc)) PaintStamp(pLast.X, pLast.Y, p.X, p.Y, false);
            preview.Invalidate();
            return true;
        }
        if (Native.KeyDown((int)Keys.Space)) { preview.Cursor = Cursors.Hand; return true; }   // barra spaziatrice: mano
        if (Dropper()) { pHoverOk = ColorAt(e.Location, out pHover); preview.Cursor = Cursors.Cross; }
        else preview.Cursor = BlankCursor();
        // The repaint radius is at least 52 px, enough for the dropper swatch drawn 14..40 px from
        // the cursor. Both the old and new cursor areas are invalidated so no ring is left behind.
        int rr = Math.Max(52, (int)Math.Ceiling(pSize / 2 * PaintScale(o, im)) + 14);
        preview.Invalidate(new Rectangle(prev.X - rr, prev.Y - rr, 2 * rr, 2 * rr));
        preview.Invalidate(new Rectangle(e.X - rr, e.Y - rr, 2 * rr, 2 * rr));
        return true;
    }

    bool PaintUp(MouseEventArgs e) {
        if (!paintMode) return false;
        if (pAdjust) {
            pAdjust = false;
            preview.Capture = false;
            // Hardness is stored as an integer percentage, and size is truncated to whole pixels.
            Settings.Set("PaintSize", (int)pSize);
            Settings.Set("PaintHard", (int)(pHard * 100f));
            preview.Invalidate();
            return true;
        }
        if (painting) { EndStroke(); return true; }
        if (pTool == 3) { OClip o = PaintTarget(); OvImage im = o != null ? ImageWarper.Load(o.File) : null; if (im != null) return SelUp(o, im, e); }
        return true;
    }

    // contagocce: strumento scelto, Ctrl fuori dalla selezione, Alt sempre
    bool Dropper() { return (pTool == 2 || pTool != 3 && Native.KeyDown((int)Keys.ControlKey)) || Native.KeyDown((int)Keys.Menu); }

    Cursor BlankCursor() {
        // Created once from an empty 32x32 bitmap and cached, so the cursor hides while the ring
        // is drawn in its place.
        if (pBlankCur == null) using (Bitmap b = new Bitmap(32, 32)) pBlankCur = new Cursor(b.GetHicon());
        return pBlankCur;
    }

    // colore sotto il mouse, fotogramma e ritocco compresi
    bool ColorAt(Point m, out Color col) {
        col = Color.Black;
        if (lastFrame == null) return false;
        RectangleF f = ViewFrame();
        if (f.Width < 1 || f.Height < 1) return false;
        // Maps the mouse into lastFrame's pixels through the frame rectangle shown in the preview,
        // flooring to a pixel index.
        int x = (int)Math.Floor((m.X - f.X) / f.Width * lastFrame.Width), y = (int)Math.Floor((m.Y - f.Y) / f.Height * lastFrame.Height);
        if (x < 0 || y < 0 || x >= lastFrame.Width || y >= lastFrame.Height) return false;
        Color c = lastFrame.GetPixel(x, y);
        double R = c.R, G = c.G, B = c.B;
        OClip o = PaintTarget();
        OvImage im = o != null ? ImageWarper.Load(o.File) : null;
        if (im != null && Playhead >= o.Start - 1e-6 && Playhead < o.End) {
            PointF p; double sc;
            if (PaintMap(o, im, m, out p, out sc)) {
                int ix = (int)Math.Floor(p.X), iy = (int)Math.Floor(p.Y);
                if (ix >= 0 && iy >= 0 && ix < im.Width && iy < im.Height) {
                    int u = im.Pixels[iy * im.Width + ix];
                    // The layer's alpha times the clip opacity weights a plain over blend.
                    // Example: frame R=200, layer R=0 at alpha 128 and opacity 1 gives ia≈0.502,
                    // so R≈99.6 and rounds to 100.
                    double ia = (u >> 24 & 255) / 255.0 * o.Opacity;
                    R = (u >> 16 & 255) * ia + R * (1 - ia);
                    G = (u >> 8 & 255) * ia + G * (1 - ia);
                    B = (u & 255) * ia + B * (1 - ia);
                }
            }
        }
        col = Color.FromArgb(255, (int)Math.Round(R), (int)Math.Round(G), (int)Math.Round(B));
        return true;
    }

    void SampleColor(Point m) {
        Color c;
        if (!ColorAt(m, out c)) return;
        pColor = c;
        PaintPanelSync();
        SetStatus("Colore prelevato: #" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"));
    }

    // copertura del punto alla distanza d: durezza al 100% è taglio netto
    // col bordo ammorbidito di poco, sotto è un piatto pieno con bordo sfumato
    static float Falloff(float d, float r, float hard) {
        // Hard brushes get a one-pixel ramp centred on the radius. With r=10, d=9.5 gives 1, d=10
        // gives 0.5 and d=10.5 gives 0.
        if (hard >= 0.995f) { float t = r - d + 0.5f; return t <= 0 ? 0 : t >= 1 ? 1 : t; }
        float flat = r * hard;
        if (d <= flat) return 1;
        if (d >= r) return 0;
        float u = (d - flat) / (r - flat);
        // Smoothstep from the flat core to the rim. Example: r=10 and hard=0.5 put the core at 5,
        // so d=7.5 gives u=0.5 and coverage 0.5.
        return 1 - u * u * (3 - 2 * u);
    }

    void PaintStamp(float x0, float y0, float x1, float y1, bool first) {
        float r = Math.Max(0.5f, pSize / 2);
        // Dabs sit 12% of the radius apart, at least 0.6 layer pixels. Example: r=20 gives spacing
        // 2.4, so a 10 px move gets ceil(4.17)=5 dabs.
        float spacing = Math.Max(0.6f, r * 0.12f);
        float dx = x1 - x0, dy = y1 - y0, len = (float)Math.Sqrt(dx * dx + dy * dy);
        int n = first ? 0 : (int)Math.Ceiling(len / spacing);
        if (first) StampDab(x1, y1, r);
        // The loop starts at i=1 because the segment's start was already stamped by the previous
        // call. A zero-length move stamps nothing but still updates pLast.
        for (int i = 1; i <= n; i++) { float t = (float)i / n; StampDab(x0 + dx * t, y0 + dy * t, r); }
        pLast = new PointF(x1, y1);
    }

    // stampo a campana con bordo morbido, fuso sullo strato di partenza
    void StampDab(float cx, float cy, float r) {
        OvImage im = pCur;
        int W = im.Width, H = im.Height;
        // The dab's bounding box is padded one pixel beyond the radius and clipped to the layer. A
        // dab entirely off the layer returns below.
        int x0 = Math.Max(0, (int)Math.Floor(cx - r - 1)), x1 = Math.Min(W - 1, (int)Math.Ceiling(cx + r + 1));
        int y0 = Math.Max(0, (int)Math.Floor(cy - r - 1)), y1 = Math.Min(H - 1, (int)Math.Ceiling(cy + r + 1));
        if (x0 > x1 || y0 > y1) return;
        // pDirty gathers the stroke's touched area in layer pixels, with right and bottom
        // exclusive, for the undo patch.
        pDirty = pDirty.IsEmpty ? Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1) : Rectangle.Union(pDirty, Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1));
        float op = pOpac / 100f;
        bool erase = pTool == 1;
        int cr = pColor.R, cg = pColor.G, cb = pColor.B;
        for (int y = y0; y <= y1; y++) {
            float vy = y + 0.5f - cy;
            int row = y * W;
            // per colonna
            for (int x = x0; x <= x1; x++) {
                float vx = x + 0.5f - cx;
                float d = (float)Math.Sqrt(vx * vx + vy * vy);
                float fo = Falloff(d, r, pHard);
                if (fo <= 0) continue;
                byte cov = (byte)(fo * 255 + 0.5f);
                int idx = row + x;
                // A pixel changes only when this dab covers it more than any earlier dab of the
                // stroke. Blending against pBase then keeps overlapping dabs from piling up
                // opacity beyond the brush opacity.
                if (cov <= strokeCoverage[idx]) continue;
                strokeCoverage[idx] = cov;
                float Sa = cov / 255f * op;
                int b = pBase[idx];
                float Ba = (b >> 24 & 255) / 255f;
                float outA;
                if (erase) {
                    // cancellino: toglie, muove il bordo, non tocca il colore
                    outA = Ba * (1 - Sa);
                    // Erasing scales only the alpha: a half-covered opaque pixel at full opacity
                    // ends at alpha 0.5 with its color kept.
                    im.Pixels[idx] = ((int)(outA * 255 + 0.5f) << 24) | (b & 0xFFFFFF);
                } else {
                    outA = Sa + Ba * (1 - Sa);
                    if (outA <= 0) { im.Pixels[idx] = 0; continue; }
                    // A non-premultiplied over blend. Example: Sa=0.5 on an opaque base gives
                    // outA=1 with equal weights. On a transparent base it gives outA=Sa with pure
                    // brush color.
                    float bk = Ba * (1 - Sa) / outA, sk = Sa / outA;
                    int outR = (int)(cr * sk + (b >> 16 & 255) * bk + 0.5f);
                    int outG = (int)(cg * sk + (b >> 8 & 255) * bk + 0.5f);
                    int outB = (int)(cb * sk + (b & 255) * bk + 0.5f);
                    im.Pixels[idx] = ((int)(outA * 255 + 0.5f) << 24) | (Math.Min(255, outR) << 16) | (Math.Min(255, outG) << 8) | Math.Min(255, outB);
                }
            }
        }
    }

    void EndStroke() {
        painting = false;
        preview.Capture = false;
        if (!pDirty.IsEmpty && pCur != null) {
            // Falls back to the selected overlay's file when the stroke did not record one.
            string file = pCurFile ?? OClips[OverlaySel].File;
            PaintPatch p = new PaintPatch();
            p.File = file; p.Bounds = pDirty; p.Pixels = new int[pDirty.Width * pDirty.Height];
            // Copies the pre-stroke pixels of pDirty row by row, so undo restores exactly the
            // rectangle the stroke touched.
            for (int r = 0; r < pDirty.Height; r++) Array.Copy(pBase, (pDirty.Y + r) * pCur.Width + pDirty.X, p.Pixels, r * pDirty.Width, pDirty.Width);
            PushUndo(p);
            pDirtyFiles.Add(file);
            // Dropping the cached thumbnail makes the timeline rebuild it from the edited pixels.
            ovThumbs.Remove(file);
            dirty = true;
            UpdateTitle();
            timeline.Invalidate();
            // salvataggio raccolto, differito: niente scritture a ogni ritocco
            if (pTimer == null) { pTimer = new System.Windows.Forms.Timer(); pTimer.Interval = 2000; pTimer.Tick += delegate { if (!painting && !fActive) FlushPaint(); }; }
            pTimer.Stop();
            pTimer.Start();
        }
        // The stroke buffers are released. PaintStamp needs a new PaintDown before it can run
        // again.
        pBase = null; strokeCoverage = null;
        pCur = null;
        preview.Invalidate();
    }

    // annullo a pezzi: al massimo 60 passi e 300 MB
    void PushUndo(PaintPatch p) {
        pUndoL.Add(p);
        // A new action makes redo history meaningless, so it is cleared.
        pRedoL.Clear();
        long sz = 0;
        foreach (PaintPatch q in pUndoL) sz += q.Pixels.Length * 4L;
        // Each pixel costs 4 bytes. The oldest patches are dropped while there are more than 60 or
        // over 300 MB, but the newest patch is always kept even when it alone exceeds the limit.
        while (pUndoL.Count > 1 && (pUndoL.Count > 60 || sz > 300L << 20)) { sz -= pUndoL[0].Pixels.Length * 4L; pUndoL.RemoveAt(0); }
    }

    bool PaintUndo(bool redo) {
        // A floating selection is committed first, so its pixels and undo entry exist before
        // patches are swapped.
        CommitFloat();
        List<PaintPatch> from = redo ? pRedoL : pUndoL, to = redo ? pUndoL : pRedoL;
        if (from.Count == 0) return false;
        PaintPatch p = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        OvImage im = ImageWarper.Load(p.File);
        // If the image cannot be loaded, the popped patch is lost without touching either list.
        if (im == null) return true;
        PaintPatch inv = new PaintPatch();
        inv.File = p.File; inv.Bounds = p.Bounds; inv.Pixels = new int[p.Pixels.Length];
        for (int r = 0; r < p.Bounds.Height; r++) {
            // Each row's current pixels are saved before the patch overwrites them. The saved copy
            // becomes the inverse patch on the other list, so undo and redo mirror each other.
            Array.Copy(im.Pixels, (p.Bounds.Y + r) * im.Width + p.Bounds.X, inv.Pixels, r * p.Bounds.Width, p.Bounds.Width);
            Array.Copy(p.Pixels, r * p.Bounds.Width, im.Pixels, (p.Bounds.Y + r) * im.Width + p.Bounds.X, p.Bounds.Width);
        }
        to.Add(inv);
        pDirtyFiles.Add(p.File);
        ovThumbs.Remove(p.File);
        dirty = true; UpdateTitle();
        timeline.Invalidate();
        preview.Invalidate();
        return true;
    }

    void PaintClear() {
        OClip co = PaintTarget(); if (co == null) return;
        OClip recheck = EnsureRedrawTarget();
        if (recheck != null) co = recheck;
        OvImage im = ImageWarper.Load(co.File);
        if (im == null) return;
        PaintPatch p = new PaintPatch();
        // The patch spans the whole image. Clearing therefore costs a full-layer copy against the
        // 300 MB undo budget.
        p.File = co.File; p.Bounds = new Rectangle(0, 0, im.Width, im.Height);
        p.Pixels = (int[])im.Pixels.Clone();
        // All zeros means fully transparent black.
        Array.Clear(im.Pixels, 0, im.Pixels.Length);
        PushUndo(p);
        pDirtyFiles.Add(co.File);
        ovThumbs.Remove(co.File);
        dirty = true; UpdateTitle();
        timeline.Invalidate();
        preview.Invalidate();
    }

    // tasti del ritocco
    bool PaintKey(Keys k) {
        if (!paintMode) return false;
        // Selection keys are checked first, so they win over the tool shortcuts below.
        if (SelKey(k)) return true;     // tasti della selezione
        switch (k) {
            case Keys.Escape: ExitPaint(); return true;
            case Keys.E: SetTool(1); return true;
            case Keys.M: pSelPoly = false; SetTool(3); return true;
            case Keys.L: pSelPoly = true; SetTool(3); return true;
            case Keys.I: SetTool(2); return true;
            case Keys.B: SetTool(0); return true;
            // Shrinks by 20% minus one pixel, at least 1. Example: 10 becomes 7. The matching grow
            // key turns 10 into 13.5, capped at 400.
            case Keys.OemOpenBrackets: pSize = Math.Max(1, pSize * 0.8f - 1); Settings.Set("PaintSize", (int)pSize); PaintPanelSync(); preview.Invalidate(); return true;
            case Keys.OemCloseBrackets: pSize = Math.Min(400, pSize * 1.25f + 1); Settings.Set("PaintSize", (int)pSize); PaintPanelSync(); preview.Invalidate(); return true;
        }
        return false;
    }

    void DrawBrushRing(Graphics g) {
        // The selection outline is drawn before the early returns, so it shows for every tool.
        DrawSelection(g);
        if (pTool == 3) return;     // la selezione col suo cursore, non la rotella del pennello
        OClip o = paintMode ? PaintTarget() : null;
        if (o == null || !pMouseIn && !pAdjust) return;
        OvImage im = ImageWarper.Load(o.File);
        if (im == null) return;
        // During a right-drag adjustment the ring stays where the drag started while the mouse
        // moves away.
        Point c = pAdjust ? pAdjAnchor : pMouse;
        float r = (float)(pSize / 2 * PaintScale(o, im));
        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Dropper() && !pAdjust) {
            // metà sinistra il colore attuale, metà destra quello sotto al mouse
            Rectangle swatch = new Rectangle(c.X + 14, c.Y + 14, 26, 26);
            // GDI+ angles run clockwise from the positive x axis, so 90 to 270 is the left half
            // and 270 to 90 the right half.
            using (SolidBrush b = new SolidBrush(pColor)) g.FillPie(b, swatch, 90, 180);
            using (SolidBrush b = new SolidBrush(pHoverOk ? pHover : pColor)) g.FillPie(b, swatch, 270, 180);
            g.DrawEllipse(Pens.Black, swatch);
            swatch.Inflate(-1, -1);
            g.DrawEllipse(Pens.White, swatch);
            g.DrawLine(Pens.Black, swatch.X + swatch.Width / 2, swatch.Y, swatch.X + swatch.Width / 2, swatch.Bottom);
        } else {
            using (Pen b = new Pen(Color.Black, 3)) g.DrawEllipse(b, c.X - r, c.Y - r, r * 2, r * 2);
            using (Pen p = new Pen(Color.White, 1.3f)) g.DrawEllipse(p, c.X - r, c.Y - r, r * 2, r * 2);
            // The dotted inner circle marks the fully opaque core (radius times hardness). It is
            // left out when hardness is almost full or the ring is tiny.
            if (pHard < 0.98f && r > 4) {
                float f = r * pHard;
                using (Pen p = new Pen(Color.FromArgb(200, 255, 255, 255), 1)) { p.DashStyle = DashStyle.Dot; g.DrawEllipse(p, c.X - f, c.Y - f, f * 2, f * 2); }
            }
            g.FillRectangle(Brushes.Black, c.X - 2, c.Y - 2, 4, 4);
            g.FillRectangle(Brushes.White, c.X - 1, c.Y - 1, 2, 2);
        }
        if (pAdjust) {
            string t = "Dimensione " + (int)Math.Round(pSize) + " px   Durezza " + (int)Math.Round(pHard * 100) + "%";
            SizeF ts = g.MeasureString(t, Theme.BodyFontBold);
            // The size and hardness label is centred under the ring, 10 px below its edge.
            float tx = c.X - ts.Width / 2, ty = c.Y + r + 10;
            g.FillRectangle(Brushes.Black, tx - 5, ty - 2, ts.Width + 10, ts.Height + 4);
            g.DrawString(t, Theme.BodyFontBold, Brushes.White, tx, ty);
        }
        g.SmoothingMode = old;
    }

    // per lo strumento scelto; uscendo dalla selezione si conferma il pezzo sollevato
    void SetTool(int t) {
        // Leaving the selection tool bakes in any floating piece and drops the polygon in
        // progress.
        if (pTool == 3 && t != 3) { CommitFloat(); pPoly.Clear(); selMode = 0; }
        pTool = t;
        PaintPanelSync();
        preview.Invalidate();
    }

    // punti dallo spazio dello strato a quello dello schermo
    PointF[] LayerToScreen(OClip o, OvImage im, PointF[] pts) {
        PointF[] quad = OvDisplayQuad(o);
        // This is the inverse of the mapping in PaintMap: layer rectangle to screen quad. If no
        // homography exists, every point becomes PointF.Empty.
        double[] H = ImageWarper.Homography(new PointF[] { new PointF(0, 0), new PointF(im.Width, 0), new PointF(im.Width, im.Height), new PointF(0, im.Height) }, quad);
        PointF[] r = new PointF[pts.Length];
        for (int i = 0; i < pts.Length; i++) r[i] = H != null ? ImageWarper.ApplyH(H, pts[i]) : PointF.Empty;
        return r;
    }

    /// <summary>
    /// Clamps to [0, Width] and [0, Height] inclusive, because these are edge coordinates, not
    /// pixel indices.
    /// </summary>
    static PointF ClampPt(PointF p, OvImage im) { return new PointF(Math.Max(0, Math.Min(im.Width, p.X)), Math.Max(0, Math.Min(im.Height, p.Y))); }

    // isola un poligono in un pezzo mobile: il buco resta a orlo netto
    void LiftSelection(OClip o, OvImage im, List<PointF> poly) {
        if (poly.Count < 3) return;
        // The polygon's bounding box, clipped to the layer, limits both the scan and the size of
        // the lifted image.
        float L = poly.Min(p => p.X), R = poly.Max(p => p.X), T = poly.Min(p => p.Y), D = poly.Max(p => p.Y);
        int x0 = Math.Max(0, (int)Math.Floor(L)), y0 = Math.Max(0, (int)Math.Floor(T));
        int x1 = Math.Min(im.Width, (int)Math.Ceiling(R)), y1 = Math.Min(im.Height, (int)Math.Ceiling(D));
        int W = x1 - x0, H = y1 - y0;
        if (W < 1 || H < 1) return;
        int[] pix = new int[W * H];
        bool any = false;
        // A full copy of the layer before lifting. Commit builds its undo patch from it and cancel
        // restores it.
        liftBefore = (int[])im.Pixels.Clone();      // stato prima dell'azione, per l'annullo
        List<float> xs = new List<float>();
        for (int y = y0; y < y1; y++) {
            float sy = y + 0.5f;
            xs.Clear();
            for (int i = 0; i < poly.Count; i++) {
                PointF a = poly[i], b = poly[(i + 1) % poly.Count];
                // Crossings are taken at each row's pixel centre. The half-open test counts a
                // vertex shared by two edges only once, and horizontal edges never divide by zero.
                if ((a.Y <= sy) != (b.Y <= sy)) xs.Add(a.X + (sy - a.Y) * (b.X - a.X) / (b.Y - a.Y));
            }
            xs.Sort();
            for (int i = 0; i + 1 < xs.Count; i += 2) {
                // A pixel is inside when its centre lies in [xs[i], xs[i+1]). Example: crossings
                // 2.3 and 5.7 give xa=2 and xb=6, covering pixels 2..5 with centres 2.5..5.5.
                int xa = Math.Max(x0, (int)Math.Ceiling(xs[i] - 0.5f)), xb = Math.Min(x1, (int)Math.Ceiling(xs[i + 1] - 0.5f));
                for (int x = xa; x < xb; x++) {
                    int idx = y * im.Width + x;
                    pix[(y - y0) * W + (x - x0)] = im.Pixels[idx];
                    if ((im.Pixels[idx] >> 24 & 255) != 0) any = true;
                    im.Pixels[idx] = 0;
                }
            }
        }
        if (!any) {
            // If every selected pixel was transparent, the layer is restored so nothing changes.
            Array.Copy(liftBefore, im.Pixels, im.Pixels.Length);   // niente sollevato: annulla la prova
            liftBefore = null;
            SetStatus("La selezione è vuota: non c'è niente da spostare qui.");
            return;
        }
        fImg = new OvImage { Width = W, Height = H, Pixels = pix };
        // fBase is the layer with the hole cut out. Recomposite restores from it before each
        // re-paste.
        fBase = (int[])im.Pixels.Clone();
        fFile = o.File;
        fHole = new Rectangle(x0, y0, W, H);
        fDirty = fHole;
        // The floating quad starts on the hole's bounding box, so the piece first appears unmoved.
        fQuad = new PointF[] { new PointF(x0, y0), new PointF(x1, y0), new PointF(x1, y1), new PointF(x0, y1) };
        fActive = true;
        fMoved = false;
        PaintPanelSync(false);
        Recomposite(im);
        preview.Invalidate();
        SetStatus("Selezione: trascina per spostare, un angolo per ridimensionare, appena fuori da un angolo per ruotare, Ctrl + angolo per deformare. Puoi fare più modifiche di fila. Invio (o Applica) = conferma, Esc = annulla, Canc = elimina la parte.");
    }

    // ripristina l'area toccata e incolla il pezzo nel punto attuale
    void Recomposite(OvImage im) {
        Rectangle r = Rectangle.Intersect(fDirty, new Rectangle(0, 0, im.Width, im.Height));
        // The area where the piece was last pasted is reset to the holed layer, so a moved piece
        // leaves no copy behind.
        for (int y = r.Top; y < r.Bottom; y++) Array.Copy(fBase, y * im.Width + r.X, im.Pixels, y * im.Width + r.X, r.Width);
        Rectangle bb; int[] res = ImageWarper.Warp(fImg, fQuad, im.Width, im.Height, 1, out bb);
        if (res == null) { fDirty = Rectangle.Empty; return; }
        for (int y = 0; y < bb.Height; y++) {
            int row = (bb.Y + y) * im.Width + bb.X;
            for (int x = 0; x < bb.Width; x++) {
                int top = res[y * bb.Width + x];
                int sa = top >> 24 & 255;
                if (sa == 0) continue;                              // trasparente: resta il fondo
                int bot = im.Pixels[row + x], ba = bot >> 24 & 255;
                // Opaque source or empty destination pixels are copied directly. The rest get the
                // same over blend as the brush.
                if (sa == 255 || ba == 0) { im.Pixels[row + x] = top; continue; }
                float a = sa / 255f, B = ba / 255f, oa = a + B * (1 - a);
                float bk = B * (1 - a) / oa, ak = a / oa;
                int r2 = (int)((top >> 16 & 255) * ak + (bot >> 16 & 255) * bk + 0.5f);
                int g2 = (int)((top >> 8 & 255) * ak + (bot >> 8 & 255) * bk + 0.5f);
                int b2 = (int)((top & 255) * ak + (bot & 255) * bk + 0.5f);
                im.Pixels[row + x] = (int)(oa * 255 + 0.5f) << 24 | Math.Min(255, r2) << 16 | Math.Min(255, g2) << 8 | Math.Min(255, b2);
            }
        }
        // The new paste area is remembered for the next restore and for the undo region.
        fDirty = bb;
    }

    // conferma il pezzo sollevato e registra l'annullo
    void CommitFloat() {
        if (!fActive) return;
        fActive = false;
        selMode = 0;
        OvImage im = ImageWarper.Load(fFile);
        if (im != null && liftBefore != null) {
            // The undo region covers both the hole and the last paste area. Outside those, the
            // layer still matches liftBefore.
            Rectangle r = fDirty.IsEmpty ? fHole : Rectangle.Union(fHole, fDirty);
            r = Rectangle.Intersect(r, new Rectangle(0, 0, im.Width, im.Height));
            if (r.Width > 0 && r.Height > 0) {
                PaintPatch p = new PaintPatch();
                p.File = fFile; p.Bounds = r; p.Pixels = new int[r.Width * r.Height];
                // The layer already holds the composited result, so only the pre-lift pixels are
                // saved for undo.
                for (int y = 0; y < r.Height; y++) Array.Copy(liftBefore, (r.Y + y) * im.Width + r.X, p.Pixels, y * r.Width, r.Width);
                PushUndo(p);
                pDirtyFiles.Add(fFile);
                ovThumbs.Remove(fFile);
                dirty = true; UpdateTitle();
                timeline.Invalidate();
                if (pTimer == null) { pTimer = new System.Windows.Forms.Timer(); pTimer.Interval = 2000; pTimer.Tick += delegate { if (!painting && !fActive) FlushPaint(); }; }
                pTimer.Stop();
                pTimer.Start();
            }
        }
        liftBefore = null;
        fBase = null; fImg = null;
        PaintPanelSync(false);
        preview.Invalidate();
    }

    // annulla: lo strato torna com'era prima del sollevamento
    void CancelFloat() {
        if (!fActive) return;
        OvImage im = ImageWarper.Load(fFile);
        // The whole layer returns to its pre-lift state, and no undo patch or dirty mark is
        // recorded.
        if (im != null && liftBefore != null) Array.Copy(liftBefore, im.Pixels, im.Pixels.Length);
        fActive = false;
        selMode = 0;
        liftBefore = null;
        fBase = null; fImg = null;
        PaintPanelSync(false);
        preview.Invalidate();
    }

    // elimina il pezzo sollevato: resta il buco, con annullo
    void DiscardFloat() {
        if (!fActive) return;
        OvImage im = ImageWarper.Load(fFile);
        if (im != null) {
            Rectangle r = Rectangle.Intersect(fDirty, new Rectangle(0, 0, im.Width, im.Height));
            // Resetting the paste area to fBase removes the piece but keeps the hole.
            for (int y = r.Top; y < r.Bottom; y++) Array.Copy(fBase, y * im.Width + r.X, im.Pixels, y * im.Width + r.X, r.Width);
        }
        // With fDirty empty, CommitFloat's undo region shrinks to the hole alone, which is the
        // only area still differing from liftBefore.
        fDirty = Rectangle.Empty;
        CommitFloat();
    }
}
