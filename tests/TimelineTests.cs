/*
 * Three facts drive the TimelineView through synthetic mouse events and keys on a NiceVideoMaker
 * form. Positions come from TimeToX, PixelsPerSecond and the lane constants, so the checks hold at
 * any zoom. They cover reordering with undo and redo, trimming video and audio, splitting,
 * deleting and duplicating, zoom and scrolling, ruler scrubbing, and the thumbnail strips and
 * waveforms.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class TimelineTests
{
    static void Mouse(Control c, string handler, double x, int y, int clicks = 1, int delta = 0)
    {
        // A non-zero delta makes a wheel event with no button; otherwise the left button is used.
        Gui.Call(c, handler, new MouseEventArgs(delta != 0 ? MouseButtons.None : MouseButtons.Left, clicks, (int)Math.Round(x), y, delta));
    }

    static void Drag(TimelineView tl, double x0, int y0, double x1, int y1)
    {
        // The midway move lets a drag threshold pass before the final position is reached.
        Mouse(tl, "OnMouseDown", x0, y0); Mouse(tl, "OnMouseMove", x0 + (x1 - x0) / 2, y1); Mouse(tl, "OnMouseMove", x1, y1); Mouse(tl, "OnMouseUp", x1, y1);
    }

    /// <summary>
    /// Clip order as comma-joined file names, for comparing against expected sequences.
    /// </summary>
    static string Order(NiceVideoMaker f) { return string.Join(",", f.Clips.Select(c => Path.GetFileName(c.File))); }

    [Fact]
    public void MouseAndKeysReorderTrimSplitDeleteDuplicateWithUndo()
    {
        string a = TestMedia.Video("tl_a.mp4", 320, 240, 2), b = TestMedia.Video("tl_b.mp4", 320, 240, 1);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, a, b);
            var tl = Gui.Get<TimelineView>(f, "timeline");
            int y = TimelineView.VTop + 30;
            // Grabbing the 2 s clip at 1.0 s and dropping it at 2.9 s places it after the 1 s
            // clip.
            Drag(tl, tl.TimeToX(1.0), y, tl.TimeToX(2.9), y);          // the 2 s clip dropped past the 1 s one
            Assert.Equal("tl_b.mp4,tl_a.mp4", Order(f));
            Gui.Key(f, Keys.Z | Keys.Control);
            Assert.Equal("tl_a.mp4,tl_b.mp4", Order(f));
            Gui.Key(f, Keys.Y | Keys.Control);
            Assert.Equal("tl_b.mp4,tl_a.mp4", Order(f));

            double px = 60 / tl.PixelsPerSecond;                       // the right edge of the 1 s clip pulled 60 px left
            // The first clip now ends at 1.0 s. Grabbing 2 px inside its right edge and pulling it
            // 60 px lowers To by 60 / PixelsPerSecond: at 100 px/s, 0.6 s, so To becomes 0.4.
            Drag(tl, tl.TimeToX(1.0) - 2, y, tl.TimeToX(1.0) - 2 - 60, y);
            Assert.Equal(1 - px, f.Clips[0].To, 1e-3);
            // The first clip starts at 0, so its Dur is also the time of the cut. ay is the middle
            // of the audio lane.
            double cut = tl.TimeToX(f.Clips[0].Dur); int ay = TimelineView.ATop + TimelineView.AudioHeight / 2;
            // Within 2–3 px of the cut, the side of the press chooses between the next clip's
            // audio start and this clip's audio end. A 30 px drag moves either by 30 /
            // PixelsPerSecond.
            Drag(tl, cut + 2, ay, cut + 32, ay);                       // right of the cut: the next clip's audio start
            Assert.Equal(30 / tl.PixelsPerSecond, f.Clips[1].AudioTrimIn, 2);
            Drag(tl, cut - 3, ay, cut - 33, ay);                       // left of it: this clip's audio end
            Assert.Equal(f.Clips[0].Dur - 30 / tl.PixelsPerSecond, f.Clips[0].AOut, 2);

            // The playhead sits 1 s into the 2 s clip, so S splits it into two 1 s halves.
            f.SelectClip(1); f.SetPlayhead(f.ClipStart(1) + 1.0);
            Clip c = f.Clips[1]; c.VFadeIn = 0.1; c.AFadeIn = 0.2; c.VFadeOut = 0.3; c.AFadeOut = 0.4;
            Gui.Key(f, Keys.S);
            Assert.Equal(3, f.Clips.Count);
            Assert.Equal(f.Clips[1].To, f.Clips[2].From, 6);
            Assert.Equal(2.0, f.Clips[1].Dur + f.Clips[2].Dur, 6);
            // Fade-ins stay on the first half and fade-outs move to the second, leaving no fade at
            // the cut.
            Assert.Equal(new[] { 0.1, 0.2, 0, 0 }, new[] { f.Clips[1].VFadeIn, f.Clips[1].AFadeIn, f.Clips[1].VFadeOut, f.Clips[1].AFadeOut });   // no fade at the cut
            Assert.Equal(new[] { 0, 0, 0.3, 0.4 }, new[] { f.Clips[2].VFadeIn, f.Clips[2].AFadeIn, f.Clips[2].VFadeOut, f.Clips[2].AFadeOut });
            // After the split the selection is the second half, at index 2, so Delete removes it.
            Assert.Equal(2, f.Sel);
            Gui.Key(f, Keys.Delete);
            Assert.Equal(2, f.Clips.Count);
            Gui.Key(f, Keys.D | Keys.Control);
            Assert.Equal(3, f.Clips.Count);
            // The duplicate follows its source with the same From and To.
            Assert.Equal(f.Clips[1].From, f.Clips[2].From);
            Assert.Equal(f.Clips[1].To, f.Clips[2].To);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void ZoomScrollAndPlayheadScrub()
    {
        string a = TestMedia.Video("tl_a.mp4", 320, 240, 2);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, a);
            var tl = Gui.Get<TimelineView>(f, "timeline");
            double p = tl.PixelsPerSecond;
            Gui.Key(f, Keys.Oemplus);
            // Each + or - step scales by 1.3, so one of each returns to the start value.
            Assert.Equal(p * 1.3, tl.PixelsPerSecond, 6);
            Gui.Key(f, Keys.OemMinus);
            Assert.Equal(p, tl.PixelsPerSecond, 6);
            Gui.Get<Slim>(f, "zoomBar").Value = 100;                   // the slider's top is 800 px/s
            Assert.Equal(800, tl.PixelsPerSecond, 6);
            double sx = tl.ScrollX;
            Mouse(tl, "OnMouseWheel", 300, 100, 0, -120);                // a plain wheel notch scrolls 72 px
            // A wheel delta of -120 scrolls 72 px to the right.
            Assert.Equal(sx + 72, tl.ScrollX, 6);
            Gui.Get<Panel>(f, "tlBar").Controls.OfType<Button>().Single(x => x.Text == "Adatta").PerformClick();
            Assert.Equal(0, tl.ScrollX);
            // Adatta fits the 2 s project into ViewW minus 30 px: with ViewW 630 that is 300 px/s.
            Assert.Equal((tl.ViewW - 30) / 2.0, tl.PixelsPerSecond, 6);

            // Presses at y 10 land on the ruler, which moves the playhead instead of a clip.
            Mouse(tl, "OnMouseDown", tl.TimeToX(0.5), 10);              // the ruler scrubs the playhead
            Mouse(tl, "OnMouseMove", tl.TimeToX(1.5), 10);
            Mouse(tl, "OnMouseUp", tl.TimeToX(1.5), 10);
            // The window allows the playhead up to 0.05 s before 1.5 and 0.01 s after.
            Assert.InRange(f.Playhead, 1.5 - 0.05, 1.5 + 0.01);
            // 195 * 0.04 is not exactly 7.8 as a double, yet the label must still read 0:07.8.
            Assert.Equal("0:07.8", Gui.Call(typeof(TimelineView), "RulerLabel", 195 * 0.04, 0.2));   // the tick at 7.8 s
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void WaveformsAndThumbnailStripsLoadAndAreDrawn()
    {
        string a = TestMedia.Video("tl_a.mp4", 320, 240, 2);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, a);
            var tl = Gui.Get<TimelineView>(f, "timeline");
            Assert.True(Gui.Until(() => f.GetStrip(a) != null && f.GetWave(a) != null));
            Strip s = f.GetStrip(a);
            // A 2 s video gives two strip frames, each 56 px high.
            Assert.Equal(2, s.Frames.Length);                           // one frame a second
            Assert.Equal(56, s.Frames[0].Height);
            Wave w = f.GetWave(a);
            // At 25 peaks a second, 2 s gives about 50; the range allows for rounding at the end.
            Assert.InRange(w.Samples.Length, 49, 52);                    // 25 peaks a second
            Assert.True(w.Samples.Take(45).Min() > 0.05, "the tone is heard all along");

            var bmp = new Bitmap(tl.Width, tl.Height);
            tl.DrawToBitmap(bmp, new Rectangle(0, 0, tl.Width, tl.Height));
            int x = (int)tl.TimeToX(0.5);
            // Forty pixels of one row in the video lane must show more than three distinct
            // colours.
            var colours = Enumerable.Range(0, 40).Select(i => bmp.GetPixel(x + i, TimelineView.VTop + 40)).Distinct().Count();
            Assert.True(colours > 3, "the video lane shows the strip's frames, not a flat block");
            // At a point 3 px above the audio lane's middle, where the tone's waveform lies, the
            // pixel must be exactly 110,220,170.
            Assert.Equal(Color.FromArgb(110, 220, 170).ToArgb(), bmp.GetPixel(x, TimelineView.ATop + TimelineView.AudioHeight / 2 - 3).ToArgb());
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
