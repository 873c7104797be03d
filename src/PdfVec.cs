using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// PDF pages (and AI files, which are PDF inside) through poppler's pdfinfo and pdftocairo.
/// Pages are counted from 0.
/// </summary>
internal static class PdfVec {
    // Size of the first page in points (1/72 inch), as shown, i.e. with the page rotation applied.
    public static SizeF PageSize(string path) {
        string info = Run("pdfinfo", "-f 1 -l 1 " + Q(path), 30000);
        Match m = Regex.Match(info, @"Page\s+(?:1\s+)?size:\s*([\d.]+)\s*x\s*([\d.]+)");
        if (!m.Success) throw new Exception("Impossibile leggere le dimensioni della pagina di " + Path.GetFileName(path));
        float w = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        float h = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        Match r = Regex.Match(info, @"Page\s+(?:1\s+)?rot:\s*(\d+)");
        return r.Success && int.Parse(r.Groups[1].Value) % 180 == 90 ? new SizeF(h, w) : new SizeF(w, h);
    }

    public static int PageCount(string path) {
        Match m = Regex.Match(Run("pdfinfo", Q(path), 30000), @"Pages:\s*(\d+)");
        if (!m.Success) throw new Exception("Impossibile leggere il numero di pagine di " + Path.GetFileName(path));
        return int.Parse(m.Groups[1].Value);
    }

    // One page (0-based) as a transparent bitmap whose longer side is maxSide.
    public static Bitmap Render(string path, int maxSide, int page) {
        string tmp = Path.Combine(Path.GetTempPath(), "nvm_pdf_" + Guid.NewGuid().ToString("N"));
        int p = Math.Max(0, page) + 1;
        try {
            Run("pdftocairo", "-png -transp -singlefile -scale-to " + Math.Max(1, maxSide)
                + " -f " + p + " -l " + p + " " + Q(path) + " " + Q(tmp), 120000);
            string png = tmp + ".png";
            if (!File.Exists(png)) throw new Exception("Impossibile disegnare la pagina " + p + " di " + Path.GetFileName(path));
            // Copied into a fresh ARGB bitmap so the temp file is not kept locked.
            using (var src = new Bitmap(png)) {
                var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.Transparent);
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                }
                return bmp;
            }
        } finally {
            try { File.Delete(tmp + ".png"); } catch { }
        }
    }

    // Runs a poppler tool and returns its standard output; a non-zero exit throws with its stderr.
    static string Run(string tool, string args, int timeoutMs) {
        var psi = new ProcessStartInfo(FfmpegRunner.Tool(tool), args) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        Process pr;
        try { pr = Process.Start(psi); }
        catch (Exception ex) { throw new Exception("Programma " + tool + " non trovato (serve poppler-utils): " + ex.Message, ex); }
        using (pr) {
            var outp = pr.StandardOutput.ReadToEndAsync();
            var err = pr.StandardError.ReadToEndAsync();
            if (!pr.WaitForExit(timeoutMs)) { try { pr.Kill(); } catch { } throw new Exception(tool + ": tempo scaduto"); }
            if (pr.ExitCode != 0) throw new Exception(tool + ": " + err.Result.Trim());
            return outp.Result;
        }
    }

    static string Q(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
}
