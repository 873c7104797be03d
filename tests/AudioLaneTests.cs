/*
 * Exercises the audio lanes through simulated mouse events on TimelineView and key presses on the
 * form, then checks the clip data after each gesture. Open supplies a form with a 2 s video and a
 * 1.5 s sound on lane 3. The first test edits one clip with the mouse; the second splits, copies,
 * pastes and duplicates it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class AudioLaneTests
{
    /// <summary>
    /// TimeToX yields a double, so x is rounded to the nearest pixel for the integer
    /// MouseEventArgs.
    /// </summary>
    static void Mouse(Control c, string handler, double x, int y, int clicks = 1)
    {
        Gui.Call(c, handler, new MouseEventArgs(MouseButtons.Left, clicks, (int)Math.Round(x), y, 0));
    }

    static void Drag(TimelineView tl, double x0, int y0, double x1, int y1)
    {
        Mouse(tl, "OnMouseDown", x0, y0); Mouse(tl, "OnMouseMove", x1, y1); Mouse(tl, "OnMouseUp", x1, y1);
    }

    static NiceVideoMaker Open(out TimelineView tl)
    {
        string v = TestMedia.Video("al_v.mp4", 320, 240, 2), a = TestMedia.Mp3("al_a.mp3", 1.5);
        var f = Gui.NewForm();
        Gui.Import(f, v, a);
        tl = Gui.Get<TimelineView>(f, "timeline");
        Assert.Equal(3, f.AClips.Single().Lane);
        return f;
    }

    [Fact]
    public void MouseAddsDragsAndDeletesVolumePointsTrimsFadesAndMovesWithSnap()
    {
        Gui.Run(() =>
        {
            var f = Open(out var tl);
            int top = TimelineView.A3Top;
            double pps = tl.PixelsPerSecond, x = tl.TimeToX(f.AClips[0].Start + 0.75);
            Drag(tl, x, top + 20, x, top + 28);                 // a press on the gain-1 line adds a point, dragged to gain 0.5
            AClip a = f.AClips[0];
            // Point times count from the start of the source: pressed at Start + 0.75 while From
            // is still 0, the point reads 0.75.
            Assert.Equal(0.75, a.Envelope.Single().Time, 0.02);
            // By these assertions the line maps gain linearly: 8 px below the gain-1 line gives
            // 0.5, and 8 px above it gives 1.5.
            Assert.Equal(0.5, a.Envelope[0].Gain, 6);
            Drag(tl, x, top + 28, x + 0.25 * pps, top + 12);        // the point dragged later and up to gain 1.5
            Assert.Equal(1.0, a.Envelope.Single().Time, 0.02);
            Assert.Equal(1.5, a.Envelope[0].Gain, 6);
            Mouse(tl, "OnMouseDoubleClick", x + 0.25 * pps, top + 12, 2);
            Assert.Empty(f.AClips[0].Envelope);

            a = f.AClips[0];
            double left = Math.Round(tl.TimeToX(a.Start)), start = a.Start;
            Drag(tl, left + 1, top + 35, left + 1 + 0.2 * pps, top + 35);   // left edge trimmed, the sound stays in place
            Assert.Equal(0.2, a.From, 0.01);
            Assert.Equal(start + a.From, a.Start, 6);
            left = Math.Round(tl.TimeToX(a.Start));
            Drag(tl, left, top + 5, left + 0.3 * pps, top + 5);    // the fade-in handle
            Assert.Equal(0.3, a.FadeIn, 0.01);

            // Body dragged up into AUDIO 2, to 3 px before the 2 s cut: it snaps onto the cut.
            double bx = tl.TimeToX(a.Start + 0.5);
            // The body moves by (2.0 − Start)·pps − 3 px, so Start would land 3/pps s before 2.0,
            // the video's end; the snap pulls it onto 2.0, and the drop height picks lane 2.
            Drag(tl, bx, top + 35, bx + (2.0 - a.Start) * pps - 3, TimelineView.A2Top + 30);
            Assert.Equal(2, a.Lane);
            Assert.Equal(2.0, a.Start, 9);
            Gui.Key(f, Keys.Z | Keys.Control);                          // each drag is one undo step
            Assert.Equal(3, f.AClips[0].Lane);
            // Only the body drag is undone, so the fade-in set by the earlier drag stays.
            Assert.Equal(0.3, f.AClips[0].FadeIn, 0.01);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void LaneButtonSplitKeepsVolumePointsCopyPasteAndDuplicate()
    {
        Gui.Run(() =>
        {
            var f = Open(out var tl);
            f.SelectA(0);
            var lane = Gui.Get<Panel>(f, "inspector").Controls.OfType<Button>().Single(b => b.Text == "Sposta in Audio 2/3");
            lane.PerformClick();
            Assert.Equal(2, f.AClips[0].Lane);
            lane.PerformClick();
            Assert.Equal(3, f.AClips[0].Lane);

            // A fade down from 1.0 s to 1.2 s of the source, then S at 0.5 s into the clip.
            AClip a = f.AClips[0];
            a.Envelope.Add(new EnvelopePoint { Time = 1.0, Gain = 1 });
            a.Envelope.Add(new EnvelopePoint { Time = 1.2, Gain = 0 });
            a.FadeIn = 0.2; a.FadeOut = 0.3;
            f.SetPlayhead(a.Start + 0.5);
            Gui.Key(f, Keys.S);
            Assert.Equal(2, f.AClips.Count);
            AClip r = f.AClips[1];
            Assert.Equal(new[] { 0.2, 0, 0, 0.3 }, new[] { a.FadeIn, a.FadeOut, r.FadeIn, r.FadeOut });   // no fade at the cut
            Assert.Equal(0.5, r.From, 6);
            Assert.Equal(a.Start + 0.5, r.Start, 6);
            // r starts in the source at 0.5 and keeps both points: at 0.8 s, before them, the gain
            // is 1; at 1.1 s, halfway down the fall, it is 0.5; past 1.2 s it is 0.
            Assert.Equal(1.0, r.Gain(0.8), 6);
            Assert.Equal(0.5, r.Gain(1.1), 6);
            Assert.Equal(0.0, r.Gain(1.4), 6);                     // still silent after the fade
            Assert.Equal(1, f.AudioSel);

            // Copy takes the selected right half, and paste puts a clip with the same source range
            // at the playhead, appended at the end and selected.
            Gui.Key(f, Keys.C | Keys.Control);
            f.SetPlayhead(1.0);
            Gui.Key(f, Keys.V | Keys.Control);
            Assert.Equal(3, f.AClips.Count);
            Assert.Equal(1.0, f.AClips[2].Start, 6);
            Assert.Equal(r.From, f.AClips[2].From);
            Assert.Equal(r.To, f.AClips[2].To);
            Assert.Equal(2, f.AudioSel);
            Gui.Key(f, Keys.D | Keys.Control);
            Assert.Equal(4, f.AClips.Count);
            Assert.Equal(r.To, f.AClips[3].To);
            Assert.Equal(3, f.AudioSel);
            AClip d = f.AClips[3];                                     // a cut inside the fade keeps both halves on the curve
            // d.From is 0.5, so a cut 0.6 s in lands at source 1.1, inside the fall: the left half
            // gives 1 − 0.05/0.2 = 0.75 at 1.05, and the new half gives 1 − 0.15/0.2 = 0.25 at
            // 1.15.
            f.SetPlayhead(d.Start + 0.6);
            Gui.Key(f, Keys.S);
            Assert.Equal(0.75, d.Gain(1.05), 6);
            Assert.Equal(0.25, f.AClips[4].Gain(1.15), 6);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
