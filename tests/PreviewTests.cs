/*
 * Two xUnit facts drive a NiceVideoMaker form inside Gui.Run and judge the preview by what
 * actually reaches the screen. Screen waits for the render, then averages grabbed pixels, so the
 * brightness checks compare ratios of these means. The first fact takes one fading clip through
 * seeking, clip fade, preview brightness, wheel zoom and panning. The second steps frames and
 * plays through the proxy file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class PreviewTests
{
    // Mean brightness (0..255) of the preview as it is on screen, once the frame under the
    // playhead has been rendered.
    static double Screen(NiceVideoMaker f)
    {
        // Asserting on the wait makes a timeout fail the test instead of sampling a stale or
        // half-rendered frame.
        Assert.True(Gui.Until(() => Gui.Get<Bitmap>(f, "viewBmp") != null && !Gui.Get<bool>(f, "frameBusy")));
        var pv = Gui.Get<Control>(f, "preview");
        // Refresh repaints at once, so the screen holds the newest bitmap before it is copied.
        pv.Refresh();
        using (var b = new Bitmap(pv.Width, pv.Height))
        {
            // The pixels come from the real screen, so zoom and panning are part of what is
            // measured.
            using (var g = Graphics.FromImage(b)) g.CopyFromScreen(pv.PointToScreen(Point.Empty), Point.Empty, pv.Size);
            double s = 0; int n = 0;
            // Every fourth pixel from offset 2 is sampled, about one in sixteen: a 320×240 control
            // gives 80×60 = 4800 samples. A control under 3 px wide or high gives n = 0 and a NaN
            // mean.
            for (int y = 2; y < b.Height; y += 4) for (int x = 2; x < b.Width; x += 4) { var c = b.GetPixel(x, y); s += (c.R + c.G + c.B) / 3.0; n++; }
            return s / n;
        }
    }

    static Button Btn(Control root, string text)
    {
        // Depth-first search that returns the first Button whose text matches exactly, or null
        // when none does.
        foreach (Control c in root.Controls) { if (c is Button && c.Text == text) return (Button)c; var r = Btn(c, text); if (r != null) return r; }
        return null;
    }

    [Fact]
    public void PreviewShowsTheFrameWithClipFadeBrightnessAndViewZoom()
    {
        // The test pattern fading out over its 2 s: the later the frame, the darker.
        string v = TestMedia.Make("pv_fade.mp4", "-f lavfi -i testsrc=size=320x240:rate=30:duration=2 -vf fade=out:st=0:d=2 -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            double first = Screen(f);
            var seek = Gui.Get<Slim>(f, "seekBar");
            // The seek values map onto the 2 s clip, so 900 gives 1.8 s and 250 gives 0.5 s. The
            // second value arrives while the first frame is still rendering.
            seek.Value = 900;
            seek.Value = 250;                                   // asked while the frame at 1.8 s renders
            Assert.Equal(0.5, f.Playhead, 2);
            double plain = Screen(f);
            // At 0.5 s the fade-out should leave about 75% of the first frame's brightness. The
            // frame at 1.8 s would be near 10%.
            Assert.InRange(plain / first, 0.6, 0.9);            // the frame at 0.5 s, not at 1.8 s
            Gui.Call(f, "SelectClip", 0);
            // A 1 s fade-in is half done at 0.5 s, hence the 0.35–0.65 range.
            Gui.Get<NumericUpDown>(f, "numVideoFadeIn").Value = 1;   // half faded in at 0.5 s
            double faded = Screen(f);
            Assert.InRange(faded / plain, 0.35, 0.65);
            Gui.Get<Slim>(f, "brightBar").Value = -100;
            Assert.True(Screen(f) < 2);
            // Precision 0 means both means must agree once rounded to whole numbers.
            Btn(f, "0").PerformClick();
            Assert.Equal(faded, Screen(f), 0);
            var pv = Gui.Get<Control>(f, "preview");
            // One notch (delta 120) at the centre should give 125% and a brighter measured
            // preview.
            Gui.Call(pv, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, pv.Width / 2, pv.Height / 2, 120));
            Assert.Equal("125%", Gui.Get<Button>(f, "viewZoomBtn").Text);
            Assert.True(Screen(f) > faded * 1.15);
            var fr = (RectangleF)Gui.Call(f, "ViewFrame");
            Gui.Call(f, "PreviewMouseDown", pv, new MouseEventArgs(MouseButtons.Middle, 1, 100, 100, 0));
            Gui.Call(f, "PreviewMouseMove", pv, new MouseEventArgs(MouseButtons.Middle, 0, 140, 90, 0));
            Gui.Call(f, "PreviewMouseUp", pv, new MouseEventArgs(MouseButtons.Middle, 1, 140, 90, 0));
            // A middle-button drag of +40 px horizontally must move the picture frame's X by the
            // same 40 px.
            Assert.Equal(fr.X + 40, ((RectangleF)Gui.Call(f, "ViewFrame")).X, 1);
            Gui.Get<Button>(f, "viewZoomBtn").PerformClick();
            Assert.Equal("100%", Gui.Get<Button>(f, "viewZoomBtn").Text);
            Assert.Equal(faded, Screen(f), 0);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void FrameStepAndPlayThroughTheProxyToTheEnd()
    {
        string v = TestMedia.Video("pv_b.mp4", 320, 240, 2);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            var play = Gui.Get<Button>(f, "playBtn");
            // Two transport buttons read ▶, so the frame-step one is told apart from playBtn.
            var next = Gui.Get<Panel>(f, "transport").Controls.OfType<Button>().First(b => b.Text == "▶" && b != play);
            next.PerformClick(); next.PerformClick();
            // Two steps at 30 fps give 2/30 s.
            Assert.Equal(2 / 30.0, f.Playhead, 4);
            var msg = new Message();
            // ProcessCmdKey is called directly with an empty Message, and Left steps back one
            // frame.
            Gui.Call(f, "ProcessCmdKey", msg, Keys.Left);
            Assert.Equal(1 / 30.0, f.Playhead, 4);
            Btn(f, "◀").PerformClick();
            Assert.Equal(0, f.Playhead, 4);
            play.PerformClick();
            // The status label text is the failure message, so a proxy build error is shown on a
            // timeout.
            Assert.True(Gui.Until(() => Gui.Get<bool>(f, "playing") && f.Playhead > 0.3), Gui.Get<Label>(f, "statusLbl").Text);
            string proxy = Gui.Get<string>(f, "proxyFile");
            // Invariant culture parses the probed duration. The proxy must last the full 2 s.
            Assert.Equal(2.0, double.Parse(TestMedia.Probe(proxy, "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 1);
            play.PerformClick();
            double paused = f.Playhead;
            Assert.False(Gui.Get<bool>(f, "playing"));
            Gui.Wait(300);
            // Exact equality after 300 ms proves that pause stops the playhead.
            Assert.Equal(paused, f.Playhead);
            play.PerformClick();
            // Played to the end, playback stops by itself with Playhead equal to Total and the
            // button back to ▶.
            Assert.True(Gui.Until(() => !Gui.Get<bool>(f, "playing"), 10000));
            Assert.Equal(f.Total, f.Playhead);
            Assert.Equal("▶", play.Text);
            Assert.Equal(proxy, Gui.Get<string>(f, "proxyFile"));
            // A brightness change invalidates the proxy. The next play builds a new file from the
            // start and the old file disappears.
            Gui.Get<Slim>(f, "brightBar").Value = -50;            // a new proxy, played from the start
            play.PerformClick();
            Assert.True(Gui.Until(() => Gui.Get<bool>(f, "playing") && f.Playhead < 1));
            Assert.NotEqual(proxy, Gui.Get<string>(f, "proxyFile"));
            Assert.True(Gui.Until(() => !File.Exists(proxy)));
            play.PerformClick();
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
