/*
 * Drives the inspector for video clips: fields, sliders, preview drag, separating and restoring
 * audio, a speed change made through a modal dialog, and saving a frame. Open imports a 2 s clip
 * and a second clip whose length in seconds is also part of its file name, so lengths 1 and 2 give
 * different files. After undo and detach, clips are read again from f.Clips, because the
 * assertions are on the list's current object.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class InspectorTests
{
    static void Mouse(Control c, string handler, int x, int y)
    {
        Gui.Call(c, handler, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
    }

    static T Ctl<T>(NiceVideoMaker f, string name) { return Gui.Get<T>(f, name); }

    static Button Btn(NiceVideoMaker f, string text) { return Ctl<Panel>(f, "inspector").Controls.OfType<Button>().Single(b => b.Text.StartsWith(text)); }

    static NiceVideoMaker Open(double second = 1)
    {
        var f = Gui.NewForm();
        Gui.Import(f, TestMedia.Video("in_a.mp4", 320, 240, 2), TestMedia.Video("in_b" + second + ".mp4", 320, 240, second));
        return f;
    }

    [Fact]
    public void FieldsSlidersAndPreviewDragEditTheSelectedClip()
    {
        Gui.Run(() =>
        {
            var f = Open();
            f.SelectClip(0);
            Assert.False(Ctl<NumericUpDown>(f, "numTrans").Enabled);    // the first clip has nothing to cross-fade with
            f.SelectClip(1);
            Clip c = f.Clips[1];
            var vol = Ctl<Slim>(f, "volClip");
            // The drag ends at the slider's full width, which gives the volume's top value of 2.0.
            Mouse(vol, "OnMouseDown", 10, 10); Mouse(vol, "OnMouseMove", 60, 10); Mouse(vol, "OnMouseMove", vol.Width, 10); Mouse(vol, "OnMouseUp", vol.Width, 10);
            Assert.Equal(2.0, c.Volume);
            Assert.Equal("200%", Ctl<Label>(f, "volClipLbl").Text);
            Gui.Key(f, Keys.Z | Keys.Control);                               // the whole drag is one undo step
            c = f.Clips[1];
            Assert.Equal(1.0, c.Volume);

            Ctl<NumericUpDown>(f, "numFrom").Value = 0.3M;
            Ctl<NumericUpDown>(f, "numTo").Value = 0.9M;
            Ctl<NumericUpDown>(f, "numVideoFadeIn").Value = 0.2M;
            Ctl<NumericUpDown>(f, "numVideoFadeOut").Value = 0.1M;
            Ctl<NumericUpDown>(f, "numAFi").Value = 0.2M;
            Ctl<NumericUpDown>(f, "numAFo").Value = 0.3M;
            Ctl<NumericUpDown>(f, "numTrans").Value = 0.4M;
            // Each field writes straight to its property in seconds. The cross-fade TransIn is
            // accepted now because the clip is the second one.
            Assert.Equal(new[] { 0.3, 0.9, 0.2, 0.1, 0.2, 0.3, 0.4 }, new[] { c.From, c.To, c.VFadeIn, c.VFadeOut, c.AFadeIn, c.AFadeOut, c.TransIn });
            Ctl<NumericUpDown>(f, "numTo").Focus();                          // keys typed in a field stay in it
            double ph = f.Playhead;
            // With numTo focused, Delete, End and Left stay in the field: no clip is removed and
            // the playhead holds. Once the timeline has focus, End moves it.
            foreach (var k in new[] { Keys.Delete, Keys.End, Keys.Left }) Gui.Key(f, k);
            Assert.Equal(2, f.Clips.Count);
            Assert.Equal(ph, f.Playhead);
            Ctl<TimelineView>(f, "timeline").Focus();
            Gui.Key(f, Keys.End);
            Assert.NotEqual(ph, f.Playhead);

            var zoom = Ctl<Slim>(f, "zoomClip");
            // A press and release at the slider's middle, with no move, sets Zoom to 2.5.
            Mouse(zoom, "OnMouseDown", zoom.Width / 2, 10); Mouse(zoom, "OnMouseUp", zoom.Width / 2, 10);
            Assert.Equal(2.5, c.Zoom);
            Ctl<NumericUpDown>(f, "numPX").Value = 20;
            // numPX is a percentage, so 20 gives PosX 0.2.
            Assert.Equal(0.2, c.PosX);

            // Dragging the zoomed picture in the preview moves the framing, as one undo step.
            var pv = Ctl<PictureBox>(f, "preview");
            Gui.Call(f, "PreviewMouseDown", pv, new MouseEventArgs(MouseButtons.Left, 1, 200, 150, 0));
            Gui.Call(f, "PreviewMouseMove", pv, new MouseEventArgs(MouseButtons.Left, 0, 300, 200, 0));
            Gui.Call(f, "PreviewMouseUp", pv, new MouseEventArgs(MouseButtons.Left, 0, 300, 200, 0));
            // The drag moves 100 px right and 50 px down from (200, 150). With the picture zoomed,
            // this shifts the framing and takes PosX beyond 0.25 and PosY beyond 0.55.
            Assert.True(c.PosX > 0.25 && c.PosY > 0.55, c.PosX + " " + c.PosY);
            Gui.Key(f, Keys.Z | Keys.Control);
            Assert.Equal(0.2, f.Clips[1].PosX);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void SeparateRestoreAndResetAudio()
    {
        Gui.Run(() =>
        {
            var f = Open();
            f.SelectClip(1);
            Clip c = f.Clips[1];
            c.AFrom = 0.2; c.AudioTo = 0.8; c.AFadeIn = 0.1; c.AFadeOut = 0.3;
            var detach = Ctl<Button>(f, "bDetach");
            detach.PerformClick();
            c = f.Clips[1];
            Assert.True(c.NoAudio);
            AClip a = f.AClips.Single();                                    // the same sound, at the same time
            Assert.Equal(2, a.Lane);
            // The clip's audio begins 0.2 s into its source, and the clip starts at 2.0 after the
            // 2 s first clip. The detached sound therefore starts at 2.2 on lane 2, with the same
            // range and fades.
            Assert.Equal(new[] { 2.2, 0.2, 0.8, 0.1, 0.3 }, new[] { a.Start, a.From, a.To, a.FadeIn, a.FadeOut });
            f.SelectClip(1);
            // Reselecting the clip refreshes the inspector, whose button now restores the audio.
            Assert.Equal("Ripristina audio nel clip", detach.Text);
            detach.PerformClick();
            c = f.Clips[1];
            Assert.False(c.NoAudio);

            // Cut, points, fades and volume of the clip's audio all go back.
            c.AFrom = 0.3; c.AudioTo = 0.8; c.AFadeIn = 0.2; c.AFadeOut = 0.2; c.Volume = 0.5;
            c.Envelope.Add(new EnvelopePoint { Time = 0.5, Gain = 0.2 });
            // Azzera audio clears the trim and both fades, sets the volume back to 1, and removes
            // the volume points.
            Btn(f, "Azzera audio").PerformClick();
            Assert.False(c.AudioTrimmed);
            Assert.Equal(new[] { 0.0, 0.0, 1.0 }, new[] { c.AFadeIn, c.AFadeOut, c.Volume });
            Assert.Empty(c.Envelope);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void SpeedTimesTwoHalvesTheClipAndUndoes()
    {
        Gui.Run(() =>
        {
            var f = Open(2);
            f.SelectClip(1);
            string src = f.Clips[1].File;
            // SpeedDialog is modal: once it is up, press ×2 and Applica before the watchdog would.
            EventHandler press = (s, e) => { if (!f.Enabled) f.BeginInvoke(new Action(() => {
                var d = Application.OpenForms.OfType<SpeedDialog>().Single();
                d.Controls.OfType<Button>().Single(b => b.Text == "×2").PerformClick();
                ((Button)d.AcceptButton).PerformClick(); })); };
            // PerformClick blocks while the modal dialog is up, and the form is disabled during
            // that time. EnabledChanged catches that moment, and BeginInvoke defers the presses
            // until the dialog's loop runs them: ×2, then the dialog's AcceptButton.
            f.EnabledChanged += press;
            Btn(f, "Velocità del clip").PerformClick();
            // The handler is removed once the dialog has closed, so later enable changes queue no
            // more presses.
            f.EnabledChanged -= press;
            Assert.True(Gui.Until(() => !f.Busy && f.Clips[1].Sped), Ctl<Label>(f, "statusLbl").Text);
            Clip c = f.Clips[1];
            Assert.Equal(2.0, c.Speed);
            Assert.Equal(1.0, c.Dur, 0.05);
            // The sped-up clip is a new file: 2 s at ×2 gives 1 s, both in Dur and in the file's
            // probed duration, which is parsed with the invariant culture.
            Assert.Equal(1.0, double.Parse(TestMedia.Probe(c.File, "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 0.05);
            Gui.Key(f, Keys.Z | Keys.Control);
            // Undo brings back the source file and its 2 s length.
            Assert.Equal(src, f.Clips[1].File);
            Assert.Equal(2.0, f.Clips[1].Dur, 0.05);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void FotogrammaSavesTheFrameAsJpeg()
    {
        Gui.Run(() =>
        {
            var f = Open();
            f.SelectClip(0); f.SetPlayhead(1.0);
            Gui.Dialogs.Clear();
            Ctl<Button>(f, "bFrame").PerformClick();                    // the watchdog presses Save on the proposed name
            var status = Ctl<Label>(f, "statusLbl");
            // The status carries the saved path after its prefix. On failure, the message shows
            // the status and any recorded dialogs.
            Assert.True(Gui.Until(() => status.Text.StartsWith("Fotogramma salvato: ")), status.Text + " / " + string.Join(" | ", Gui.Dialogs));
            string jpg = status.Text.Substring("Fotogramma salvato: ".Length);
            Assert.StartsWith("in_a_", Path.GetFileName(jpg));
            // The probe must report an MJPEG stream of 320x240, the frame size of the source.
            Assert.Equal("mjpeg\n320\n240", TestMedia.Probe(jpg, "stream=codec_name,width,height"));
            File.Delete(jpg);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
