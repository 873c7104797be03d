/*
 * Renders an overlay clip to PNGs and builds the matching ffmpeg input arguments: one still image
 * looped for the full duration, or a 30 fps numbered sequence when the clip follows a track or has
 * image or late shape keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

static class OvExport
{
    public class Item
    {
        public OClip Clip; public string Args; public bool Seq;

        public double Start, End;

        public int Index;
    }

    public static Item Make(OClip o, int W, int H, double total, string dir, int k)
    {
        OvImage src = ImageWarper.Load(o.File);
        if (src == null) return null;

        // Snaps the range to 30 fps frames; for example, a start of 1.02 becomes 31/30 = 1.0333.
        double s = Math.Round(Math.Max(0, o.Start) * 30) / 30,
               e = Math.Round(Math.Min(total, o.End) * 30) / 30;
        // Null when the image fails to load or the range is shorter than about one frame.
        if (e - s < 0.03) return null;
        Item it = new Item { Clip = o, Start = s, End = e };

        bool keyed = o.HasKeys && o.Keys.Any(
            q => q.Img != null || (q.HasQ && q.Time > 1.0 / 60));
        if (!(o.Follow && o.HasTrack) && !keyed)
        {
            string png = Path.Combine(dir, "ov" + k + ".png");
            ImageWarper.SaveCanvas(src, ImageWarper.RefQuad(o, W, H), W, H, o.Opacity, png);
            it.Args = "-loop 1 -framerate 30 -t " + FfmpegRunner.FormatNumber(total) + " -i " + FfmpegRunner.Quote(png);
            it.Seq = false;
            return it;
        }

        int n = (int)Math.Round((e - s) * 30);
        double off = s - o.Start;
        // Frame j uses clip-relative time off + j/30; frames render in parallel, each to its own
        // file.
        Parallel.For(0, n, j =>
        {
            double tt = off + j / 30.0;
            OClip c = ImageWarper.KeyframeClipAt(o, tt, W, H);
            // Uses the base image when a key's file fails to load.
            OvImage fr = ImageWarper.Load(c.File) ?? src;
            ImageWarper.SaveCanvas(fr, ImageWarper.QuadAt(o, tt, W, H), W, H, c.Opacity,
                Path.Combine(dir, "ov" + k + "_" + j.ToString("00000") + ".png"));
        });
        it.Args = "-framerate 30 -i " + FfmpegRunner.Quote(Path.Combine(dir, "ov" + k + "_%05d.png"));
        it.Seq = true;
        return it;
    }
}
