/*
 * Tests the painting mode, in which a drawing layer is an overlay image edited by strokes in the
 * preview. The helpers turn layer pixels into preview points through ViewFrame, send press, move
 * and release calls to the form's preview handlers, find buttons by text anywhere in a control
 * tree, and read back the pixels of the layer file. Layer opens a form in paint mode with brush
 * size, hardness and opacity set. The tests then check strokes, undo, the eraser, colour choice,
 * selections, keys and trimming through those pixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class DrawingTests
{
    // The preview point at the layer pixel (x, y) of a 320x240 video shown whole.
    static Point At(NiceVideoMaker f, double x, double y)
    {
        var r = (RectangleF)Gui.Call(f, "ViewFrame");
        // For a 320x240 layer the ratio maps straight onto the shown rectangle: x = 160 lands at
        // r.X + r.Width / 2, whatever the size of the preview.
        return new Point((int)Math.Round(r.X + r.Width * x / 320), (int)Math.Round(r.Y + r.Height * y / 240));
    }

    static void Mouse(NiceVideoMaker f, string handler, Point p)
    {
        Gui.Call(f, handler, Gui.Get<Control>(f, "preview"), new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
    }

    static void Drag(NiceVideoMaker f, Point a, Point b)
    {
        Mouse(f, "PreviewMouseDown", a);
        // The midpoint move gives the stroke an inner sample before the end point.
        Mouse(f, "PreviewMouseMove", new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2));
        Mouse(f, "PreviewMouseMove", b);
        Mouse(f, "PreviewMouseUp", b);
    }

    /// <summary>
    /// A stroke one pixel long, enough to lay a single brush dab at (x, y).
    /// </summary>
    static void Dot(NiceVideoMaker f, double x, double y) { Drag(f, At(f, x, y), At(f, x, y + 1)); }

    static void Press(Control root, string text) { Find(root, text).PerformClick(); }

    static Button Find(Control root, string text)
    {
        // The search is depth-first: a control that is not the wanted button is searched in turn,
        // and the first match wins; it returns null when nothing matches.
        foreach (Control c in root.Controls) { var b = c is Button && c.Text == text ? (Button)c : Find(c, text); if (b != null) return b; }
        return null;
    }

    /// <summary>
    /// x and y are truncated, and the pixel is read as a packed uint with alpha in the top byte;
    /// the later PNG check confirms 0x80E62828 as (128, 230, 40, 40).
    /// </summary>
    static uint Px(string file, double x, double y) { var im = ImageWarper.Load(file); return (uint)im.Pixels[(int)y * im.Width + (int)x]; }

    static Color PColor(NiceVideoMaker f) { return Gui.Get<Color>(f, "pColor"); }
    static NiceVideoMaker Layer(string video, int size, int hard, int opacity)
    {
        var f = Gui.NewForm();
        Gui.Import(f, video);
        Press(f, "✎  Disegno");
        Assert.True(Gui.Get<bool>(f, "paintMode"));
        // The slider values are set directly, so no mouse gesture on the sliders is involved.
        Gui.Get<Slim>(f, "pSizeBar").Value = size;
        Gui.Get<Slim>(f, "pHardBar").Value = hard;
        Gui.Get<Slim>(f, "pOpBar").Value = opacity;
        return f;
    }

    [Fact]
    public void BrushStrokeUndoRedoEraserPngAndTrimOnLeaving()
    {
        string v = TestMedia.Video("dr_a.mp4", 320, 240, 2);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Press(f, "✎  Disegno");                                    // no video yet: no layer
            Assert.Empty(f.OClips);
            Assert.StartsWith("Importa prima un video", Gui.Get<Label>(f, "statusLbl").Text);
            f.Close();

            f = Layer(v, 20, 100, 50);
            var o = f.OClips.Single();
            var im = ImageWarper.Load(o.File);
            Assert.Equal(new Size(320, 240), new Size(im.Width, im.Height));
            Drag(f, At(f, 64, 120), At(f, 256, 120));
            Assert.Equal(0x80E62828u, Px(o.File, 160, 120));              // half opacity, default red
            // With size 20 the assertions put the stroke's edge between y 128 and y 131, about 10
            // px from the line at 120, with the full value right up to it at hardness 100.
            Assert.Equal(0x80E62828u, Px(o.File, 160, 128));              // hard edge
            Assert.Equal(0u, Px(o.File, 160, 131));
            Gui.Key(f, Keys.Z | Keys.Control);
            Assert.Equal(0u, Px(o.File, 160, 120));
            Gui.Key(f, Keys.Y | Keys.Control);
            Assert.Equal(0x80E62828u, Px(o.File, 160, 120));

            Press(f, "Gomma (E)");
            Gui.Get<Slim>(f, "pOpBar").Value = 100;
            // At opacity 100 the eraser crossing x 160 clears the alpha there, while the ink 60 px
            // to the left remains.
            Drag(f, At(f, 160, 90), At(f, 160, 150));
            Assert.Equal(0u, Px(o.File, 160, 120) >> 24);
            Assert.Equal(0x80E62828u, Px(o.File, 100, 120));

            // FlushPaint writes the layer out, so the PNG read by Bitmap shows the same ARGB as
            // the in-memory check.
            Gui.Call(f, "FlushPaint");
            using (var png = new Bitmap(o.File))
            {
                Assert.Equal(Color.FromArgb(128, 230, 40, 40), png.GetPixel(100, 120));
                Assert.Equal(0, png.GetPixel(160, 120).A);
            }
            Press(f, "✔  Fatto");                                        // leaving trims the layer to its ink, in place
            Assert.False(Gui.Get<bool>(f, "paintMode"));
            im = ImageWarper.Load(o.File);
            var q = ImageWarper.RefQuad(o, 320, 240);
            // The trimmed canvas hugs the ink: a stroke from 64 to 256 with a 20 px brush is about
            // 212 by 20.
            Assert.True(im.Width < 220 && im.Height < 30, im.Width + "x" + im.Height);
            Assert.Equal(im.Width, q[1].X - q[0].X, 1);
            // The quad's top-left corner gives the offset of the trimmed canvas, so the ink once
            // at (100, 120) is found at that point minus the corner.
            Assert.Equal(0x80E62828u, Px(o.File, 100 - Math.Round(q[0].X), 120 - Math.Round(q[0].Y)));
            f.SetPlayhead(1.0);                                         // moved later: the grown canvas keeps the drawing's size at the key
            // The drawing's centre sits at y 120, half of 240, and 40 % of 240 is 96, so the key
            // moves it up by about 24 px, inside the range −26 to −22.
            Gui.Get<NumericUpDown>(f, "numOY").Value = 40;
            var kq = ImageWarper.RefQuad(ImageWarper.KeyframeClipAt(o, 1.0, 320, 240), 320, 240);
            q = ImageWarper.RefQuad(o, 320, 240);
            Assert.Equal(q[1].X - q[0].X, kq[1].X - kq[0].X, 0);
            Assert.InRange(kq.Average(p => p.Y) - q.Average(p => p.Y), -26, -22);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void ColourByHexRgbSpinnersWheelDialogAndEyedropper()
    {
        string v = TestMedia.Make("dr_blue.mp4", "-f lavfi -i color=c=0x3060C0:size=320x240:rate=30:duration=1 -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        Gui.Run(() =>
        {
            var f = Layer(v, 20, 100, 100);
            var hex = Gui.Get<TextBox>(f, "pHexBox");
            var rgb = Gui.Get<NumericUpDown[]>(f, "pRgb");
            // The short form is expanded by doubling each digit, so f becomes 255.
            hex.Text = "#0f0";
            Assert.Equal(new decimal[] { 0, 255, 0 }, rgb.Select(n => n.Value));
            // The rgb() text fills the spinners, the blue spinner then overrides the 30, and the
            // box is rewritten as uppercase hex.
            hex.Text = "rgb(10, 20, 30)";
            rgb[2].Value = 200;
            Assert.Equal(Color.FromArgb(10, 20, 200), PColor(f));
            Assert.Equal("#0A14C8", hex.Text);

            Press(f, "Contagocce (Ctrl)");
            foreach (var h in new[] { "OnMouseDown", "OnMouseUp" })       // the wheel's top-left corner is white
                Gui.Call(Gui.Get<HsvPicker>(f, "pPicker"), h, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            // The picker received its press and release at its own (0, 0), and after one pick the
            // tool is back at 0.
            Assert.Equal(Color.FromArgb(255, 255, 255), PColor(f));
            Assert.Equal(0, Gui.Get<int>(f, "pTool"));

            // PickPaintColor does not return until the modal dialog closes. The 50 ms Timer runs
            // inside that dialog's message loop: it finds the dialog by its title, sets the colour
            // through its owner field, presses OK and stops itself so that it acts only once.
            var answer = new Timer { Interval = 50 };                    // the colour dialog: pick a colour, press OK
            answer.Tick += delegate
            {
                var d = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Text == "Color");
                if (d == null) return;
                answer.Stop();
                Gui.Get<ColorDialog>(d, "owner").Color = Color.FromArgb(12, 34, 56);
                Find(d, "OK").PerformClick();
            };
            answer.Start();
            Gui.Call(f, "PickPaintColor");
            Assert.Equal(Color.FromArgb(12, 34, 56), PColor(f));

            Dot(f, 160, 120);
            hex.Text = "#ffffff";
            // The colour is set to white first, so the next pick is seen to come from the stroke.
            // The wait ensures a decoded video frame exists, which a pick off the stroke reads.
            Assert.True(Gui.Until(() => Gui.Get<Bitmap>(f, "lastFrame") != null, 10000));
            Press(f, "Contagocce (Ctrl)");
            Dot(f, 160, 120);                                           // on the stroke: its colour
            Assert.Equal(Color.FromArgb(12, 34, 56), PColor(f));
            Assert.Equal(0, Gui.Get<int>(f, "pTool"));
            Press(f, "Contagocce (Ctrl)");
            Dot(f, 40, 40);                                             // off it: the video's colour
            var c = PColor(f);
            // The video is lossy yuv420p, so the sampled colour only has to be within 12 summed
            // steps of 0x3060C0.
            Assert.True(Math.Abs(c.R - 0x30) + Math.Abs(c.G - 0x60) + Math.Abs(c.B - 0xC0) < 12, c.ToString());
            hex.Focus();                                                // a letter typed in the box is not the eraser key
            Gui.Key(f, Keys.E);
            Assert.Equal(0, Gui.Get<int>(f, "pTool"));
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void SelectionsLiftScaleRotateCancelMoveApplyAndDelete()
    {
        string v = TestMedia.Video("dr_a.mp4", 320, 240, 2);
        Gui.Run(() =>
        {
            var f = Layer(v, 10, 100, 100);
            var o = f.OClips.Single();
            // At opacity 100 the dab is fully opaque, with alpha 0xFF.
            Dot(f, 80, 60);
            Assert.Equal(0xFFE62828u, Px(o.File, 80, 60));
            var panel = Gui.Get<Panel>(f, "paintPanel");
            var colour = panel.Controls.OfType<Label>().Single(l => l.Text == "Colore");
            int below = colour.Top;
            // The label's Top is taken at scroll 0 and the panel is then scrolled to 150 before
            // the row opens. Back at 0, the label sits 38 px lower, and the Applica button lies
            // below the Rettangolo button.
            panel.AutoScrollPosition = new Point(0, 150);                // the row opens under Rettangolo/Poligono, whatever the scroll
            Press(f, "Rettangolo (M)");
            Drag(f, At(f, 32, 24), At(f, 128, 96));
            Assert.True(Gui.Get<bool>(f, "fActive"));
            Assert.True(Find(f, "✔  Applica (Invio)").Visible);
            panel.AutoScrollPosition = new Point(0, 0);
            Assert.Equal(below + 38, colour.Top);
            Assert.True(Find(f, "✔  Applica (Invio)").Top > Find(f, "Rettangolo (M)").Bottom);
            Func<PointF[]> quad = () => Gui.Get<PointF[]>(f, "fQuad");
            // The selection runs from (32, 24) to (128, 96) with its centre at (80, 60). The
            // corner at offset (48, 36) moves to (176, 132), offset (96, 72), which doubles the 96
            // px width to about 192.
            Drag(f, At(f, 128, 96), At(f, 176, 132));                     // a corner dragged twice as far from the centre
            Assert.InRange(quad()[1].X - quad()[0].X, 188, 196);
            // The drag goes from (186, 142), 10 px beyond the corner, to (−2, 166). The offsets
            // (106, 82) and (−82, 106) from the centre are at right angles, so the top edge turns
            // vertical and stays about 192 long.
            Drag(f, At(f, 186, 142), At(f, -2, 166));                     // just beyond the corner: turned by 90°
            Assert.InRange(quad()[1].X - quad()[0].X, -4, 4);
            Assert.InRange(Math.Abs(quad()[1].Y - quad()[0].Y), 188, 196);
            Press(f, "✕  Annulla (Esc)");
            Assert.False(Gui.Get<bool>(f, "fActive"));
            Assert.Equal(below, colour.Top);
            // Cancel leaves the dab exactly where it was.
            Assert.Equal(0xFFE62828u, Px(o.File, 80, 60));

            Drag(f, At(f, 32, 24), At(f, 128, 96));
            // Moving by 160 px and applying carries the ink from (80, 60) to (240, 60), and one
            // undo puts it back.
            Drag(f, At(f, 80, 60), At(f, 240, 60));                       // inside: moved
            Press(f, "✔  Applica (Invio)");
            Assert.False(Gui.Get<bool>(f, "fActive"));
            Assert.Equal(0u, Px(o.File, 80, 60));
            Assert.Equal(0xFFE62828u, Px(o.File, 240, 60));
            Gui.Key(f, Keys.Z | Keys.Control);
            Assert.Equal(0xFFE62828u, Px(o.File, 80, 60));
            Assert.Equal(0u, Px(o.File, 240, 60));

            Press(f, "Poligono (L)");
            // Three clicks make the triangle (50, 40), (110, 40), (80, 100); at y 60 it spans x 60
            // to 100, so the dab at 80 is inside. Return closes it into a selection, which Delete
            // then empties.
            foreach (var p in new[] { At(f, 50, 40), At(f, 110, 40), At(f, 80, 100) }) { Mouse(f, "PreviewMouseDown", p); Mouse(f, "PreviewMouseUp", p); }
            Gui.Key(f, Keys.Return);
            Assert.True(Gui.Get<bool>(f, "fActive"));
            Gui.Key(f, Keys.Delete);
            Assert.False(Gui.Get<bool>(f, "fActive"));
            Assert.Equal(0u, Px(o.File, 80, 60));
            Gui.Key(f, Keys.Z | Keys.Control);
            Assert.Equal(0xFFE62828u, Px(o.File, 80, 60));
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void RedrawKeyframeClearAndImportedImageEditedThroughACopy()
    {
        string v = TestMedia.Video("dr_a.mp4", 320, 240, 2), png = TestMedia.Png("dr_p.png");
        Gui.Run(() =>
        {
            var f = Layer(v, 10, 100, 100);
            var o = f.OClips.Single();
            Dot(f, 80, 60);
            f.SetPlayhead(1.0);
            // The base layer keeps only the first dot, while the key's own image holds both.
            Dot(f, 240, 180);                                           // later on: a redraw key, a copy with both dots
            var k = o.Keys.Single();
            Assert.Equal(0xFFE62828u, Px(k.Img, 80, 60));
            Assert.Equal(0xFFE62828u, Px(k.Img, 240, 180));
            Assert.Equal(0u, Px(o.File, 240, 180));
            Press(f, "Cancella tutto il disegno");                       // clears only the key's image
            Assert.Equal(0u, Px(k.Img, 80, 60));
            Assert.Equal(0xFFE62828u, Px(o.File, 80, 60));
            Press(f, "Annulla tratto  (Ctrl+Z)");
            Assert.Equal(0xFFE62828u, Px(k.Img, 80, 60));
            string file = o.File;
            Press(f, "✔  Fatto");                                        // an animated layer is not trimmed
            Assert.Equal(file, o.File);

            Gui.Import(f, png);
            var po = f.OClips[1];
            f.SelectO(1);
            // The imported PNG is edited through a copy named disegno_..., and the check on the
            // original below shows that the source pixel stays untouched.
            Press(f, "✎  Modifica con il pennello");
            Assert.True(Gui.Get<bool>(f, "paintMode"));
            Assert.StartsWith("disegno_", Path.GetFileName(po.File));
            Press(f, "Gomma (E)");
            // Size 400 covers the whole image, so one dab clears its centre.
            Gui.Get<Slim>(f, "pSizeBar").Value = 400;
            Dot(f, 160, 120);
            Press(f, "✔  Fatto");
            using (var copy = new Bitmap(po.File)) Assert.Equal(0, copy.GetPixel(copy.Width / 2, copy.Height / 2).A);
            using (var orig = new Bitmap(png)) Assert.Equal(Color.FromArgb(204, 255, 0, 0), orig.GetPixel(32, 24));
            f.SetPlayhead(0.5);                                         // a new layer cut short by the image at 1 s says so
            Press(f, "✎  Disegno");
            Assert.Equal(0.5, f.OClips.Last().Duration, 6);
            Assert.StartsWith("Il disegno dura fino al fotogramma del disegno successivo", Gui.Get<Label>(f, "statusLbl").Text);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
