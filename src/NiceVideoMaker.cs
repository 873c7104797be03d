/*
 * Defines the shared styling, persistence and data model of a video editor. It holds a palette and
 * fonts with small color and clamp helpers, an integer settings store backed by a key=value file,
 * and loaders for images and the icon embedded in the assembly. It also has a borderless splash
 * window that paints the embedded logo, and plain classes describing clips, media info and a
 * project. Settings loads its file lazily on first access and rewrites the whole file on each Set.
 * Clip and AClip share one envelope interpolation routine and both produce copies with their own
 * envelope lists.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

static class Theme {
    public static readonly Color BackgroundDarkest = Color.FromArgb(14,15,18);
    public static readonly Color BackgroundDark = Color.FromArgb(24,26,31);
    public static readonly Color BackgroundMid = Color.FromArgb(34,37,44);
    public static readonly Color BackgroundLight = Color.FromArgb(48,52,62);
    public static readonly Color Line = Color.FromArgb(54,58,68);
    public static readonly Color Text = Color.FromArgb(226,229,235);
    public static readonly Color Dim = Color.FromArgb(138,146,160);
    public static readonly Color Accent = Color.FromArgb(58,134,255);
    public static readonly Color AccentDark = Color.FromArgb(40,98,190);
    public static readonly Color Sel = Color.FromArgb(255,196,61);
    public static readonly Color Red = Color.FromArgb(240,70,70);
    public static readonly Color VideoC = Color.FromArgb(46,84,128);
    public static readonly Color AudioC = Color.FromArgb(28,70,58);
    public static readonly Color MusicC = Color.FromArgb(70,56,112);
    public static readonly Color Lane = Color.FromArgb(19,21,26);
    public static readonly Font BodyFont = new Font("Segoe UI", 9f);
    public static readonly Font BodyFontBold = new Font("Segoe UI", 9f, FontStyle.Bold);
    public static readonly Font CaptionFont = new Font("Segoe UI", 8f);
    public static readonly Font CaptionFontBold = new Font("Segoe UI", 8f, FontStyle.Bold);
    public static readonly Font TitleFont = new Font("Segoe UI", 15f, FontStyle.Bold);
    public static readonly Font Mono = new Font("Consolas", 12f, FontStyle.Bold);
    public static readonly Font SymbolFont = new Font("Segoe UI Symbol", 11f);
    public static readonly Font SymbolFontLarge = new Font("Segoe UI Symbol", 14f);
    /// <summary>
    /// Adds n to each channel and caps it at 255; the three-argument FromArgb makes the result
    /// fully opaque. For example, Lighten(Accent, 20) gives (78,154,255), because 255+20 is capped.
    /// </summary>
    public static Color Lighten(Color c, int n) {
        return Color.FromArgb(Math.Min(255, c.R + n), Math.Min(255, c.G + n), Math.Min(255, c.B + n));
    }
    /// <summary>
    /// Forces v into the range a to b. For example, Clamp(1.4, 0, 1) returns 1 and Clamp(-2, 0, 1)
    /// returns 0.
    /// </summary>
    public static double Clamp(double v, double a, double b) {
        return Math.Max(a, Math.Min(b, v));
    }
}

static class Settings {
    // impostazioni dell'utente salvate in %AppData%\NiceVideoMaker\settings.ini
    static Dictionary<string, string> data;
    static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceVideoMaker"); } }
    static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }
    /// <summary>
    /// Loads the file at most once: data is assigned before reading, so a read failure keeps
    /// whatever lines were parsed and the load is not retried.
    /// </summary>
    static void Ensure() {
        if (data != null) return;
        data = new Dictionary<string, string>();
        try {
            if (File.Exists(FilePath)) {
                foreach (string ln in File.ReadAllLines(FilePath)) {
                    int i = ln.IndexOf('=');
                    // Splits at the first '=', so values may contain '='. Lines with no '=' or
                    // with an empty key before it are skipped, and a later duplicate key
                    // overwrites an earlier one.
                    if (i > 0) data[ln.Substring(0, i).Trim()] = ln.Substring(i + 1).Trim();
                }
            }
        } catch {}
    }
    public static int GetInt(string key, int def) {
        Ensure();
        string s;
        int v;
        // Returns def both when the key is absent and when its stored text does not parse as an
        // int.
        return (data.TryGetValue(key, out s) && int.TryParse(s, out v)) ? v : def;
    }
    /// <summary>
    /// Updates the in-memory value first, so it stays visible to GetInt even if writing the file
    /// fails.
    /// </summary>
    public static void Set(string key, int value) {
        Ensure();
        data[key] = value.ToString();
        try {
            Directory.CreateDirectory(Dir);
            // Rewrites every stored pair on each call rather than appending, so the file always
            // mirrors the dictionary.
            File.WriteAllLines(FilePath, System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(data, kv => kv.Key + "=" + kv.Value)));
        } catch {}
    }
}

static class Res {
    // risorse incorporate nell'eseguibile (immagini e icona)
    static System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
    /// <summary>
    /// Returns null when the named resource is absent or cannot be decoded.
    /// </summary>
    public static Bitmap Image(string name) {
        try {
            using (Stream st = asm.GetManifestResourceStream(name)) {
                if (st == null) return null;
                // Copying into a new Bitmap detaches the result from the stream, which GDI+ would
                // otherwise need open for the image's lifetime. This lets both usings dispose
                // safely.
                using (Image src = System.Drawing.Image.FromStream(st))
                    return new Bitmap(src);
            }
        } catch { return null; }
    }
    static Icon icon;
    public static Icon AppIcon {
        get {
            // Caches only a successful load; if the resource is missing, icon stays null and the
            // lookup is repeated on the next access.
            if (icon == null) {
                try {
                    using (Stream st = asm.GetManifestResourceStream("icona.ico")) {
                        if (st != null) icon = new Icon(st);
                    }
                } catch {}
            }
            return icon;
        }
    }
}

class SplashForm : Form {
    readonly Bitmap img = Res.Image("logo_splash.png");
    public SplashForm() {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Theme.BackgroundDarkest;
        // Falls back to a 1.5 aspect ratio when the logo is missing. That gives a 640x426 window,
        // since 640/1.5 is truncated.
        double asp = img != null ? (double)img.Width / img.Height : 1.5;
        ClientSize = new Size(640, (int)(640.0 / asp));
        DoubleBuffered = true;
        Rectangle b = Screen.PrimaryScreen.Bounds;
        // Centers the window on the primary screen, using the outer size rather than the client
        // size.
        Location = new Point(b.Left + (b.Width - Width) / 2, b.Top + (b.Height - Height) / 2);
        if (Res.AppIcon != null) Icon = Res.AppIcon;
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Theme.BackgroundDarkest);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (img != null) g.DrawImage(img, 0, 0, ClientSize.Width, ClientSize.Height);
        using (Pen bord = new Pen(Theme.Line)) g.DrawRectangle(bord, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        TextRenderer.DrawText(g, "Caricamento...", Theme.CaptionFont, new Rectangle(0, ClientSize.Height - 26, ClientSize.Width, 20),
            Theme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

class EnvelopePoint { public double Time, Gain; }

class Clip {
    public string File;
    public double From = 0, To = 0, Volume = 1.0;
    public double AFrom = 0, AudioTo = 1e9;
    public double VFadeIn = 0, VFadeOut = 0, AFadeIn = 0, AFadeOut = 0;
    public bool NoAudio = false;
    public List<EnvelopePoint> Envelope = new List<EnvelopePoint>();
    public double TransIn = 0;
    public string SpeedSrc = null;
    public double SpeedFrom = 0;
    public double Zoom = 1.0;
    public double PosX = 0.5, PosY = 0.5;
    public double Speed = 1.0;           // >1 più veloce, <1 rallentamento
    /// <summary>
    /// True only when a speed source is set and the speed differs from 1 by more than 0.001.
    /// </summary>
    public bool Sped { get { return SpeedSrc != null && Math.Abs(Speed - 1.0) > 0.001; } }
    public double Dur { get { return To - From; } }
    /// <summary>
    /// Reports a trim when the audio starts after the clip start or ends before the clip end, with
    /// 0.001 of tolerance.
    /// </summary>
    public bool AudioTrimmed { get { return AudioTrimIn > 0.001 || AOut < Dur - 0.001; } }
    /// <summary>
    /// Audio start offset within the clip, kept between 0 and Dur-0.1. With From=2, To=10 and
    /// AFrom=3, it is min(1, 7.9) = 1.
    /// </summary>
    public double AudioTrimIn { get { return Math.Max(0, Math.Min(AFrom - From, Dur - 0.1)); } }
    /// <summary>
    /// Audio end offset, kept at least 0.1 past the trim-in and at most Dur. With the defaults
    /// above and AudioTo=1e9, it is min(8, max(1.1, 1e9-2)) = 8.
    /// </summary>
    public double AOut { get { return Math.Min(Dur, Math.Max(AudioTrimIn + 0.1, AudioTo - From)); } }
    public double Env(double srcT) { return EnvOf(Envelope, srcT); }
    /// <summary>
    /// Linear interpolation over points assumed sorted by Time. Before the first point or after the
    /// last, it holds that point's gain. An empty list means gain 1.
    /// </summary>
    public static double EnvOf(List<EnvelopePoint> P, double srcT) {
        int n = P.Count;
        if (n == 0) return 1.0;
        if (srcT <= P[0].Time) return P[0].Gain;
        if (srcT >= P[n - 1].Time) return P[n - 1].Gain;
        for (int i = 1; i < n; i++) if (srcT < P[i].Time) {
            // For the points (0,1) and (4,0.5) at srcT=2, this gives 1 + (-0.5)*2/4 = 0.75. The
            // divisor is kept at least 1e-6 so it is never zero.
            EnvelopePoint a = P[i - 1], b = P[i]; return a.Gain + (b.Gain - a.Gain) * (srcT - a.Time) / Math.Max(1e-6, b.Time - a.Time);
        }
        return P[n - 1].Gain;
    }
    /// <summary>
    /// Final gain is the fixed volume times the envelope value at that source time.
    /// </summary>
    public double Gain(double srcT) { return Volume * Env(srcT); }
    public Clip Copy() {
        Clip c = new Clip { File = File, From = From, To = To, Volume = Volume, AFrom = AFrom, AudioTo = AudioTo,
            VFadeIn = VFadeIn, VFadeOut = VFadeOut, AFadeIn = AFadeIn, AFadeOut = AFadeOut, NoAudio = NoAudio, TransIn = TransIn,
            Zoom = Zoom, PosX = PosX, PosY = PosY,
            SpeedSrc = SpeedSrc, SpeedFrom = SpeedFrom, Speed = Speed };
        // Builds new point objects, so editing the copy's envelope leaves the original untouched.
        foreach (EnvelopePoint p in Envelope) c.Envelope.Add(new EnvelopePoint { Time = p.Time, Gain = p.Gain });
        return c;
    }
}

class AClip {
    public string File;
    public double From = 0, To = 0, Start = 0, Volume = 1.0;
    public int Lane = 2;
    public List<EnvelopePoint> Envelope = new List<EnvelopePoint>();
    public double FadeIn = 0, FadeOut = 0;
    public double Dur { get { return To - From; } }
    /// <summary>
    /// Timeline end is the start position plus the trimmed source length From..To.
    /// </summary>
    public double End { get { return Start + Dur; } }
    public double Env(double srcT) { return Clip.EnvOf(Envelope, srcT); }
    public double Gain(double srcT) { return Volume * Env(srcT); }
    public AClip Copy() {
        AClip c = new AClip { File = File, From = From, To = To, Start = Start, Volume = Volume, FadeIn = FadeIn, FadeOut = FadeOut, Lane = Lane };
        // The envelope is copied point by point here too, for the same independence as Clip.Copy.
        foreach (EnvelopePoint p in Envelope) c.Envelope.Add(new EnvelopePoint { Time = p.Time, Gain = p.Gain });
        return c;
    }
}

class Media { public double Duration = 0; public int Width = 0, Height = 0; public double Fps = 25; public bool HasAudio = false; }

class Wave { public float[] Samples = new float[0]; }
class Strip { public Bitmap[] Frames = new Bitmap[0]; public double Step = 1.0; }

class RenderOpt { public int Height = 0; public double Brightness = 0; public int Crf = 20; public string Preset = "medium"; public int ABitrate = 192; }

/// <summary>
/// Groups the music file and its volume with the clip lists that make up one project.
/// </summary>
class ProjectData {
    public string Music;
    public List<Clip> Clips = new List<Clip>();
    public List<AClip> AClips = new List<AClip>();
    public List<OClip> OClips = new List<OClip>();
    public double MusicVol = 1.0;
}
