using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static class OvTrack {

  // Inseguimento del movimento del video sotto l'immagine (tasto "Segui il     //
  // video"). Si decodifica a 30 fps il tratto della clip sotto il cursore che   //
  // si sovrappone all'immagine, si scelgono i punti nel fotogramma del cursore  //
  // e se ne segue la traiettoria su tutti i fotogrammi. Le traiettorie,         //
  // smussate e normalizzate, finiscono nell'immagine (Ref/Track/Follow).        //
  // Restituisce null se tutto ok, altrimenti il messaggio da mostrare.          //
  public static string Run(List<Clip> clips, OClip o, double refTime, Func<bool> cancel, Action<double> prog) {
    TrackBounds tb = new TrackBounds();
    if (clips.Count == 0) return "Non c'è nessun video nel montaggio.";
    // The small tolerance lets a cursor sitting exactly on the image start still pass despite
    // rounding; the end is exclusive.
    if (refTime < o.Start - 1e-6 || refTime >= o.End)
      return "Metti il cursore della timeline dentro l'immagine, sul fotogramma dove l'hai posizionata, poi premi di nuovo \"Segui il video\".";

    // inizio di ogni clip sulla timeline
    double[] starts = new double[clips.Count];
    double tot = 0d;
    for (int c = 0; c < clips.Count; c++) { starts[c] = tot; tot += clips[c].Dur; }
    int ci = -1;
    // Clips lie end to end on half-open spans, so at most one clip matches.
    for (int c = 0; c < clips.Count; c++) if (refTime >= starts[c] && refTime < starts[c] + clips[c].Dur) ci = c;
    if (ci < 0) return "Non c'è nessun video sotto il cursore.";

    Clip clip = clips[ci];
    double cStart = starts[ci], cEnd = cStart + clip.Dur;
    double t0 = Math.Max(o.Start, cStart), t1 = Math.Min(o.End, cEnd);
    if (t1 - t0 < 0.2) return "L'immagine e il video si sovrappongono per troppo poco tempo.";

    Media info = FfmpegRunner.Info(clips[0].File);
    double aspect = info.Width > 0 && info.Height > 0 ? (double)info.Width / info.Height : 16.0 / 9.0;
    tb.Width = 480;
    tb.Height = (int)Math.Round(tb.Width / aspect);
    // Rounds the height up to even, e.g. 271 becomes 272.
    tb.Height += tb.Height % 2;
    List<byte[]> frames = FrameTracker.Decode(clip.File, clip.From + (t0 - cStart), t1 - t0, tb.Width, tb.Height,
                                              FfmpegRunner.ZoomFilter(clip, tb.Width, tb.Height), cancel);
    if (cancel != null && cancel()) return "Inseguimento annullato.";
    if (frames.Count < 3) return "Non riesco a leggere abbastanza fotogrammi del video.";

    int n = frames.Count;
    // The reference frame index at 30 fps, clamped to the decoded frames; 1.5 s after t0 gives
    // frame 45.
    int refIdx = Math.Min(n - 1, Math.Max(0, (int)Math.Round((refTime - t0) * 30d)));
    PointF[] quad = ImageWarper.ContentQuad(o, tb.Width, tb.Height);
    PointF[] pts = FrameTracker.PickPoints(frames[refIdx], tb.Width, tb.Height, quad);
    int np = pts.Length;
    int visible = pts.Count(tb.IsVisible);
    if (visible < 2)
      return "L'immagine è troppo vicina al bordo del video in questo fotogramma: non ci sono abbastanza punti visibili da seguire. Mettila più dentro l'inquadratura (per esempio in un fotogramma precedente) e riprova.";

    float[][] paths = FrameTracker.TrackMulti(frames, tb.Width, tb.Height, refIdx, pts, cancel, prog);
    if (cancel != null && cancel()) return "Inseguimento annullato.";
    for (int c = 0; c < np; c++) FrameTracker.Smooth(paths[c], n);

    // un campione ogni 1/30 s per tutta la durata dell'immagine, coord. normalizzate
    int nf = (int)Math.Ceiling(o.Duration * 30d) + 1;
    float[] track = new float[nf * 2 * np];
    for (int x = 0; x < nf; x++) {
      double t = o.Start + x / 30d;
      // Samples outside the overlap t0..t1 reuse the nearest decoded frame, so the track holds
      // still there.
      int fi = Math.Max(0, Math.Min(n - 1, (int)Math.Round((t - t0) * 30d)));
      for (int c = 0; c < np; c++) {
        // Each sample holds np (x,y) pairs divided by the frame size, so values are 0..1 whatever
        // the 480 px decode width.
        track[x * 2 * np + 2 * c] = paths[c][2 * fi] / tb.Width;
        track[x * 2 * np + 2 * c + 1] = paths[c][2 * fi + 1] / tb.Height;
      }
    }
    float[] refPts = new float[2 * np];
    for (int c = 0; c < np; c++) {
      refPts[2 * c] = paths[c][2 * refIdx] / tb.Width;
      refPts[2 * c + 1] = paths[c][2 * refIdx + 1] / tb.Height;
    }
    o.Ref = refPts;
    o.Track = track;
    o.Follow = true;
    return null;
  }

  // Dimensioni dei fotogrammi decodificati; un punto è visibile se sta ad almeno //
  // 12 px dal bordo.                                                             //
  private sealed class TrackBounds {
    public int Width, Height;
    /// <summary>
    /// At width 480 a visible X lies between 12 and 467.
    /// </summary>
    public bool IsVisible(PointF p) { return p.X >= 12 && p.X <= Width - 13 && p.Y >= 12 && p.Y <= Height - 13; }
  } // fine classe interna

}
