using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using Svg;

/// <summary>
/// Loads an SVG (or gzipped .svgz) file and rasterizes it at any size with the Svg library.
/// </summary>
class SvgRenderer {
    readonly SvgDocument doc;

    // Natural size in pixels, from width/height or else the viewBox.
    public float Width { get; private set; }
    public float Height { get; private set; }

    public SvgRenderer(string path) {
        try {
            using (Stream fs = File.OpenRead(path)) {
                bool gz = fs.ReadByte() == 0x1f && fs.ReadByte() == 0x8b;
                fs.Position = 0;
                // Sniffed rather than trusted to the extension: some .svgz are plain, some .svg gzipped.
                using (Stream s = gz ? new GZipStream(fs, CompressionMode.Decompress) : fs)
                    doc = SvgDocument.Open<SvgDocument>(s);
            }
        } catch (Exception ex) {
            throw new Exception("Impossibile leggere l'SVG " + Path.GetFileName(path) + ": " + ex.Message, ex);
        }
        SizeF sz = doc.GetDimensions();
        if (sz.Width <= 0 || sz.Height <= 0) sz = doc.ViewBox.Width > 0 ? new SizeF(doc.ViewBox.Width, doc.ViewBox.Height) : new SizeF(300, 150);
        Width = sz.Width; Height = sz.Height;
    }

    // Bitmap with the longer side maxSide and the aspect ratio kept; transparent where nothing is drawn.
    public Bitmap Render(int maxSide) {
        maxSide = Math.Max(1, maxSide);
        float k = maxSide / Math.Max(Width, Height);
        int w = Math.Max(1, (int)Math.Round(Width * k)), h = Math.Max(1, (int)Math.Round(Height * k));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.Clear(Color.Transparent);
            g.ScaleTransform(w / Width, h / Height);
            doc.Draw(g, new SizeF(Width, Height));
        }
        return bmp;
    }
}
