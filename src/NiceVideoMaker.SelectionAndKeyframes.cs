/*
 * Runs the selection tool of paint mode and the keyframe animation of overlay layers. SelDown,
 * SelMove, SelUp and SelKey drive a state kept in selMode: 0 idle, 1 move, 2 scale, 3 rotate, 4
 * free corner drag of the lifted quad fQuad, 5 rubber-band rectangle. Polygon vertices collect in
 * pPoly until closed, and DrawSelection paints all of this over the preview. ReframeLayer re-cuts
 * a drawing's canvas to a rectangle while its pixels stay put on the frame; TrimLayer shrinks the
 * canvas through it and ExpandForPaint grows it. The keyframe helpers sample a layer at the
 * playhead, store edits as keys and fill the key panel.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Generic;

partial class NiceVideoMaker : Form
{
    // ================= DISEGNO E SELEZIONE =================
    bool SelDown(OClip o, OvImage im, MouseEventArgs e)
    {
        // PaintMap gives the pointer in layer (canvas) coordinates; when it fails the event is
        // still reported as handled.
        PointF lp; double dsc;
        if (!PaintMap(o, im, e.Location, out lp, out dsc)) return true;
        // With a lifted selection the press only picks a transform: a corner handle with Ctrl held
        // gives a free corner drag, a corner alone gives scaling, inside gives moving, and within
        // RotZone of the nearest corner gives rotation.
        if (fActive)
        {
            // con una selezione sollevata il trascinamento vale per la selezione
            PointF[] sq = LayerToScreen(o, im, fQuad);
            PointF c = new PointF(e.X, e.Y);
            int corner = -1; double nd = double.MaxValue;
            for (int k = 0; k < 4; k++)
            {
                // When two handles are both within 9 pixels, the later index wins because corner
                // is overwritten.
                if (Math.Abs(sq[k].X - c.X) <= 9 && Math.Abs(sq[k].Y - c.Y) <= 9) corner = k;
                nd = Math.Min(nd, Dist(c, sq[k]));
            }
            bool inside = InQuad(c, sq);
            // nd is the screen distance to the nearest corner and sets the rotation band just
            // outside the quad.
            if (corner >= 0 || inside || nd <= RotZone)
            {
                // SelMove always rebuilds fQuad from these start values rather than step by step,
                // so rounding errors do not pile up during a drag.
                selQ0 = (PointF[])fQuad.Clone(); selM0 = lp; selC0 = Centroid(fQuad);
                // selDist0 has a floor of 0.001 so the scale ratio in SelMove never divides by
                // zero when the press falls on the centroid.
                if (corner >= 0 && (ModifierKeys & Keys.Control) != 0) { selMode = 4; selCorner = corner; }
                else if (corner >= 0) { selMode = 2; selDist0 = Math.Max(0.001, Dist(lp, selC0)); }
                else if (inside) selMode = 1;
                else { selMode = 3; selAng0 = Math.Atan2(lp.Y - selC0.Y, lp.X - selC0.X); }
                // Capture keeps move and up events coming when the pointer leaves the preview.
                preview.Capture = true;
            }
            else SetStatus("C'è una selezione in corso: premi Invio (o il pulsante Applica) per confermarla, Esc per annullarla.");
            // A click away from the lifted quad starts nothing new; the user must first confirm or
            // cancel.
            return true;
        }
        // Only new selections are clamped to the canvas; a lifted quad may be moved past its
        // edges.
        lp = ClampPt(lp, im);
        // In polygon mode each click adds a vertex. With at least 3 vertices, a double click or a
        // click within 9 screen pixels of the first vertex closes the shape instead.
        if (pSelPoly)
        {
            if (pPoly.Count >= 3)
            {
                PointF first = LayerToScreen(o, im, new[] { pPoly[0] })[0];
                if (e.Clicks >= 2 || Dist(new PointF(e.X, e.Y), first) <= 9)
                { FinishPoly(o, im); return true; }
            }
            pPoly.Add(lp);
            preview.Invalidate();
            return true;
        }
        // Both rectangle corners start at the press point, so a plain click yields a zero-size
        // rectangle that SelUp drops.
        selA = lp; selB = lp; selMode = 5;
        preview.Capture = true;
        return true;
    }

    /// <summary>
    /// The points are copied before pPoly is cleared, so clearing does not empty the list handed to
    /// LiftSelection; with fewer than 3 points the polygon is simply discarded.
    /// </summary>
    void FinishPoly(OClip o, OvImage im)
    {
        List<PointF> pts = new List<PointF>(pPoly);
        pPoly.Clear(); preview.Invalidate();
        if (pts.Count >= 3) LiftSelection(o, im, pts);
    }

    bool SelMove(OClip o, OvImage im, MouseEventArgs e)
    {
        // selMouse is stored on every move because DrawSelection draws the open polygon's last
        // edge to it.
        selMouse = e.Location;
        // While Space is held only the hand cursor is shown and no selection work is done.
        if (Native.KeyDown((int)Keys.Space))
        {
            preview.Cursor = Cursors.Hand;              // barra spaziatrice premuta
            return true;
        }
        PointF lp; double dsc;
        if (!PaintMap(o, im, e.Location, out lp, out dsc)) return true;
        // Modes 1 to 4 rewrite every corner of fQuad from the snapshot selQ0.
        if (selMode >= 1 && selMode <= 4)
        {
            // Mode 4 (the final else) moves only the grabbed corner, so the quad can become any
            // four-sided shape.
            int k;
            if (selMode == 1)
            {
                // A press at (10,10) dragged to (15,12) shifts every corner by (5,2) in layer
                // units.
                float ddx = lp.X - selM0.X, ddy = lp.Y - selM0.Y;
                for (k = 0; k < 4; k++) fQuad[k] = new PointF(selQ0[k].X + ddx, selQ0[k].Y + ddy);
            }
            else if (selMode == 2)
            {
                // The factor is the current distance from the centroid over the start distance,
                // floored at 0.02 so the quad never collapses or flips; pressing 50 units from the
                // centre and moving to 75 gives 1.5.
                double f = Math.Max(0.02, Dist(lp, selC0) / selDist0);
                for (k = 0; k < 4; k++) fQuad[k] = new PointF((float)(selC0.X + (selQ0[k].X - selC0.X) * f), (float)(selC0.Y + (selQ0[k].Y - selC0.Y) * f));
            }
            else if (selMode == 3)
            {
                // The angle is relative to the press angle and is then wrapped into the range -π
                // to π.
                double ang = Math.Atan2(lp.Y - selC0.Y, lp.X - selC0.X) - selAng0;
                while (ang > Math.PI) ang -= Math.PI * 2;
                while (ang < -Math.PI) ang += Math.PI * 2;
                // Shift snaps to 15° steps: 0.3 rad is about 17.2°, 17.2 / 15 rounds to 1, giving
                // 15°.
                if ((ModifierKeys & Keys.Shift) != 0) ang = Math.Round(ang * 180 / Math.PI / 15.0) * 15.0 * Math.PI / 180.0;
                double cs = Math.Cos(ang), sn = Math.Sin(ang);
                for (k = 0; k < 4; k++)
                {
                    double ddx = selQ0[k].X - selC0.X, ddy = selQ0[k].Y - selC0.Y;
                    // Each corner's offset from the centroid is rotated by the standard 2D
                    // rotation.
                    fQuad[k] = new PointF((float)(selC0.X + ddx * cs - ddy * sn), (float)(selC0.Y + ddx * sn + ddy * cs));
                }
            }
            else fQuad[selCorner] = lp;
            // fMoved records that the lifted selection has been transformed; the layer is then
            // recomposited from im before repainting.
            fMoved = true;
            Recomposite(im);
            preview.Invalidate();
            return true;
        }
        if (selMode == 5)
        {
            // A rectangle drag only moves its second corner, kept inside the canvas.
            selB = ClampPt(lp, im);
            preview.Invalidate();
            return true;
        }
        // Hovering with an open polygon repaints so its last edge follows the pointer.
        if (pSelPoly && pPoly.Count > 0) preview.Invalidate();       // estremo che segue il mouse
        // The hover cursor mirrors SelDown's hit rules: handle, then inside, then rotation band,
        // otherwise a cross.
        Cursor cur = Cursors.Cross;
        if (fActive)
        {
            PointF[] sq = LayerToScreen(o, im, fQuad);
            PointF c = new PointF(e.X, e.Y);
            double nd = double.MaxValue; bool over = false;
            for (int k = 0; k < 4; k++)
            {
                if (Math.Abs(sq[k].X - c.X) <= 9 && Math.Abs(sq[k].Y - c.Y) <= 9)
                {
                    // Ctrl over a handle shows a cross, matching the free corner drag that Ctrl
                    // selects on press.
                    cur = (ModifierKeys & Keys.Control) != 0 ? Cursors.Cross : Cursors.SizeNWSE;
                    over = true;
                }
                nd = Math.Min(nd, Dist(c, sq[k]));
            }
            if (!over)
            {
                if (InQuad(c, sq)) cur = Cursors.SizeAll;
                else if (nd <= RotZone) cur = RotCursor.Get();
            }
        }
        preview.Cursor = cur;
        return true;
    }

    bool SelUp(OClip o, OvImage im, MouseEventArgs e)
    {
        if (selMode == 5)
        {
            selMode = 0; preview.Capture = false;
            // Rectangles under 2 layer units in either side are dropped; the others are lifted
            // with their corners in order around the rectangle starting at selA.
            if (Math.Abs(selB.X - selA.X) >= 2 && Math.Abs(selB.Y - selA.Y) >= 2)
                LiftSelection(o, im, new List<PointF> { selA, new PointF(selB.X, selA.Y), selB, new PointF(selA.X, selB.Y) });
            preview.Invalidate();
            return true;
        }
        // A transform drag just ends here; fQuad keeps its new place until the selection is
        // committed or cancelled.
        if (selMode != 0) { selMode = 0; preview.Capture = false; preview.Invalidate(); }
        return true;
    }

    /// <summary>
    /// Returns whether the key was consumed by the selection tool.
    /// </summary>
    bool SelKey(Keys k)
    {
        // Escape is consumed only when something is in progress; it cancels the lifted selection,
        // the open polygon and any drag together.
        if (k == Keys.Escape && (fActive || pPoly.Count > 0 || selMode != 0))
        {
            if (fActive) CancelFloat();
            pPoly.Clear(); selMode = 0; preview.Capture = false; preview.Invalidate();
            return true;
        }
        // Enter commits a lifted selection first; otherwise it closes a polygon of 3 or more
        // points. With tool 3 it is consumed even when there is nothing to do.
        if (k == Keys.Return)
        {
            if (fActive) { CommitFloat(); return true; }
            if (pTool == 3 && pSelPoly && pPoly.Count >= 3)
            {
                OClip o = PaintTarget(); OvImage im = o != null ? ImageWarper.Load(o.File) : null;
                // The key counts as handled even when the image cannot be loaded.
                if (im != null) FinishPoly(o, im); return true;
            }
            return pTool == 3;
        }
        // Delete is consumed in every case, with or without a lifted selection.
        if (k == Keys.Delete) { if (fActive) DiscardFloat(); return true; }
        return false;
    }

    /// <summary>
    /// Draws only in paint mode, and only with tool 3 active or a lifted selection. Each outline is
    /// a thick black line under thin white dashes, so it shows on both light and dark pixels.
    /// </summary>
    void DrawSelection(Graphics g)
    {
        OClip o = paintMode ? PaintTarget() : null;
        if (o == null || (pTool != 3 && !fActive)) return;
        OvImage im = ImageWarper.Load(o.File); if (im == null) return;
        SmoothingMode smo = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        if (fActive)
        {
            PointF[] sq = LayerToScreen(o, im, fQuad);
            using (Pen dk = new Pen(Color.Black, 3)) g.DrawPolygon(dk, sq);
            using (Pen dash = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawPolygon(dash, sq);
            // Handles turn Theme.Sel while Ctrl is held or a corner drag runs, marking free corner
            // mode.
            using (SolidBrush hb = new SolidBrush((ModifierKeys & Keys.Control) != 0 || selMode == 4 ? Theme.Sel : Color.White))
                for (int k = 0; k < 4; k++) { g.FillRectangle(hb, sq[k].X - 5, sq[k].Y - 5, 10, 10); g.DrawRectangle(Pens.Black, sq[k].X - 5, sq[k].Y - 5, 10, 10); }
        }
        if (selMode == 5)
        {
            PointF[] sq = LayerToScreen(o, im, new[] { selA, new PointF(selB.X, selA.Y), selB, new PointF(selA.X, selB.Y) });
            using (Pen dk = new Pen(Color.Black, 3)) g.DrawPolygon(dk, sq);
            using (Pen dash = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawPolygon(dash, sq);
        }
        // The open polygon is drawn through its vertices plus the pointer; the first vertex gets a
        // square marker as the closing target.
        if (pPoly.Count > 0)
        {
            List<PointF> pl = new List<PointF>(LayerToScreen(o, im, pPoly.ToArray()));
            pl.Add(new PointF(selMouse.X, selMouse.Y));
            using (Pen dk = new Pen(Color.Black, 3)) g.DrawLines(dk, pl.ToArray());
            using (Pen dash = new Pen(Color.White, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawLines(dash, pl.ToArray());
            PointF first = pl[0];
            g.FillRectangle(Brushes.White, first.X - 4, first.Y - 4, 8, 8);
            g.DrawRectangle(Pens.Black, first.X - 4, first.Y - 4, 8, 8);
        }
        // The caller's smoothing mode is restored so later drawing is not changed.
        g.SmoothingMode = smo;
    }

    // ====== RIQUADRATURA DELLA TELA DEI LIVELLI DI DISEGNO ======
    // La tela del livello diventa il rettangolo r (in pixel della tela): i pixel restano al loro posto
    // sul fotogramma, la parte nuova è trasparente.
    bool ReframeLayer(OClip o, Rectangle r)
    {
        OvImage im = ImageWarper.Load(o.File);
        // An empty rectangle, or one equal to the whole canvas, returns false so callers skip
        // their refresh.
        if (im == null || r.Width < 1 || r.Height < 1) return false;
        if (r.X == 0 && r.Y == 0 && r.Width == im.Width && r.Height == im.Height) return false;
        // Frame size comes from the first clip, falling back to 1280×720.
        Media frame = Clips.Count > 0 ? FfmpegRunner.Cached(Clips[0].File) : null;
        double Wf = (frame != null && frame.Width > 0) ? frame.Width : 1280, Hf = (frame != null && frame.Height > 0) ? frame.Height : 720;
        // q0 is the layer's current quad on the frame; M maps canvas pixels to frame pixels.
        PointF[] q0 = ImageWarper.RefQuad(o, Wf, Hf);
        double[] M = ImageWarper.Homography(new[] { new PointF(0, 0), new PointF(im.Width, 0), new PointF(im.Width, im.Height), new PointF(0, im.Height) }, q0);
        if (M == null) return false;
        // corr holds where the new rectangle's corners sit on the frame now; the new layer must
        // place them in the same spots.
        PointF[] corr = { ImageWarper.ApplyH(M, new PointF(r.Left, r.Top)), ImageWarper.ApplyH(M, new PointF(r.Right, r.Top)),
                         ImageWarper.ApplyH(M, new PointF(r.Right, r.Bottom)), ImageWarper.ApplyH(M, new PointF(r.Left, r.Bottom)) };
        double layerW = o.Scale * Wf;                       // larghezza del livello in pixel del fotogramma
        double f = layerW / im.Width;                       // fattore di un pixel della tela, in pixel del fotogramma
        // Rotation of the layer, used to turn canvas offsets into frame offsets.
        double cs = Math.Cos(o.Rot * Math.PI / 180.0), sn = Math.Sin(o.Rot * Math.PI / 180.0);
        // Offset of the new rectangle's centre from the old one, in frame pixels. Example: canvas
        // 200 wide, Scale 0.25, Wf 1280 gives layerW 320 and f 1.6, so a centre moved 20 canvas pixels
        // right is 32 frame pixels, then rotated by Rot.
        double dxc = ((r.Left + r.Right) / 2.0 - im.Width / 2.0) * f, dyc = ((r.Top + r.Bottom) / 2.0 - im.Height / 2.0) * f;
        // The new centre is the old centre plus the centre offset rotated by Rot.
        double ncx = o.CenterX * Wf + dxc * cs - dyc * sn, ncy = o.CenterY * Hf + dxc * sn + dyc * cs;
        // The new size keeps the same density f, so pixels do not rescale.
        double nw = r.Width * f, nh = r.Height * f;
        float[] nwarp = null;
        // With a warp, each corner offset is where the corner must land (corr) minus where the
        // plain rotated rectangle puts it, turned back into layer axes and divided by the width
        // nw.
        if (o.HasWarp)
        {
            nwarp = new float[8];
            double[,] tgt = { { -nw / 2.0, -nh / 2.0 }, { nw / 2.0, -nh / 2.0 }, { nw / 2.0, nh / 2.0 }, { -nw / 2.0, nh / 2.0 } };
            for (int k = 0; k < 4; k++)
            {
                double cx = ncx + tgt[k, 0] * cs - tgt[k, 1] * sn, cy = ncy + tgt[k, 0] * sn + tgt[k, 1] * cs;
                double dx = corr[k].X - cx, dy = corr[k].Y - cy;
                nwarp[2 * k] = (float)((dx * cs + dy * sn) / nw);
                nwarp[2 * k + 1] = (float)((-dx * sn + dy * cs) / nw);
            }
        }
        // The new array starts at zero, which is fully transparent; only the overlap with the old
        // canvas is copied row by row. With r.X = -10, old column 0 lands at new column 10.
        int[] np = new int[r.Width * r.Height];
        Rectangle part = Rectangle.Intersect(r, new Rectangle(0, 0, im.Width, im.Height));
        for (int y = part.Top; y < part.Bottom; y++)
            Array.Copy(im.Pixels, y * im.Width + part.X, np, (y - r.Y) * r.Width + (part.X - r.X), part.Width);
        OvImage nim = new OvImage { Width = r.Width, Height = r.Height, Pixels = np };
        string path = NewPaintPath();
        // A save failure returns before o is touched, so the layer keeps its old canvas.
        try { SavePx(nim, path); }
        catch (Exception ex) { SetStatus("Non riesco a salvare il disegno: " + ex.Message); return false; }
        ImageWarper.Put(path, nim);
        // Keys are remapped while the old image sizes are still known.
        if (o.HasKeys) RemapKeys(o, im, r, Wf, Hf);
        // Scale stores the layer width as a fraction of the frame width.
        o.File = path; o.CenterX = ncx / Wf; o.CenterY = ncy / Hf; o.Scale = nw / Wf; o.Warp = nwarp;
        // la tela è cambiata: annulla e ripeti del disegno non valgono più
        pUndoL.Clear(); pRedoL.Clear(); ovThumbs.Clear();
        dirty = true; UpdateTitle();
        return true;
    }

    // Il movimento dei fotogrammi chiave segue il ritaglio: ogni angolo registrato va ritrovato sulla
    // nuova tela.
    void RemapKeys(OClip o, OvImage im, Rectangle r, double Wf, double Hf)
    {
        // from holds the old canvas corners and to holds the new rectangle in old canvas
        // coordinates.
        PointF[] from = { new PointF(0, 0), new PointF(im.Width, 0), new PointF(im.Width, im.Height), new PointF(0, im.Height) };
        PointF[] to = { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };
        foreach (OKey k in o.Keys)
        {
            if (k.HasQ)
            {
                PointF[] q = new PointF[4];
                // Corners holds x,y pairs as fractions of the frame size, so they are scaled to
                // frame pixels first.
                for (int a = 0; a < 4; a++) q[a] = new PointF((float)(k.Corners[2 * a] * Wf), (float)(k.Corners[2 * a + 1] * Hf));
                // Each key's old-canvas-to-frame mapping sends the new rectangle corners to where
                // they appeared in that key.
                double[] M = ImageWarper.Homography(from, q);
                if (M != null)
                {
                    PointF[] qn = new PointF[4];
                    for (int a = 0; a < 4; a++) qn[a] = ImageWarper.ApplyH(M, to[a]);
                    k.Corners = ImageWarper.KeyQ(qn, Wf, Hf);
                }
            }
            // Il ridisegno di un fotogramma chiave ha le misure della tela: si ritaglia allo stesso modo.
            if (k.Img != null)
            {
                OvImage ki = ImageWarper.Load(k.Img);
                // A redraw whose size differs from the old canvas is left as it is.
                if (ki == null || ki.Width != im.Width || ki.Height != im.Height) continue;
                int[] np = new int[r.Width * r.Height];
                Rectangle part = Rectangle.Intersect(r, new Rectangle(0, 0, ki.Width, ki.Height));
                for (int y = part.Top; y < part.Bottom; y++)
                    Array.Copy(ki.Pixels, y * ki.Width + part.X, np, (y - r.Y) * r.Width + (part.X - r.X), part.Width);
                OvImage nim = new OvImage { Width = r.Width, Height = r.Height, Pixels = np };
                string path = NewPaintPath();
                try { SavePx(nim, path); ImageWarper.Put(path, nim); k.Img = path; }
                catch { /* resta la versione precedente */ }
            }
        }
    }

    // Alla fine del tratto si tagliano i bordi vuoti: l'adesivo torna piccolo come il disegno.
    // Attenzione al fotogramma chiave: se il livello è animato, il pezzetto non si tocca.
    void TrimLayer(OClip o)
    {
        // Animated layers are not trimmed.
        if (o.HasKeys) return;
        OvImage im = ImageWarper.Load(o.File); if (im == null) return;
        // Finds the bounding box of pixels with nonzero alpha (the top byte of each ARGB value).
        int minx = im.Width, miny = im.Height, maxx = -1, maxy = -1;
        for (int y = 0; y < im.Height; y++)
        {
            int row = y * im.Width;
            for (int x = 0; x < im.Width; x++)
                if (im.Pixels[row + x] >> 24 != 0)
                { if (x < minx) minx = x; if (x > maxx) maxx = x; if (y < miny) miny = y; if (y > maxy) maxy = y; }
        }
        // A fully transparent canvas is left untouched.
        if (maxx < 0) return;
        // A 2 pixel margin is kept on each side; rt and bt are exclusive. Ink across x 50..80 on a
        // 200 wide canvas gives l 48 and rt 83, a width of 35.
        int l = Math.Max(0, minx - 2), tp = Math.Max(0, miny - 2);
        int rt = Math.Min(im.Width, maxx + 3), bt = Math.Min(im.Height, maxy + 3);
        // Views refresh only when the canvas really changed.
        if (ReframeLayer(o, new Rectangle(l, tp, rt - l, bt - tp)))
        { timeline.Invalidate(); preview.Invalidate(); UpdateOvInspector(); }
    }

    // Allarga la tela del livello di disegno fino a coprire tutto il fotogramma
    // (al massimo 4096 pixel per lato).
    void ExpandForPaint(OClip o)
    {
        OvImage im = ImageWarper.Load(o.File); if (im == null) return;
        Media fr = Clips.Count > 0 ? FfmpegRunner.Cached(Clips[0].File) : null;
        double Wf = (fr != null && fr.Width > 0) ? fr.Width : 1280, Hf = (fr != null && fr.Height > 0) ? fr.Height : 720;
        PointF[] q0 = ImageWarper.RefQuad(o, Wf, Hf);
        // This M goes the other way, from frame pixels to canvas pixels, so the frame corners can
        // be located on the canvas.
        double[] M = ImageWarper.Homography(q0, new[] { new PointF(0, 0), new PointF(im.Width, 0), new PointF(im.Width, im.Height), new PointF(0, im.Height) });
        if (M == null) return;
        PointF[] corners = { new PointF(0, 0), new PointF((float)Wf, 0), new PointF((float)Wf, (float)Hf),
                            new PointF(0, (float)Hf) };
        // The box starts as the current canvas, so the canvas can only grow.
        float minx = 0, miny = 0, maxx = im.Width, maxy = im.Height;
        foreach (PointF cpt in corners)
        {
            PointF p = ImageWarper.ApplyH(M, cpt);
            // A NaN corner means the mapping is degenerate, and nothing is changed.
            if (float.IsNaN(p.X) || float.IsNaN(p.Y)) return;
            minx = Math.Min(minx, p.X); maxx = Math.Max(maxx, p.X);
            miny = Math.Min(miny, p.Y); maxy = Math.Max(maxy, p.Y);
        }
        // The 0.001 margins stop float noise from adding a pixel: a maxx of 640.0004 rounds up to
        // 640, not 641.
        int ax = (int)Math.Floor(minx + 0.001), ay = (int)Math.Floor(miny + 0.001);
        int bx = (int)Math.Ceiling(maxx - 0.001), by = (int)Math.Ceiling(maxy - 0.001);
        ax = Math.Min(ax, 0); ay = Math.Min(ay, 0); bx = Math.Max(bx, im.Width); by = Math.Max(by, im.Height);
        // Expansion is skipped when a side would exceed 4096 pixels.
        if (bx - ax > 4096 || by - ay > 4096) return;
        ReframeLayer(o, new Rectangle(ax, ay, bx - ax, by - ay));
    }

    /// <summary>
    /// The lifted selection is committed before the drawing is flushed. The layer is trimmed only
    /// if it still exists after the flush.
    /// </summary>
    void PaintLeave()
    {
        CommitFloat();
        pPoly.Clear(); selMode = 0;
        OClip was = pEditO; pEditO = null;              // dopo il salvataggio il livello si ritaglia
        FlushPaint();
        if (was != null && OClips.Contains(was)) TrimLayer(was);
    }

    // ================= ANIMAZIONE: FOTOGRAMMI CHIAVE =================
    // La posizione di ogni livello interpola tra i fotogrammi chiave.
    SizeF FrameDimsF()
    {
        // Same 1280×720 fallback as in ReframeLayer.
        Media fr = Clips.Count > 0 ? FfmpegRunner.Cached(Clips[0].File) : null;
        return new SizeF((fr != null && fr.Width > 0) ? fr.Width : 1280, (fr != null && fr.Height > 0) ? fr.Height : 720);
    }
    // Il tempo del livello col cursore dentro, altrimenti -1.
    double OvRelTime(OClip o)
    {
        // The 1e-6 tolerance keeps a playhead a hair before Start inside the layer (Start 2.0,
        // playhead 1.9999995 gives 0). End is excluded, so a playhead of 5.0 on a layer ending at
        // 5.0 gives -1.
        double rel = Playhead - o.Start;
        return (rel < -1e-6 || Playhead >= o.End) ? -1 : Math.Max(0, rel);
    }
    // Vero al primo fotogramma del livello (o se segue un tracciamento): lì si modifica la base.
    bool OvAtBase(OClip o) { double r = OvRelTime(o); return r < FrameDur / 2 || (o.Follow && o.HasTrack); }
    // Il livello come appare al momento del cursore, col movimento già applicato (campionato, se animato).
    OClip OvShow(OClip o)
    {
        // Outside the layer, or without keys, the base layer itself is shown.
        double r = OvRelTime(o);
        if (r < 0 || !o.HasKeys) return o;
        SizeF fr = FrameDimsF();
        return ImageWarper.KeyframeClipAt(o, r, fr.Width, fr.Height);
    }
    // Il livello su cui si lavora: la base al primo fotogramma, altrimenti il livello al momento del cursore (una copia se non è animato).
    OClip OvWork(OClip o) { if (OvAtBase(o)) return o; SizeF fr = FrameDimsF(); OClip w = ImageWarper.KeyframeClipAt(o, OvRelTime(o), fr.Width, fr.Height); return ReferenceEquals(w, o) ? ImageWarper.Shadow(o) : w; }
    // Registra la posizione del livello di lavoro in un fotogramma chiave al momento del cursore.
    void OvStore(OClip o, OClip work)
    {
        // Receiving the same object means the edit was made on the base (OvAtBase also holds
        // outside the layer, where the time is -1), so no key is stored.
        if (ReferenceEquals(o, work)) return; SizeF fr = FrameDimsF(); double Wf = fr.Width, Hf = fr.Height;
        // f0 is kept to notice when EnsureKey swaps in a grown canvas through ExpandForPaint.
        PointF[] q = ImageWarper.RefQuad(work, Wf, Hf), q0 = ImageWarper.RefQuad(o, Wf, Hf); string f0 = o.File;
        OKey k = EnsureKey(o, OvRelTime(o));
        // When EnsureKey grew a drawing's canvas, the move from the old base to the working copy is
        // carried onto the grown base, so the key keeps the drawing's size.
        if (o.File != f0) { double[] M = ImageWarper.Homography(q0, q); q = ImageWarper.RefQuad(o, Wf, Hf); for (int a = 0; a < 4; a++) q[a] = ImageWarper.ApplyH(M, q[a]); }
        // The key stores the working copy's corners as frame fractions, together with its opacity.
        k.Corners = ImageWarper.KeyQ(q, Wf, Hf); k.Opacity = work.Opacity; RefreshKeyPanel();
    }
    // Il fotogramma chiave all'istante t secondi dall'inizio del livello: quello vicino oppure uno nuovo.
    // Prima del primo fotogramma chiave di un disegno, la sua tela si allarga a tutto il fotogramma.
    OKey EnsureKey(OClip o, double t)
    {
        // An existing key near t is reused rather than duplicated.
        OKey near = o.KeyNear(t); if (near != null) return near;
        // The first key of a drawing grows its canvas to the whole frame before any corners are
        // recorded.
        if (!o.HasKeys && IsPaintFile(o.File)) ExpandForPaint(o);
        near = new OKey { Time = Math.Max(0, t) };
        // Keys are kept sorted by time, and a negative t is clamped to 0.
        o.Keys.Add(near); o.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
        return near;
    }
    // Toglie i movimenti dei fotogrammi chiave; restano solo quelli con un ridisegno.
    static void ClearMotionKeys(OClip o)
    {
        // Corners are cleared on all keys; keys without a redraw are then removed, while redraw
        // keys stay without motion.
        if (!o.HasKeys) return;
        foreach (OKey k in o.Keys) k.Corners = null;
        o.Keys.RemoveAll(k => k.Img == null);
    }
    // Crea al momento del cursore un fotogramma chiave con una copia del disegno, se lì non c'è già un ridisegno.
    OClip EnsureRedrawTarget()
    {
        // Returns null when no layer is selected, when the playhead is at the first frame or past
        // the end, or when a redraw already exists there.
        if (OverlaySel < 0 || OverlaySel >= OClips.Count) return null;
        OClip o = OClips[OverlaySel];
        double t = Playhead - o.Start;
        if (t < FrameDur / 2 || Playhead >= o.End) return null;   // al primo fotogramma si ridisegna la base
        OKey near = o.KeyNear(t);
        if (near != null && near.Img != null) return null;
        string before = Snap();                                // stato da ripristinare se si annulla
        OKey key = EnsureKey(o, t);
        SizeF fr = FrameDimsF();
        // The copy starts from the drawing as sampled at t, which may already be an earlier
        // redraw.
        OClip at = ImageWarper.KeyframeClipAt(o, t, fr.Width, fr.Height);      // il disegno così com’è in questo momento
        OvImage bm = ImageWarper.Load(at.File); if (bm == null) return null;
        string file = NewPaintPath();
        OvImage nb = new OvImage { Width = bm.Width, Height = bm.Height, Pixels = (int[])bm.Pixels.Clone() };
        // If saving fails, a key created by this call is removed again.
        try { SavePx(nb, file); }
        catch (Exception ex) { SetStatus("Non riesco a creare il fotogramma chiave del disegno: " + ex.Message); if (near == null) o.Keys.Remove(key); return null; }
        ImageWarper.Put(file, nb);
        key.Img = file;
        // Commit receives the snapshot taken before the key was added, so an undo removes both the
        // key and its image.
        Commit(before); UpdateTitle(); RefreshKeyPanel(); timeline.Invalidate();
        SetStatus("Fotogramma chiave creato a +" + t.ToString("0.00", CultureInfo.InvariantCulture) + " s: il disegno cambia da qui in poi (si vede nell'elenco a destra).");
        return PaintTarget();
    }

    /// <summary>
    /// Controls are laid out top to bottom, with y advancing after each row.
    /// </summary>
    Panel BuildKeyPanel()
    {
        Panel kp = new Panel { BackColor = Theme.BackgroundDark, Dock = DockStyle.Bottom, Width = 280, Height = 232, Visible = false };
        kp.Controls.Add(new Panel { Left = 0, Top = 0, Height = 1, Dock = DockStyle.Top, BackColor = Theme.Line });
        int x = 14, y = 10;
        kp.Controls.Add(Lbl("FOTOGRAMMI CHIAVE", x, y, 250, Theme.Dim, Theme.CaptionFontBold));
        y += 22;
        Button bf = Btn("⏮  Primo fotogramma", x, y, 124, 28, Theme.BackgroundLight, () => KeyGoFirst(), "Porta il cursore al fotogramma 1: l'inizio dell'immagine, dove si impostano posizione e disegno di partenza", Theme.CaptionFont);
        Button bl = Btn("Ultimo fotogramma  ⏭", x + 130, y, 124, 28, Theme.BackgroundLight, () => KeyGoLast(), "Porta il cursore all'ultimo fotogramma dell'immagine", Theme.CaptionFont);
        kp.Controls.AddRange(new Control[] { bf, bl });
        y += 34;
        keyList = new ListBox { Left = x, Top = y, Width = 252, Height = 88, BackColor = Theme.BackgroundMid, ForeColor = Theme.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = Theme.CaptionFont, IntegralHeight = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // Picking a key in the list moves the playhead to it.
        keyList.SelectedIndexChanged += (s, e) => KeyListPick();
        // Delete in the list removes the selected key.
        keyList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { KeyDeleteSel(); e.Handled = true; } };
        kp.Controls.Add(keyList);
        y += 94;
        bKeyDel = Btn("Elimina chiave", x, y, 124, 26, Theme.BackgroundLight, () => KeyDeleteSel(), "Toglie il fotogramma chiave scelto nell'elenco (il fotogramma 1 non si elimina)", Theme.CaptionFont);
        bKeyReset = Btn("Azzera movimenti", x + 130, y, 124, 26, Theme.BackgroundLight, () => KeyResetMoves(),
            "Toglie tutti i movimenti dei fotogrammi chiave (i ridisegni restano)", Theme.CaptionFont);
        kp.Controls.AddRange(new Control[] { bKeyDel, bKeyReset });
        y += 30;
        keyHint = new Label { Text = "Muovi o ridisegna in un punto diverso dal fotogramma 1: nasce un fotogramma chiave e il movimento si anima.",
            Left = x, Top = y, Width = 252, Height = 40, ForeColor = Theme.Dim, Font = Theme.CaptionFont, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        kp.Controls.Add(keyHint);
        return kp;
    }
    /// <summary>
    /// Jumps to the layer's first frame, where the base is edited.
    /// </summary>
    void KeyGoFirst() { if (OverlaySel < 0 || OverlaySel >= OClips.Count) return; SetPlayheadExact(OClips[OverlaySel].Start); timeline.EnsureVisible(Playhead); UpdateOvInspector(); preview.Invalidate(); }
    /// <summary>
    /// The last frame starts one FrameDur before End, but never before Start.
    /// </summary>
    void KeyGoLast() { if (OverlaySel < 0 || OverlaySel >= OClips.Count) return; OClip o = OClips[OverlaySel]; SetPlayheadExact(Math.Max(o.Start, o.End - FrameDur)); timeline.EnsureVisible(Playhead); UpdateOvInspector(); preview.Invalidate(); }
    void KeyListPick()
    {
        // While keySync is set the pick is ignored; indexes outside keyItems are ignored too.
        if (keySync || OverlaySel < 0 || OverlaySel >= OClips.Count || keyList.SelectedIndex < 0 || keyList.SelectedIndex >= keyItems.Count) return;
        OClip o = OClips[OverlaySel]; OKey k = keyItems[keyList.SelectedIndex];
        // A null entry stands for the base and maps to time 0.
        SetPlayheadExact(o.Start + (k == null ? 0 : k.Time));
        timeline.EnsureVisible(Playhead); UpdateOvInspector(); preview.Invalidate();
    }
    void KeyDeleteSel()
    {
        // Index 0 is the first frame and cannot be deleted, so the selection must be 1 or higher.
        if (OverlaySel < 0 || OverlaySel >= OClips.Count || keyList.SelectedIndex < 1 || keyList.SelectedIndex >= keyItems.Count) return;
        OClip o = OClips[OverlaySel]; OKey k = keyItems[keyList.SelectedIndex];
        // The removal runs inside OvEdit, and the panel is rebuilt afterwards.
        OvEdit(() => { o.Keys.Remove(k); UpdateOvInspector(); });
        RefreshKeyPanel();
    }
    // Azzera solo i movimenti dei fotogrammi chiave; i ridisegni restano.
    void KeyResetMoves()
    {
        if (OverlaySel < 0 || OverlaySel >= OClips.Count) return;
        OClip o = OClips[OverlaySel];
        if (!o.HasKeys || !o.Keys.Any(k => k.HasQ)) { SetStatus("Non ci sono movimenti da azzerare."); return; }
        // Same rule as ClearMotionKeys, run inside OvEdit.
        OvEdit(() => { foreach (OKey k in o.Keys) k.Corners = null; o.Keys.RemoveAll(k => k.Img == null); UpdateOvInspector(); });
        RefreshKeyPanel();
        SetStatus("Movimenti azzerati: l'immagine resta come al fotogramma 1 (i ridisegni sono rimasti).");
    }
    /// <summary>
    /// Labels a key, for example Time 1.5 with corners and a redraw gives "◆  +1.50 s   movimento +
    /// ridisegno". Keys at or past dur are marked as beyond the end; the time uses the current
    /// culture.
    /// </summary>
    static string KeyText(OKey k, double dur)
    {
        string s = (k.HasQ && k.Img != null) ? "movimento + ridisegno" : (k.Img != null) ? "ridisegno" : "movimento";
        return "◆  +" + k.Time.ToString("0.00") + " s   " + s + (k.Time >= dur ? "  (oltre la fine)" : "");
    }
}
