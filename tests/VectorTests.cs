/*
 * Checks that an SVG and a hand-built one-page PDF, added as overlays on a one-second green clip,
 * show a red shape on the left, a blue shape on the right and green between them. Each check runs
 * both in the live preview and in the exported MP4. Each fact writes its image and hands the path
 * to ShowsShapes, which imports the video, adds the overlay, samples preview pixels along the
 * overlay's quad, then renders and samples a decoded frame. Preview and export share At, IsGreen
 * and AssertRedBlue, so both are probed at the same fractions of the image width.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// SVG and PDF images as overlays ("+ Immagine" adds them with AddOverlayFiles): a red square on
// the left, a blue shape on the right, nothing between, over a green video.
public class VectorTests
{
    [Fact]
    public void SvgOverlayShowsItsShapesOnATransparentGroundInPreviewAndExport()
    {
        string svg = Path.Combine(Directory.CreateDirectory(TestMedia.Dir).FullName, "vec.svg");
        // On the 200-wide canvas the square covers x 10–70 and the circle x 120–180, so u 0.2 (x
        // 40) is red, u 0.75 (x 150) is blue and u 0.475 (x 95) falls in the gap; y 50, halfway
        // down, is inside both.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect x=\"10\" y=\"20\" width=\"60\" height=\"60\" fill=\"#ff0000\"/><circle cx=\"150\" cy=\"50\" r=\"30\" fill=\"#0000ff\"/></svg>");
        ShowsShapes(svg);
    }

    [Fact]
    public void PdfOverlayShowsItsShapesOnATransparentGroundInPreviewAndExport()
    {
        // Sets the fill colour to red, fills a 60x60 rectangle at 10,20, then does the same in
        // blue at 120,20; rows 20–80 contain the middle row whether y is counted from the top or
        // the bottom.
        string content = "1 0 0 rg 10 20 60 60 re f 0 0 1 rg 120 20 60 60 re f";
        string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream" };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before its "N 0 obj" header, and with ASCII text a character count
        // equals a byte position.
        for (int i = 0; i < objs.Length; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
        int xref = pdf.Length;
        // "0 5" covers the free entry for object 0 plus the four objects, matching /Size 5 in the
        // trailer.
        pdf.Append("xref\n0 5\n0000000000 65535 f \n");
        // Every xref entry must be exactly 20 bytes: a 10-digit offset, a 5-digit generation, the
        // type letter and a two-character line end.
        foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        string path = Path.Combine(Directory.CreateDirectory(TestMedia.Dir).FullName, "vec.pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        ShowsShapes(path);
    }

    void ShowsShapes(string image)
    {
        string v = TestMedia.Make("vec_green.mp4", "-f lavfi -i color=green:size=320x240:rate=30:duration=1 -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        string outp = Path.ChangeExtension(image, ".mp4");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            f.AddOverlayFiles(new[] { image }, 0);
            OClip o = Assert.Single(f.OClips);

            // Preview: the image's quad on the picture shown at the view's origin.
            var pv = Gui.Get<Control>(f, "preview");
            var size = (SizeF)Gui.Call(f, "PreviewImageSize");
            var org = (Point)Gui.Call(f, "ViewOrigin");
            PointF[] q = ImageWarper.RefQuad(o, size.Width, size.Height);
            Func<double, Color> shown = u =>
            {
                using (var b = new Bitmap(pv.Width, pv.Height))
                {
                    pv.DrawToBitmap(b, new Rectangle(0, 0, pv.Width, pv.Height));
                    PointF p = At(q, u);
                    // The quad is in picture coordinates, so the view origin shifts it into the
                    // control's bitmap.
                    return b.GetPixel(org.X + (int)p.X, org.Y + (int)p.Y);
                }
            };
            // Polls for up to ten seconds because the overlay may not be drawn yet.
            Assert.True(Gui.Until(() => IsGreen(shown(0.475)), 10000), "preview between the shapes: " + shown(0.475));
            AssertRedBlue(shown);

            // Export, as DoExport renders it.
            RenderOpt opt;
            using (var dlg = new ExportDialog()) opt = dlg.Opts();
            var job = (Task<bool>)Gui.Call(f, "RunRender", outp, opt, "Esportazione");
            Assert.True(Gui.Until(() => job.IsCompleted, 60000) && job.Result, Gui.Get<Label>(f, "statusLbl").Text);
            byte[] rgb = Frame(outp, 0.5);
            PointF[] e = ImageWarper.RefQuad(o, 320, 240);
            Func<double, Color> exported = u =>
            {
                PointF p = At(e, u);
                // Raw rgb24 is row-major at 3 bytes per pixel, e.g. (95,120) starts at byte
                // (120*320+95)*3 = 115485.
                int i = ((int)p.Y * 320 + (int)p.X) * 3;
                return Color.FromArgb(rgb[i], rgb[i + 1], rgb[i + 2]);
            };
            Assert.True(IsGreen(exported(0.475)), "export between the shapes: " + exported(0.475));
            AssertRedBlue(exported);
            Gui.Set(f, "dirty", false);
            f.Close();
        });
    }

    // Point at u across the image's width, halfway down.
    static PointF At(PointF[] q, double u)
    {
        // Starts at q[0], moves u along the q[0]→q[1] edge and half of the q[0]→q[3] edge.
        return new PointF((float)(q[0].X + u * (q[1].X - q[0].X) + 0.5 * (q[3].X - q[0].X)), (float)(q[0].Y + u * (q[1].Y - q[0].Y) + 0.5 * (q[3].Y - q[0].Y)));
    }

    /// <summary>
    /// Loose thresholds allow for the colour shift of yuv420p encoding.
    /// </summary>
    static bool IsGreen(Color c) { return c.G > 90 && c.R < 60 && c.B < 60; }

    static void AssertRedBlue(Func<double, Color> at)
    {
        Color red = at(0.2), blue = at(0.75);
        Assert.True(red.R > 180 && red.G < 80 && red.B < 80, "red: " + red);
        Assert.True(blue.B > 180 && blue.R < 80 && blue.G < 80, "blue: " + blue);
    }

    static byte[] Frame(string file, double t)
    {
        var psi = new ProcessStartInfo("ffmpeg", "-v error -ss " + t.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -i \"" + file + "\" -frames:v 1 -pix_fmt rgb24 -f rawvideo -") { UseShellExecute = false, RedirectStandardOutput = true };
        // Stdout is drained before WaitForExit so a full pipe cannot stall ffmpeg.
        using (var p = Process.Start(psi)) { var ms = new MemoryStream(); p.StandardOutput.BaseStream.CopyTo(ms); p.WaitForExit(); return ms.ToArray(); }
    }
}
