/*
 * One fact drives Slim bars on a NiceVideoMaker form with synthetic mouse events. X turns a bar
 * value into the x position it is clicked at. The fact checks that dragging seeks, that one volume
 * drag is one undo step, and that a double click resets the brightness to 0.
 */
using System.Windows.Forms;
using Xunit;

public class SlimTests
{
    static void Mouse(Slim s, string handler, int x, int clicks = 1)
    {
        // The event is placed at the vertical middle of the bar, with a click count so that double
        // clicks can be sent.
        Gui.Call(s, handler, new MouseEventArgs(MouseButtons.Left, clicks, x, s.Height / 2, 0));
    }

    // x of a value on the bar: the track starts and ends 6 px inside the control.
    static int X(Slim s, int v) { return 6 + (s.Width - 12) * (v - s.Min) / (s.Max - s.Min); }

    [Fact]
    public void SlimDragsSeekAndSetVolumeInOneUndoStepAndDoubleClickRestoresTheDefault()
    {
        string v = TestMedia.Video("slim_a.mp4", 320, 240, 2);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            var seek = Gui.Get<Slim>(f, "seekBar");
            Mouse(seek, "OnMouseDown", X(seek, 250));
            Mouse(seek, "OnMouseMove", X(seek, 500));
            Mouse(seek, "OnMouseUp", X(seek, 500));
            // 500 on the seek bar is 1.0 s of the 2 s clip.
            Assert.Equal(1.0, f.Playhead, 1);

            Gui.Call(f, "SelectClip", 0);
            var vol = Gui.Get<Slim>(f, "volClip");
            var undo = Gui.Get<System.Collections.IList>(f, "undo");
            int steps = undo.Count;
            Mouse(vol, "OnMouseDown", X(vol, 150));
            Mouse(vol, "OnMouseMove", X(vol, 50));
            Mouse(vol, "OnMouseUp", X(vol, 50));
            // Dragging from 150 to 50 gives volume 0.5, so the bar shows volume times 100. The
            // whole drag adds one undo step.
            Assert.Equal(0.5, f.Clips[0].Volume, 2);
            Assert.Equal(steps + 1, undo.Count);
            Gui.Call(f, "Undo");
            Assert.Equal(1.0, f.Clips[0].Volume, 2);

            var bright = Gui.Get<Slim>(f, "brightBar");
            Mouse(bright, "OnMouseDown", X(bright, -50));
            Mouse(bright, "OnMouseUp", X(bright, -50));
            Assert.Equal(-50, Gui.Get<int>(f, "pvBright"));
            Mouse(bright, "OnMouseDown", X(bright, 40), 2);
            // The down, double-click and up events all carry clicks = 2, as in a real second
            // click. The double click restores 0.
            Mouse(bright, "OnMouseDoubleClick", X(bright, 40), 2);
            Mouse(bright, "OnMouseUp", X(bright, 40), 2);
            Assert.Equal(0, Gui.Get<int>(f, "pvBright"));
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
