/*
 * Checks overlay images in the preview: moving, scaling, rotating and warping them with the mouse,
 * inspector fields, opacity and fades, motion keys, and following the video. The helpers drive the
 * preview's handlers, read the displayed quad through OvDisplayQuad, and sample the screen pixel
 * actually painted, after waiting for the frame to be ready. Every overlay sits on a black video,
 * so red above a threshold means the image is shown at that point.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class OverlayTests
{
    // Holds Ctrl down as Mono's X11 keyboard state reports it to Control.ModifierKeys.
    static void Ctrl(bool down)
    {
        var x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
        // Reflection reaches the backend's private keyboard object and its key_state_table array.
        // The entry is set on press and zeroed on release, and callers clear it in finally so that
        // a failing drag leaves no Ctrl held.
        var kb = x11.GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        ((byte[])kb.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kb))[0x11] = (byte)(down ? 0x80 : 0);
    }

    static void Drag(NiceVideoMaker f, PointF a, PointF b)
    {
        var pv = Gui.Get<Control>(f, "preview");
        Gui.Call(f, "PreviewMouseDown", pv, new MouseEventArgs(MouseButtons.Left, 1, (int)a.X, (int)a.Y, 0));
        // The drag makes one move straight from a to b, with its coordinates truncated to whole
        // pixels.
        Gui.Call(f, "PreviewMouseMove", pv, new MouseEventArgs(MouseButtons.Left, 0, (int)b.X, (int)b.Y, 0));
        Gui.Call(f, "PreviewMouseUp", pv, new MouseEventArgs(MouseButtons.Left, 1, (int)b.X, (int)b.Y, 0));
    }

    static PointF[] Quad(NiceVideoMaker f) { return (PointF[])Gui.Call(f, "OvDisplayQuad", f.OClips[0]); }
    /// <summary>
    /// The quad's centre is the mean of its four corners.
    /// </summary>
    static PointF Mid(PointF[] q) { return new PointF(q.Average(p => p.X), q.Average(p => p.Y)); }
    static double Len(PointF a, PointF b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }

    // The preview pixel at p as it is on screen.
    static Color Shown(NiceVideoMaker f, PointF p)
    {
        var pv = Gui.Get<Control>(f, "preview");
        // The wait requires a built view bitmap and no frame in progress. Refresh then paints at
        // once, and CopyFromScreen takes the single pixel at p in screen coordinates, so the
        // preview has to be visible on screen.
        Assert.True(Gui.Until(() => Gui.Get<Bitmap>(f, "viewBmp") != null && !Gui.Get<bool>(f, "frameBusy")));
        pv.Refresh();
        using (var b = new Bitmap(1, 1))
        {
            using (var g = Graphics.FromImage(b)) g.CopyFromScreen(pv.PointToScreen(Point.Round(p)), Point.Empty, new Size(1, 1));
            return b.GetPixel(0, 0);
        }
    }

    static Button Btn(Control root, string text)
    {
        foreach (Control c in root.Controls) { if (c is Button && c.Text == text) return (Button)c; var r = Btn(c, text); if (r != null) return r; }
        return null;
    }

    static string Black() { return TestMedia.Make("ov_black.mp4", "-f lavfi -i color=black:size=320x240:rate=30:duration=2 -c:v libx264 -pix_fmt yuv420p -preset ultrafast"); }

    [Fact]
    public void AddedImageIsMovedScaledRotatedPinnedAndDeletedInThePreview()
    {
        string v = Black(), p = TestMedia.Png("ov_red.png");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            // Added at 0.5 s on a 2 s video, the image lasts to the end, 1.5 s.
            f.AddOverlayFiles(new[] { p }, 0.5);
            OClip o = f.OClips.Single();
            Assert.Equal(0, f.OverlaySel);
            Assert.Equal(1.5, o.Duration, 3);                 // to the end of the video
            Gui.Call(f, "SetPlayhead", 0.5);
            var fw = ((SizeF)Gui.Call(f, "PreviewImageSize")).Width;
            var undo = Gui.Get<System.Collections.IList>(f, "undo");
            int steps = undo.Count;

            var c = Mid(Quad(f));
            Drag(f, c, new PointF(c.X + 40, c.Y + 20));
            // fw is the width of the preview image in pixels, so a 40 px move raises CenterX from
            // 0.5 by 40 / fw.
            Assert.Equal(0.5 + 40 / fw, o.CenterX, 2);
            Assert.True(Shown(f, new PointF(c.X + 40, c.Y + 20)).R > 150);
            Assert.True(Shown(f, new PointF(c.X - 40, c.Y)).R < 30);

            var q = Quad(f);
            // Moving q[2] to 2·q[2] − centre doubles its distance from the centre, and the scale
            // doubles to 0.6.
            Drag(f, q[2], new PointF(2 * q[2].X - Mid(q).X, 2 * q[2].Y - Mid(q).Y));   // corner twice as far out
            Assert.Equal(0.6, o.Scale, 2);

            q = Quad(f);
            var m = Mid(q);
            // The press lands 15 px outside corner q[1], and the drag goes to the mirror of that
            // point across the centre, turning the image by more than 45°.
            Drag(f, new PointF(q[1].X + 15, q[1].Y - 15), new PointF(2 * m.X - q[1].X - 15, q[1].Y - 15));   // turned over the top
            Assert.True(Math.Abs(o.Rot) > 45, "rot " + o.Rot);

            q = Quad(f);
            Ctrl(true);
            // With Ctrl held, a corner drag warps the quad: only q[0] follows the mouse, 30 px
            // left, while q[1] stays exactly put. The four drags leave four undo steps.
            try { Drag(f, q[0], new PointF(q[0].X - 30, q[0].Y - 10)); } finally { Ctrl(false); }
            Assert.True(o.HasWarp);
            Assert.Equal(q[0].X - 30, Quad(f)[0].X, 0);
            Assert.Equal(q[1], Quad(f)[1]);
            Assert.Equal(steps + 4, undo.Count);

            Btn(f, "Azzera deformazione").PerformClick();
            Assert.False(o.HasWarp);
            Gui.Call(f, "SetPlayhead", 1.0);
            Gui.Get<NumericUpDown>(f, "numODur").Value = 1.2m;  // only the length changes: no motion key
            Assert.Empty(o.Keys);
            Btn(f, "✕  Elimina immagine").PerformClick();
            Assert.Empty(f.OClips);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void InspectorFieldsOpacityAndFadesChangeTheImageShown()
    {
        string v = Black(), p = TestMedia.Png("ov_red.png");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            f.AddOverlayFiles(new[] { p }, 0);
            OClip o = f.OClips.Single();
            var org = (Point)Gui.Call(f, "ViewOrigin");
            var sz = (SizeF)Gui.Call(f, "PreviewImageSize");
            // red samples the screen at a fraction of the preview image, measured from ViewOrigin.
            Func<double, double, int> red = (x, y) => Shown(f, new PointF(org.X + (float)(x * sz.Width), org.Y + (float)(y * sz.Height))).R;
            // numOX and numOY are percentages of the frame, so the image's centre moves to 0.25,
            // 0.7.
            Gui.Get<NumericUpDown>(f, "numOX").Value = 25;
            Gui.Get<NumericUpDown>(f, "numOY").Value = 70;
            Assert.InRange(red(0.25, 0.7), 190, 215);           // red at 80 %
            Assert.True(red(0.5, 0.5) < 20);
            Gui.Get<NumericUpDown>(f, "numORot").Value = 90;
            // At 0.3 of 320 the image is 96 px wide, and turned by 90° that width runs vertically.
            // A point 0.14 of 240 (about 34 px) above the centre is therefore on it, and one 0.14
            // of 320 (about 45 px) to the left is off it.
            Assert.True(red(0.25, 0.7 - 0.14) > 150);           // 0.3 of 320 px wide, now standing
            Assert.True(red(0.25 - 0.14, 0.7) < 20);

            var op = Gui.Get<Slim>(f, "oOp");
            // 6 + (Width − 12) / 2 is the middle of the track between 6 px margins, so this press
            // sets opacity 0.5 and roughly halves the red.
            foreach (string h in new[] { "OnMouseDown", "OnMouseUp" })
                Gui.Call(op, h, new MouseEventArgs(MouseButtons.Left, 1, 6 + (op.Width - 12) / 2, op.Height / 2, 0));
            Assert.Equal(0.5, o.Opacity, 2);
            Assert.InRange(red(0.25, 0.7), 90, 115);

            Gui.Get<NumericUpDown>(f, "numOFi").Value = 1;
            Gui.Get<NumericUpDown>(f, "numOFo").Value = 0.5m;
            Gui.Call(f, "SetPlayhead", 0.5);
            // A 1 s fade-in at 0.5 s and a 0.5 s fade-out at 1.75 s, 0.25 s before the 2.0 end,
            // both halve the 0.5 opacity. The red is then about a quarter of its unfaded value.
            Assert.InRange(red(0.25, 0.7), 40, 62);
            Gui.Call(f, "SetPlayhead", 1.75);
            Assert.InRange(red(0.25, 0.7), 40, 62);
            Gui.Get<NumericUpDown>(f, "numOStart").Value = 0.5m;
            Gui.Get<NumericUpDown>(f, "numODur").Value = 1;
            Assert.Equal(1.5, o.End, 3);
            // A start of 0.5 and a length of 1 end the image at 1.5, so at the 1.75 playhead
            // nothing is shown.
            Assert.True(red(0.25, 0.7) < 20);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void MovingLaterMakesAKeyTheImageAnimatesAndThePanelGoesPicksAndDeletesKeys()
    {
        string v = Black(), p = TestMedia.Png("ov_red.png");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            f.AddOverlayFiles(new[] { p }, 0);
            OClip o = f.OClips.Single();
            PointF start = Mid(Quad(f));
            Gui.Call(f, "SetPlayhead", 1.0);
            Gui.Call(f, "Deselect");                              // a press on the image selects it
            Drag(f, start, new PointF(start.X + 60, start.Y));
            // The drag at 1.0 makes a key there and leaves the base centre at 0.5, while the shown
            // centre is 60 px to the right.
            Assert.Equal(1.0, o.Keys.Single().Time, 3);
            Assert.Equal(0.5, o.CenterX, 6);                      // the start stays
            Assert.Equal(start.X + 60, Mid(Quad(f)).X, 0);
            Gui.Call(f, "SetPlayhead", 0.5);
            // Between the start at 0 and the key at 1.0 the position is linear, so at 0.5 the
            // image has moved 30 of the 60 px.
            Assert.Equal(start.X + 30, Mid(Quad(f)).X, 0);      // halfway between the keys
            Assert.True(Shown(f, new PointF(start.X + 30, start.Y)).R > 150);

            var keys = Gui.Get<ListBox>(f, "keyList");
            // Index 1 is the key at 1.0, as picking it below moves the playhead there.
            Assert.Equal(2, keys.Items.Count);
            Gui.Call(f, "KeyGoLast");
            // The last frame of the 2 s, 30 fps video is at 2 − 1/30 s, where the key's position
            // is held.
            Assert.Equal(2 - 1 / 30.0, f.Playhead, 3);
            Assert.Equal(start.X + 60, Mid(Quad(f)).X, 0);      // held after the last key
            Gui.Call(f, "KeyGoFirst");
            Assert.Equal(0, f.Playhead);
            keys.SelectedIndex = 1;
            Assert.Equal(1.0, f.Playhead, 3);
            Btn(f, "Elimina chiave").PerformClick();
            Assert.Empty(o.Keys);
            Assert.Equal(start.X, Mid(Quad(f)).X, 0);

            Drag(f, start, new PointF(start.X, start.Y + 30));
            Assert.Single(o.Keys);
            Btn(f, "Azzera movimenti").PerformClick();
            Assert.Empty(o.Keys);
            Assert.Equal(start.Y, Mid(Quad(f)).Y, 0);

            Drag(f, start, new PointF(start.X, start.Y + 30));         // Delete in the list takes the picked key, not the image
            keys.Focus(); keys.SelectedIndex = 1;
            // If Gui.Key returns false, Delete is sent to the list's own OnKeyDown instead. Either
            // way it must remove the picked key and keep the same image object.
            if (!Gui.Key(f, Keys.Delete)) Gui.Call(keys, "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Assert.Empty(o.Keys);
            Assert.Same(o, f.OClips.Single());

            Drag(f, start, new PointF(start.X, start.Y + 30));         // a new start or length leaves the motion as it was
            Gui.Call(f, "SetPlayhead", 0.5);
            Gui.Get<NumericUpDown>(f, "numOStart").Value = 0.2m;
            Gui.Get<NumericUpDown>(f, "numODur").Value = 0.3m;
            // The key stays at 1.0 and the base CenterY at 0.5 after the start moves to 0.2 and
            // the length to 0.3.
            Assert.Equal(1.0, o.Keys.Single().Time, 3);
            Assert.Equal(0.5, o.CenterY, 6);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void FollowVideoTracksTheMotionInEachModeAndRemoveStopsIt()
    {
        // A blocky pattern seen with a perspective that grows over time, the right side more.
        string v = TestMedia.Make("ov_persp.mp4", "-f lavfi -i nullsrc=size=320x240:rate=30:duration=2 -vf geq=lum='255*mod(floor(X/12)*37+floor(Y/12)*53\\,7)/6':cb=128:cr=128,"
            + "perspective=x0='in*0.5':y0='in*0.3':x1='W-in*0.5':y1='in*0.8':x2='in*0.5':y2='H-in*0.3':x3='W-in*0.5':y3='H-in*0.8':eval=frame -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        string p = TestMedia.Png("ov_red.png");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            f.AddOverlayFiles(new[] { p }, 0.5);
            OClip o = f.OClips.Single();
            Gui.Dialogs.Clear();
            Btn(f, "Segui il video").PerformClick();           // the playhead is before the image
            // The playhead at 0 is before the image's 0.5 start, so following stops with a message
            // about the cursor and sets no track.
            Assert.True(Gui.Until(() => Gui.Dialogs.Count > 0 && !f.Busy));
            Assert.Contains("Metti il cursore", Gui.Dialogs[0]);
            Assert.False(o.HasTrack);

            Gui.Call(f, "SetPlayhead", 1.5);
            // A press and release without any movement at 1.5 still makes one motion key.
            Drag(f, Mid(Quad(f)), Mid(Quad(f)));
            Assert.Single(o.Keys);                                // a motion key, dropped by following
            Gui.Call(f, "SetPlayhead", 0.5);
            Btn(f, "Segui il video").PerformClick();
            // Following can take a long time, so the wait allows up to 60 s; the track replaces
            // the motion key.
            Assert.True(Gui.Until(() => !f.Busy && o.Follow, 60000), Gui.Get<Label>(f, "statusLbl").Text);
            Assert.Empty(o.Keys);
            var at0 = ImageWarper.QuadAt(o, 0, 320, 240);
            var cmb = Gui.Get<ComboBox>(f, "cmbOMode");
            // late switches the tracking mode through the combo box, checks that o.Mode follows
            // it, and reads the quad at 1.4 s.
            Func<int, PointF[]> late = m => { cmb.SelectedIndex = m; Assert.Equal(m, o.Mode); return ImageWarper.QuadAt(o, 1.4, 320, 240); };
            // Mode 0 only shifts, so the top edge keeps its length but moves. Mode 1 grows that
            // edge 1.1 to 1.5 times with the left and right sides equal. Mode 2 makes the right
            // side more than 1.08 times the left, as the video's perspective does.
            PointF[] shift = late(0), similar = late(1), persp = late(2);
            Assert.Equal(Len(at0[0], at0[1]), Len(shift[0], shift[1]), 1);     // moved only
            Assert.NotEqual(at0[0].X, shift[0].X, 0);
            double grow = Len(similar[0], similar[1]) / Len(at0[0], at0[1]);
            Assert.InRange(grow, 1.1, 1.5);                                  // scaled, sides still equal
            Assert.Equal(Len(similar[0], similar[3]), Len(similar[1], similar[2]), 0);
            Assert.True(Len(persp[1], persp[2]) > 1.08 * Len(persp[0], persp[3]), "the right side grows more");

            Btn(f, "Rimuovi").PerformClick();
            Assert.False(o.Follow || o.HasTrack);
            // After Rimuovi, the image at 1.4 s is back where it was at 0.
            Assert.Equal(at0, ImageWarper.QuadAt(o, 1.4, 320, 240));
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
