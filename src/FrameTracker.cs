/*
 * Decodes a time span of a video into grayscale frames through an external ffmpeg process, then
 * tracks points across those frames by template matching. Each point's 21x21 reference patch is
 * searched near a predicted position by sum of absolute differences plus a distance penalty,
 * refined to sub-pixel, and slowly blended with good matches. Tracking runs forward and then
 * backward from the reference frame, each direction starting from its own copy of the templates.
 * PickPoints picks corner-like points inside a quad on a 4x4 grid. TrackMulti tracks them
 * together, using a fitted shared model to replace outliers and velocity extrapolation when too
 * few points match; Smooth then averages each path over five frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

// Автоподбор точек привязки и их отслеживание по всему ролику (без ручных меток).
internal static class FrameTracker {
    // кадры видео, декодированные ffmpeg в grayscale WxH
    public static List<byte[]> Decode(string file, double srcStart, double dur, int W, int H,
                                      string zoomFilter, Func<bool> cancel) {
        // Scales to fit inside WxH keeping aspect, pads centered, and inserts zoomFilter between
        // the format and fps steps, so it must be empty or start with a comma; the final gray
        // format makes every frame exactly W*H bytes at 30 fps.
        string vf = "scale=" + W + ":" + H + ":force_original_aspect_ratio=decrease,pad=" + W + ":" + H + ":(ow-iw)/2:(oh-ih)/2,setsar=1,format=yuv420p" + zoomFilter + ",fps=30,format=gray";
        var psi = new ProcessStartInfo(FfmpegRunner.Tool("ffmpeg"),
            "-v error -ss " + FfmpegRunner.FormatNumber(srcStart) + " -t " + FfmpegRunner.FormatNumber(dur) + " -i " + FfmpegRunner.Quote(file) + " -vf " + FfmpegRunner.Quote(vf) + " -f rawvideo -pix_fmt gray -");
        psi.UseShellExecute = false; psi.RedirectStandardOutput = true; psi.CreateNoWindow = true;
        var frames = new List<byte[]>();
        var p = Process.Start(psi);
        Stream s = p.StandardOutput.BaseStream;
        // Bytes per raw gray frame, e.g. 640x360 gives 230400.
        int fs = W * H;
        try {
            while (true) {
                // On cancel the process is killed and the frames already read are returned.
                if (cancel != null && cancel()) { try { p.Kill(); } catch { } break; }
                byte[] f = new byte[fs]; int got = 0, r;
                while (got < fs && (r = s.Read(f, got, fs - got)) > 0) got += r;
                // A short trailing chunk at end of stream is discarded rather than returned as a
                // frame.
                if (got < fs) break;
                frames.Add(f);
            }
        } finally { try { if (!p.HasExited) p.Kill(); } catch { } p.Dispose(); }
        return frames;
    }

    // Отслеживание одной точки от опорного кадра в обе стороны. Возвращает
    // [0..2*nF) позиции (x,y) для каждого кадра.
    public static float[] TrackOne(List<byte[]> fr, int W, int H, int refIdx, PointF p0, Func<bool> cancel) {
        int nF = fr.Count;
        // Layout is x at 2k and y at 2k+1 for frame k; frames not reached before cancel stay at
        // zero.
        var path = new float[2 * nF];
        int R = 10, W2 = 2 * R + 1;
        var tpl = new float[W2 * W2];
        // The template center is clamped so the 21x21 patch stays inside the frame, while the path
        // stores the unclamped p0.
        int rx = Clamp((int)Math.Round(p0.X), R, W - R - 1), ry = Clamp((int)Math.Round(p0.Y), R, H - R - 1);
        Patch(fr[refIdx], W, rx, ry, R, tpl);
        path[2 * refIdx] = p0.X; path[2 * refIdx + 1] = p0.Y;
        for (int dir = 0; dir < 2; dir++) {
            // Each direction restarts from the reference template, p0 and zero velocity, so
            // forward drift cannot leak into the backward pass.
            var t = (float[])tpl.Clone();
            float cx = p0.X, cy = p0.Y; float vx = 0, vy = 0;
            int step = dir == 0 ? 1 : -1;
            for (int k = refIdx + step; k >= 0 && k < nF; k += step) {
                if (cancel != null && cancel()) return path;
                // Search radius 16 around the velocity-predicted position.
                Step(fr[k], W, H, R, 16, t, ref cx, ref cy, ref vx, ref vy);
                path[2 * k] = cx; path[2 * k + 1] = cy;
            }
        }
        return path;
    }
    static int Clamp(int v, int a, int b) { return v < a ? a : (v > b ? b : v); }
    /// <summary>
    /// Copies the (2R+1)^2 patch row by row; callers clamp the center so every index is in range.
    /// </summary>
    static void Patch(byte[] fr, int W, int cx, int cy, int R, float[] dst) {
        int t = 0;
        for (int y = cy - R; y <= cy + R; y++) { int row = y * W; for (int x = cx - R; x <= cx + R; x++) dst[t++] = fr[row + x]; }
    }
    /// <summary>
    /// Stops after any row once the partial sum reaches best, so the returned value is then only a
    /// lower bound useful for comparison.
    /// </summary>
    static float Sad(byte[] fr, int W, int cx, int cy, int R, float[] t, float best) {
        float s = 0; int t2 = 0;
        for (int y = cy - R; y <= cy + R; y++) { int row = y * W; for (int x = cx - R; x <= cx + R; x++) { float dd = fr[row + x] - t[t2++]; s += dd < 0 ? -dd : dd; } if (s >= best) return s; }
        return s;
    }
    /// <summary>
    /// Scores each candidate as SAD plus 0.35 times the squared distance from the prediction, e.g.
    /// an offset of (3,4) adds 0.35*25 = 8.75, which favors the nearer of similar matches.
    /// </summary>
    static void Step(byte[] fr, int W, int H, int R, int S, float[] tpl, ref float cx, ref float cy, ref float vx, ref float vy) {
        int W2 = 2 * R + 1;
        int cxi = Clamp((int)Math.Round(cx + vx), R, W - R - 1), cyi = Clamp((int)Math.Round(cy + vy), R, H - R - 1);
        int bx = cxi, by = cyi; float bestScore = float.MaxValue, bestSad = float.MaxValue;
        for (int y = Math.Max(R, cyi - S); y <= Math.Min(H - R - 1, cyi + S); y++)
        for (int x = Math.Max(R, cxi - S); x <= Math.Min(W - R - 1, cxi + S); x++) {
            float prox = 0.35f * ((x - cxi) * (x - cxi) + (y - cyi) * (y - cyi));
            // SAD is never negative, so a candidate whose penalty alone reaches the best score
            // cannot win.
            if (prox >= bestScore) continue;
            float sad = Sad(fr, W, x, y, R, tpl, bestScore - prox);
            float sc = sad + prox;
            if (sc < bestScore) { bestScore = sc; bestSad = sad; bx = x; by = y; }
        }
        // Mean absolute difference per pixel; with R = 10 the patch has 441 pixels.
        float per = bestSad / (W2 * W2);
        // On occlusion the position stays where it was, velocity resets, and the template is left
        // untouched.
        if (per > 40f) { vx = 0; vy = 0; return; }  // окклюзия
        // подквадратичное уточнение
        float fx = bx, fy = by;
        // Fits a parabola through the SAD at bx-1, bx, bx+1 and moves to its vertex; e.g. qm=300,
        // best=200, qp=260 gives den=160 and fx = bx + 0.5*40/160 = bx + 0.125. It is skipped at
        // the window edge or when the curve is not a minimum.
        if (bx > R && bx < W - R - 1) { float qm = Sad(fr, W, bx - 1, by, R, tpl, float.MaxValue), qp = Sad(fr, W, bx + 1, by, R, tpl, float.MaxValue); float den = qm - 2 * bestSad + qp; if (den > 1e-3f) fx = bx + 0.5f * (qm - qp) / den; }
        if (by > R && by < H - R - 1) { float qm = Sad(fr, W, bx, by - 1, R, tpl, float.MaxValue), qp = Sad(fr, W, bx, by + 1, R, tpl, float.MaxValue); float den = qm - 2 * bestSad + qp; if (den > 1e-3f) fy = by + 0.5f * (qm - qp) / den; }
        // Keeps the sub-pixel correction within one pixel of the integer match.
        fx = Math.Max(bx - 1f, Math.Min(bx + 1f, fx)); fy = Math.Max(by - 1f, Math.Min(by + 1f, fy));
        // Velocity is half the previous velocity plus half this frame's displacement.
        vx = 0.5f * vx + 0.5f * (fx - cx); vy = 0.5f * vy + 0.5f * (fy - cy); cx = fx; cy = fy;
        // чуть-чуть обновляем эталон, когда хорош
        if (per < 22f) {
            var np = new float[W2 * W2]; Patch(fr, W, bx, by, R, np);
            for (int i = 0; i < np.Length; i++) tpl[i] = 0.9f * tpl[i] + 0.1f * np[i];
        }
    }

    // --- подбор ---
    static bool InConvex(PointF p, PointF[] q) {
        // Counts the sign of the cross product of each edge with the point; the point is inside
        // when no two signs disagree, for either winding order, and points on an edge count as
        // inside.
        int pos = 0, neg = 0;
        for (int e = 0; e < q.Length; e++) {
            PointF a = q[e], b = q[(e + 1) % q.Length];
            double cr = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (cr > 0) pos++; else if (cr < 0) neg++;
        }
        return pos == 0 || neg == 0;  // внутри выпуклой оболочки
    }
    // Вернёт 4+ устойчивых фичепоинтов, разнесённых по сетке 4x4.
    public static PointF[] PickPoints(byte[] f, int W, int H, PointF[] q) {
        var qq = new PointF[q.Length];
        PointF c = new PointF(q.Average(p => p.X), q.Average(p => p.Y));
        // Shrinks the quad 5 percent toward its centroid so candidates stay off its border.
        for (int i = 0; i < q.Length; i++) qq[i] = new PointF(c.X + 0.95f * (q[i].X - c.X), c.Y + 0.95f * (q[i].Y - c.Y));
        int margin = 17; // отступ от краёв кадра
        // The 17-pixel margin keeps the 9x9 gradient window and its one-pixel neighbours inside
        // the frame, and also satisfies TrackMulti's R+2 liveness check.
        int x0 = (int)Math.Max(margin, qq.Min(p => p.X)), x1 = (int)Math.Min(W - margin - 1, qq.Max(p => p.X));
        int y0 = (int)Math.Max(margin, qq.Min(p => p.Y)), y1 = (int)Math.Min(H - margin - 1, qq.Max(p => p.Y));
        // Smallest eigenvalue per cell of a 4x4 grid, strictly inside the convex area
        const int cols = 4, rows = 4;
        var best = new PointF[cols * rows]; var bestR = new float[cols * rows]; var seen = new bool[cols * rows];
        if (x1 > x0 && y1 > y0) {
            // Candidates are sampled every third pixel of the bounding box.
            for (int y = y0; y <= y1; y += 3)
            for (int x = x0; x <= x1; x += 3) {
                if (!InConvex(new PointF(x, y), qq)) continue;
                double sIx = 0, sIy = 0, sIxy = 0;
                // Builds the gradient structure tensor over a 9x9 window from central differences.
                for (int v = -4; v <= 4; v++) for (int u = -4; u <= 4; u++) {
                    int p = (y + v) * W + (x + u);
                    double gx = f[p + 1] - f[p - 1], gy = f[p + W] - f[p - W];
                    sIx += gx * gx; sIy += gy * gy; sIxy += gx * gy;
                }
                double tr = sIx + sIy, det = sIx * sIy - sIxy * sIxy;
                double rr = Math.Sqrt(Math.Max(0.0, tr * tr / 4.0 - det));
                // Smaller eigenvalue of [[sIx, sIxy], [sIxy, sIy]]; it is large only when the
                // gradient is strong in two directions, as at a corner.
                float minEig = (float)(tr / 2.0 - rr);
                // Maps the point to a grid column and row, e.g. x0=100, x1=299, x=250 gives column
                // 150*4/200 = 3.
                int gc = Math.Min(cols - 1, (x - x0) * cols / (x1 - x0 + 1)), gr = Math.Min(rows - 1, (y - y0) * rows / (y1 - y0 + 1));
                int cell = gr * cols + gc;
                if (!seen[cell] || minEig > bestR[cell]) { seen[cell] = true; bestR[cell] = minEig; best[cell] = new PointF(x, y); }
            }
        }
        float topR = 0; for (int i = 0; i < cols * rows; i++) if (seen[i] && bestR[i] > topR) topR = bestR[i];
        // оставляем угловые кандидаты, не требуя полной текстурной клетки
        var chosen = new List<PointF>();
        // Keeps each cell whose best response is positive and at least 12 percent of the strongest
        // cell, so up to 16 points.
        for (int i = 0; i < cols * rows; i++) if (seen[i] && bestR[i] >= 0.12f * topR && bestR[i] > 0) chosen.Add(best[i]);
        // Pads to four points, placed 55 percent of the way from the centroid to each of q's first
        // four vertices; this indexes q[0..3], so q needs four vertices whenever fewer than four
        // cells qualify.
        for (int e = 0; chosen.Count < 4 && e < 4; e++) chosen.Add(new PointF(c.X + 0.55f * (q[e].X - c.X), c.Y + 0.55f * (q[e].Y - c.Y)));
        return chosen.ToArray();
    }

    // --- отслеживание ---
    sealed class AffineModel {
        /// <summary>
        /// Starts as the identity; Apply computes M*p + t.
        /// </summary>
        public double M11 = 1, M12, M21, M22 = 1, tx, ty;
        public PointF Apply(PointF p) { return new PointF((float)(M11 * p.X + M12 * p.Y + tx), (float)(M21 * p.X + M22 * p.Y + ty)); }
    }
    static double Dist(PointF a, PointF b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
    /// <summary>
    /// Picks the model by data: identity for no points, translation for one point or coincident
    /// reference points, full affine for six or more well-spread points, otherwise a similarity.
    /// </summary>
    static AffineModel FitModel(List<PointF> r, List<PointF> p) {  // r->p: тождество, сдвиг, подобие или аффинная модель
        int n = r.Count;
        AffineModel A = new AffineModel();
        if (n == 0) return A;
        double rx = r.Average(q => q.X), ry = r.Average(q => q.Y), px = p.Average(q => q.X), py = p.Average(q => q.Y);
        if (n == 1) { A.tx = px - rx; A.ty = py - ry; return A; }
        double sSR = 0, sSI = 0, sV = 0, sD2 = 0, varX = 0, covXY = 0, varY = 0, sUX = 0, sUY = 0, sVX = 0, sVY = 0;
        for (int i = 0; i < n; i++) {
            double x = r[i].X - rx, y = r[i].Y - ry, u = p[i].X - px, v = p[i].Y - py;
            sSR += x * u + y * v; sSI += x * v - y * u; sV += x * x + y * y; sD2 += u * u + v * v;
            varX += x * x; covXY += x * y; varY += y * y;
            sUX += u * x; sUY += u * y; sVX += v * x; sVY += v * y;
        }
        if (sV < 1e-9) { A.tx = px - rx; A.ty = py - ry; return A; }
        double det = varX * varY - covXY * covXY;
        // Когда точек достаточно (6+) и они не вырождены, считаем центрированную
        // матрицу методом наименьших квадратов; иначе — подобие.
        if (n >= 6 && det > 1e-6 * (varX + varY) * (varX + varY)) {
            // Solves the centered least-squares normal equations with the covariance matrix by
            // Cramer's rule, one row of the matrix per output coordinate.
            A.M11 = (sUX * varY - sUY * covXY) / det;
            A.M12 = (sUY * varX - sUX * covXY) / det;
            A.M21 = (sVX * varY - sVY * covXY) / det;
            A.M22 = (sVY * varX - sVX * covXY) / det;
        } else {
            // Scale is the ratio of RMS spreads, and the angle comes from the summed cross and dot
            // products; e.g. points rotated 90 degrees at equal spread give sSR=0, sSI>0, so
            // th=pi/2 and sc=1.
            double sc = Math.Sqrt(sD2 / sV), th = Math.Atan2(sSI, sSR);
            A.M11 = sc * Math.Cos(th); A.M12 = -sc * Math.Sin(th); A.M21 = sc * Math.Sin(th); A.M22 = sc * Math.Cos(th);
        }
        // Translation maps the reference centroid exactly onto the tracked centroid.
        A.tx = px - (A.M11 * rx + A.M12 * ry);
        A.ty = py - (A.M21 * rx + A.M22 * ry);
        return A;
    }

    // Многоточечное отслеживание: поиск по каждой точке + устойчивость для точек-выбросов.
    // Возвращает массив путей на точку; [0..2*nF)).
    public static float[][] TrackMulti(List<byte[]> fr, int W, int H, int refIdx, PointF[] refPts,
                                       Func<bool> cancel, Action<double> prog) {
        int nF = fr.Count, nP = refPts.Length;
        var paths = new float[nP][];
        var tpls = new float[nP][];
        var alive = new bool[nP];
        int nAlive = 0;
        int R = 10, W2 = 2 * R + 1;
        for (int j = 0; j < nP; j++) {
            paths[j] = new float[2 * nF]; tpls[j] = new float[W2 * W2];
            // Points within R+2 of an edge are never searched, but they still move with the model
            // or the extrapolation.
            alive[j] = refPts[j].X >= R + 2 && refPts[j].X <= W - R - 1 - 2 && refPts[j].Y >= R + 2 && refPts[j].Y <= H - R - 1 - 2;
            if (alive[j]) nAlive++;
            int rx = Clamp((int)Math.Round(refPts[j].X), R, W - R - 1), ry = Clamp((int)Math.Round(refPts[j].Y), R, H - R - 1);
            Patch(fr[refIdx], W, rx, ry, R, tpls[j]);
            paths[j][2 * refIdx] = refPts[j].X; paths[j][2 * refIdx + 1] = refPts[j].Y;
        }
        // At most 3 inliers are required and at least 1, e.g. two live points require both.
        int minInliers = Math.Max(1, Math.Min(3, nAlive));
        // Progress counts steps over both directions together, and the two passes cover nF-1
        // frames in total.
        int done = 0, total = Math.Max(1, nF - 1);
        for (int dir = 0; dir < 2; dir++) {
            int step = dir == 0 ? 1 : -1;
            // копии шаблонов на каждое направление
            var tpl = new float[nP][]; for (int j = 0; j < nP; j++) tpl[j] = (float[])tpls[j].Clone();
            var cur = (PointF[])refPts.Clone();
            // Shared predicted shift added to every point's search center.
            float lastDx = 0, lastDy = 0;
            // Recent positions from successfully tracked frames only, capped at 12, used to
            // estimate velocity when tracking fails.
            var trail = new List<PointF[]>(); trail.Add((PointF[])cur.Clone());
            PointF[] vel = null;
            int miss = 0;
            for (int k = refIdx + step; k >= 0 && k < nF; k += step) {
                if (cancel != null && cancel()) return paths;
                var got = new PointF[nP];
                var found = new bool[nP];
                var sadn = new float[nP];
                // 1) независимый поиск каждой точки от её предыдущей позиции
                for (int j = 0; j < nP; j++) {
                    if (!alive[j]) continue;
                    int cxi = (int)Math.Round(cur[j].X + lastDx), cyi = (int)Math.Round(cur[j].Y + lastDy);
                    // Points predicted too close to an edge are not searched this frame.
                    if (cxi < R + 2 || cxi > W - R - 1 - 2 || cyi < R + 2 || cyi > H - R - 1 - 2) continue;
                    int bx = cxi, by = cyi; float bestScore = float.MaxValue, bestSad = float.MaxValue;
                    for (int y = Math.Max(R, cyi - 12); y <= Math.Min(H - R - 1, cyi + 12); y++)
                    for (int x = Math.Max(R, cxi - 12); x <= Math.Min(W - R - 1, cxi + 12); x++) {
                        float prox = 0.35f * ((x - cxi) * (x - cxi) + (y - cyi) * (y - cyi));
                        if (prox >= bestScore) continue;
                        float sad = Sad(fr[k], W, x, y, R, tpl[j], bestScore - prox);
                        float sc = sad + prox;
                        if (sc < bestScore) { bestScore = sc; bestSad = sad; bx = x; by = y; }
                    }
                    float per = bestSad / (W2 * W2);
                    // Per-point occlusion threshold; such points are left to the model.
                    if (per > 38f) continue;  // окклюзия
                    float fx = bx, fy = by;
                    if (bx > R && bx < W - R - 1) { float qm = Sad(fr[k], W, bx - 1, by, R, tpl[j], float.MaxValue), qp = Sad(fr[k], W, bx + 1, by, R, tpl[j], float.MaxValue); float den = qm - 2 * bestSad + qp; if (den > 1e-3f) fx = bx + 0.5f * (qm - qp) / den; }
                    if (by > R && by < H - R - 1) { float qm = Sad(fr[k], W, bx, by - 1, R, tpl[j], float.MaxValue), qp = Sad(fr[k], W, bx, by + 1, R, tpl[j], float.MaxValue); float den = qm - 2 * bestSad + qp; if (den > 1e-3f) fy = by + 0.5f * (qm - qp) / den; }
                    fx = Math.Max(bx - 1f, Math.Min(bx + 1f, fx)); fy = Math.Max(by - 1f, Math.Min(by + 1f, fy));
                    got[j] = new PointF(fx, fy); found[j] = true; sadn[j] = per;
                }
                // 2) подгонка общей модели к отслеженному страхует точку, которая соскользнула
                var ii = new List<int>();
                for (int j = 0; j < nP; j++) if (found[j]) ii.Add(j);
                AffineModel mdl = null;
                // Fits, then drops the single worst residual while it exceeds max(2.5, 3 x median)
                // and refits; e.g. residuals 0.5, 0.8, 1.0, 9.0 give median 1.0 and tau 3.0, so
                // 9.0 is dropped. Fits with fewer than three points are kept unchecked.
                while (ii.Count >= 1) {
                    mdl = FitModel(ii.Select(j => refPts[j]).ToList(), ii.Select(j => got[j]).ToList());
                    if (ii.Count < 3) break;
                    var d = ii.Select(j => Dist(mdl.Apply(refPts[j]), got[j])).ToList();
                    // порог: три медианы невязки, но не меньше 2.5 px
                    var median = d.OrderBy(v => v).ElementAt(d.Count / 2);
                    double tau = Math.Max(2.5, 3.0 * median);
                    double worst = d.Max();
                    if (worst <= tau) break;
                    ii.RemoveAt(d.IndexOf(worst));  // наихудший выброс
                }
                float mdlDx = 0, mdlDy = 0;
                // Too few reliable points, so all points coast on their earlier velocity.
                if (ii.Count < minInliers) {
                    // Надёжных точек мало — экстраполируем по предыдущей скорости с затуханием.
                    if (vel == null) {
                        vel = new PointF[nP];
                        // Velocity is computed once per gap, as the mean displacement over up to
                        // eight trail steps.
                        int span = Math.Min(8, trail.Count - 1);
                        miss = 0;
                        for (int j = 0; j < nP; j++) vel[j] = span >= 1 ? new PointF((trail[trail.Count - 1][j].X - trail[trail.Count - 1 - span][j].X) / span, (trail[trail.Count - 1][j].Y - trail[trail.Count - 1 - span][j].Y) / span) : new PointF(0, 0);
                    }
                    // The first coasting frame uses the full velocity, and each later one is
                    // scaled by another 0.998.
                    float decay = (float)Math.Pow(0.998, miss++);
                    for (int j = 0; j < nP; j++) {
                        var p2 = new PointF(cur[j].X + vel[j].X * decay, cur[j].Y + vel[j].Y * decay);
                        mdlDx += p2.X - cur[j].X; mdlDy += p2.Y - cur[j].Y;
                        cur[j] = p2;
                        paths[j][2 * k] = p2.X; paths[j][2 * k + 1] = p2.Y;
                    }
                    lastDx = mdlDx / nP; lastDy = mdlDy / nP;
                    done++;
                    if (prog != null && (done & 7) == 0) prog(Math.Min(1.0, (double)done / total));
                    continue;
                }
                // Clearing vel makes the next gap compute a fresh velocity from the updated trail.
                vel = null;
                // 3) инлайеры берут найденную позицию, выбросы — позицию по модели
                var isInlier = new bool[nP]; foreach (int j in ii) isInlier[j] = true;
                for (int j = 0; j < nP; j++) {
                    // Outliers, unfound and dead points take the model applied to their reference
                    // positions, which maps the reference frame straight to this frame, so their
                    // placement does not accumulate frame-to-frame drift.
                    var p2 = isInlier[j] ? got[j] : mdl.Apply(refPts[j]);
                    mdlDx += p2.X - cur[j].X; mdlDy += p2.Y - cur[j].Y;
                    cur[j] = p2;
                    paths[j][2 * k] = p2.X; paths[j][2 * k + 1] = p2.Y;
                    // Only inliers with good matches update their templates, blending 8 percent of
                    // the new patch.
                    if (isInlier[j] && sadn[j] < 22f) {
                        int rx = Clamp((int)Math.Round(p2.X), R, W - R - 1), ry = Clamp((int)Math.Round(p2.Y), R, H - R - 1);
                        var np = new float[W2 * W2]; Patch(fr[k], W, rx, ry, R, np);
                        for (int i = 0; i < np.Length; i++) tpl[j][i] = 0.92f * tpl[j][i] + 0.08f * np[i];
                    }
                }
                // Prediction is half the old shift plus half this frame's mean displacement.
                lastDx = 0.5f * lastDx + 0.5f * mdlDx / nP;
                lastDy = 0.5f * lastDy + 0.5f * mdlDy / nP;
                trail.Add((PointF[])cur.Clone());
                if (trail.Count > 12) trail.RemoveAt(0);
                done++;
                if (prog != null && (done & 7) == 0) prog(Math.Min(1.0, (double)done / total));
            }
        }
        return paths;
    }

    /// <summary>
    /// Averages frames i-2..i+2 per coordinate from an unmodified copy, so results do not feed into
    /// each other; path must hold 2n values, and at i=0 only frames 0..2 count.
    /// </summary>
    public static void Smooth(float[] path, int n) {
        // сглаживание бегущим средним по 5 кадрам (у краёв окно укорачивается)
        var src = (float[])path.Clone();
        for (int i = 0; i < n; i++)
            for (int c = 0; c < 2; c++) {
                float s = 0; int cnt = 0;
                for (int j = i - 2; j <= i + 2; j++) { if (j < 0 || j >= n) continue; s += src[2 * j + c]; cnt++; }
                path[2 * i + c] = s / cnt;
            }
    }
}
