using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

// Everything that reads or writes media goes through ffmpeg/ffprobe here.
static class FfmpegRunner {
    static readonly Dictionary<string, Media> cache = new Dictionary<string, Media>(StringComparer.OrdinalIgnoreCase);
    static readonly List<Process> running = new List<Process>();
    static volatile bool cancelled;
    public static bool Cancelled { get { return cancelled; } }

    // ---------------------------------------------------------------- text helpers
    /// <summary>
    /// The program beside the exe when it is there, otherwise the bare name, found on PATH.
    /// </summary>
    public static string Tool(string name) {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string n in new[] { name + ".exe", name }) {
            string p = Path.Combine(dir, n);
            if (File.Exists(p)) return p;
        }
        return name;
    }
    /// <summary>
    /// Invariant culture and no exponent: 1e9 gives "1000000000", 0.5 gives "0.5".
    /// </summary>
    public static string FormatNumber(double v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Empty or bad text gives 0, so one bad field never stops a project from loading.
    /// </summary>
    public static double ParseNumber(string s) {
        double v;
        return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
    }
    /// <summary>
    /// One quoted argument; backslashes before a quote are doubled as Windows command lines want.
    /// </summary>
    public static string Quote(string s) {
        var b = new StringBuilder("\"");
        int bs = 0;
        foreach (char ch in s) {
            if (ch == '\\') { bs++; continue; }
            b.Append('\\', ch == '"' ? 2 * bs + 1 : bs).Append(ch);
            bs = 0;
        }
        return b.Append('\\', 2 * bs).Append('"').ToString();
    }
    /// <summary>
    /// Minutes, seconds and hundredths: 65.2 gives "1:05.20".
    /// </summary>
    public static string FormatTimecode(double seconds) {
        long cs = (long)Math.Round(Math.Max(0, seconds) * 100);
        return (cs / 6000) + ":" + (cs / 100 % 60).ToString("00") + "." + (cs % 100).ToString("00");
    }
    static string F(double v) { return FormatNumber(v); }

    // ---------------------------------------------------------------- processes
    public static void Cancel() {
        cancelled = true;
        // Killed processes leave the list, which is how Exec tells a cancel from a failure.
        lock (running) {
            foreach (Process p in running) try { p.Kill(); } catch { }
            running.Clear();
        }
    }
    public static void ResetCancel() { cancelled = false; }

    // Runs a tool, hands its stdout to read and returns its stderr; throws with the error text.
    static string Exec(string tool, string args, Action<Stream> read) {
        var psi = new ProcessStartInfo(Tool(tool), args) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8
        };
        Process p;
        try { p = Process.Start(psi); } catch (Exception ex) { throw new Exception("Impossibile avviare " + tool + ": " + ex.Message); }
        lock (running) running.Add(p);
        try {
            Task<string> err = p.StandardError.ReadToEndAsync();
            Stream so = p.StandardOutput.BaseStream;
            if (read != null) read(so);
            so.CopyTo(Stream.Null);
            p.WaitForExit();
            bool mine;
            lock (running) mine = running.Remove(p);
            if (!mine) throw new OperationCanceledException();
            if (p.ExitCode != 0) {
                string e = err.Result.Trim();
                throw new Exception(tool + ": " + (e.Length > 0 ? e : "errore " + p.ExitCode));
            }
            return err.Result;
        } finally {
            lock (running) running.Remove(p);
            try { if (!p.HasExited) p.Kill(); } catch { }
            p.Dispose();
        }
    }
    static string Ff(string args, Action<Stream> read) { return Exec("ffmpeg", "-hide_banner -nostdin -v error " + args, read); }
    /// <summary>
    /// Runs ffmpeg with these arguments.
    /// </summary>
    public static void Run(string args) { Ff(args, null); }

    // Reads -progress lines and reports the seconds of output written so far.
    static Action<Stream> Progress(Action<double> seconds) {
        return s => {
            var r = new StreamReader(s);
            string l;
            while ((l = r.ReadLine()) != null) {
                long us;
                if (seconds != null && l.StartsWith("out_time_us=") && long.TryParse(l.Substring(12), out us) && us >= 0) seconds(us / 1e6);
            }
        };
    }

    // Splits an image2pipe stream of BMP files into bitmaps.
    static List<Bitmap> Bmps(string args) {
        var ms = new MemoryStream();
        Ff(args + " -f image2pipe -vcodec bmp -", s => s.CopyTo(ms));
        byte[] buf = ms.ToArray();
        var list = new List<Bitmap>();
        for (int off = 0; off + 6 <= buf.Length; ) {
            // Bytes 2..5 of a BMP header hold the file size.
            int size = BitConverter.ToInt32(buf, off + 2);
            if (size <= 0 || off + size > buf.Length) break;
            using (var one = new MemoryStream(buf, off, size))
            using (var b = new Bitmap(one)) list.Add(new Bitmap(b));
            off += size;
        }
        return list;
    }
    static Bitmap First(List<Bitmap> l) {
        for (int i = 1; i < l.Count; i++) l[i].Dispose();
        return l.Count > 0 ? l[0] : null;
    }

    // ---------------------------------------------------------------- probing
    /// <summary>
    /// Probes the file with ffprobe and remembers the result for Cached.
    /// </summary>
    public static Media Info(string file) {
        Media m = Probe(file);
        lock (cache) cache[file] = m;
        return m;
    }
    public static Media Cached(string file) {
        Media m;
        lock (cache) return cache.TryGetValue(file, out m) ? m : null;
    }
    // Media info once per file for the work below; Info itself always probes again.
    static Media Known(string file) { return Cached(file) ?? Info(file); }
    static Media Probe(string file) {
        string text;
        var ms = new MemoryStream();
        try {
            Exec("ffprobe", "-v error -show_entries format=duration:stream=codec_type,width,height,avg_frame_rate,r_frame_rate,duration:stream_disposition=attached_pic:stream_tags=rotate:stream_side_data=rotation " + Quote(file), s => s.CopyTo(ms));
            text = Encoding.UTF8.GetString(ms.ToArray());
        } catch (OperationCanceledException) { throw; } catch (Exception ex) {
            string[] l = ex.Message.Trim().Split('\n');
            throw new Exception("formato non riconosciuto o file danneggiato (" + l[l.Length - 1].Trim() + ")");
        }
        var m = new Media();
        var st = new Dictionary<string, string>();
        double sdur = 0;
        bool any = false;
        foreach (string raw in text.Split('\n')) {
            string ln = raw.Trim();
            int eq = ln.IndexOf('=');
            if (eq > 0) { st[ln.Substring(0, eq)] = ln.Substring(eq + 1); continue; }
            if (ln != "[/STREAM]") continue;
            string v;
            string type = st.TryGetValue("codec_type", out v) ? v : "";
            if (st.TryGetValue("duration", out v)) sdur = Math.Max(sdur, ParseNumber(v));
            if (type == "audio") { m.HasAudio = true; any = true; }
            // Cover art in audio files is an attached picture, not video.
            bool pic = st.TryGetValue("DISPOSITION:attached_pic", out v) && v == "1";
            if (type == "video" && !pic && m.Width == 0) {
                any = true;
                m.Width = (int)ParseNumber(st.TryGetValue("width", out v) ? v : "");
                m.Height = (int)ParseNumber(st.TryGetValue("height", out v) ? v : "");
                double rot = ParseNumber(st.TryGetValue("rotation", out v) ? v : st.TryGetValue("TAG:rotate", out v) ? v : "");
                if (Math.Abs(Math.Round(rot)) % 180 == 90) { int w = m.Width; m.Width = m.Height; m.Height = w; }
                double fps = Rate(st.TryGetValue("avg_frame_rate", out v) ? v : "");
                if (fps <= 0 || fps > 240) fps = Rate(st.TryGetValue("r_frame_rate", out v) ? v : "");
                if (fps > 0 && fps <= 240) m.Fps = fps;
            }
            st.Clear();
        }
        // The format section ends up in st with the last key/value lines.
        string fd;
        m.Duration = st.TryGetValue("duration", out fd) && ParseNumber(fd) > 0 ? ParseNumber(fd) : sdur;
        if (!any) throw new Exception("il file non contiene né audio né video");
        return m;
    }
    static double Rate(string r) {
        string[] p = r.Split('/');
        double d = p.Length == 2 ? ParseNumber(p[1]) : 1;
        return d > 0 ? ParseNumber(p[0]) / d : 0;
    }
    /// <summary>
    /// Mean volume in dB of the first audio track (volumedetect); null when there is none.
    /// </summary>
    public static double? MeanVolume(string path) {
        if (!Probe(path).HasAudio) return null;
        string err = Exec("ffmpeg", "-hide_banner -nostdin -nostats -i " + Quote(path) + " -map 0:a:0 -af volumedetect -f null -", null);
        Match mt = Regex.Match(err, @"mean_volume:\s*(\S+) dB");
        if (!mt.Success) return null;
        return mt.Groups[1].Value == "-inf" ? double.NegativeInfinity : ParseNumber(mt.Groups[1].Value);
    }

    // ---------------------------------------------------------------- frames
    /// <summary>
    /// The frame at time t, height pixels high (width follows the picture).
    /// </summary>
    public static Bitmap Frame(string file, double t, int height) {
        return First(Bmps("-ss " + F(t) + " -i " + Quote(file) + " -map 0:v:0 -frames:v 1 -vf scale=-2:" + height));
    }
    // Fits a frame into W×H with black bars, as the render does.
    static string Fit(int W, int H) {
        return "scale=" + W + ":" + H + ":force_original_aspect_ratio=decrease,pad=" + W + ":" + H + ":(ow-iw)/2:(oh-ih)/2,setsar=1,format=yuv420p";
    }
    /// <summary>
    /// The frame at source time srcT fitted into W×H, with the clip's zoom, position and video
    /// fades at that time.
    /// </summary>
    public static Bitmap FrameFx(string file, double srcT, int W, int H, Clip clip) {
        double f = 1;
        if (clip.VFadeIn > .001) f = Math.Min(f, (srcT - clip.From) / clip.VFadeIn);
        if (clip.VFadeOut > .001) f = Math.Min(f, (clip.To - srcT) / clip.VFadeOut);
        f = Theme.Clamp(f, 0, 1);
        string vf = " -map 0:v:0 -frames:v 1 -vf " + Quote(Fit(W, H) + ZoomFilter(clip, W, H) + (f < 0.999 ? ",colorchannelmixer=rr=" + F(f) + ":gg=" + F(f) + ":bb=" + F(f) : ""));
        // Past the last decodable frame nothing comes out: then the frame half a second earlier.
        return First(Bmps("-ss " + F(srcT) + " -i " + Quote(file) + vf)) ?? First(Bmps("-ss " + F(Math.Max(0, srcT - 0.5)) + " -i " + Quote(file) + vf));
    }
    /// <summary>
    /// "" at no zoom; otherwise crops the 1/Zoom window placed by PosX/PosY (0 left/top, 1
    /// right/bottom) and scales it back to W×H, as the preview's pan inset draws it.
    /// </summary>
    public static string ZoomFilter(Clip clip, int W, int H) {
        if (clip == null || clip.Zoom <= 1.001) return "";
        int w = (int)Math.Round(W / clip.Zoom), h = (int)Math.Round(H / clip.Zoom);
        int x = (int)Math.Round(Theme.Clamp(clip.PosX, 0, 1) * (W - w)), y = (int)Math.Round(Theme.Clamp(clip.PosY, 0, 1) * (H - h));
        return ",crop=" + w + ":" + h + ":" + x + ":" + y + ",scale=" + W + ":" + H + ",setsar=1";
    }
    /// <summary>
    /// 25 peaks per second (0..1) of the first audio track, for the timeline.
    /// </summary>
    public static Wave MakeWave(string file) {
        var w = new Wave();
        if (!Known(file).HasAudio) return w;
        var peaks = new List<float>();
        // 8000 Hz mono 16 bit: 320 samples, 640 bytes, per 1/25 s.
        Ff("-i " + Quote(file) + " -map 0:a:0 -ac 1 -ar 8000 -f s16le -", s => {
            byte[] buf = new byte[640];
            int got, r;
            do {
                got = 0;
                while (got < buf.Length && (r = s.Read(buf, got, buf.Length - got)) > 0) got += r;
                if (got < 2) break;
                int pk = 0;
                for (int i = 0; i + 1 < got; i += 2) pk = Math.Max(pk, Math.Abs((int)BitConverter.ToInt16(buf, i)));
                peaks.Add(Math.Min(1f, pk / 32767f));
            } while (got == buf.Length);
        });
        w.Samples = peaks.ToArray();
        return w;
    }
    /// <summary>
    /// Frames 56 px high, frame j at j×Step seconds; Step grows so there are at most about 300.
    /// </summary>
    public static Strip MakeStrip(string file, double duration) {
        var s = new Strip { Step = Math.Max(1.0, duration / 300) };
        if (Known(file).Width <= 0) return s;
        s.Frames = Bmps("-an -sn -i " + Quote(file) + " -map 0:v:0 -vf " + Quote("fps=1/" + F(s.Step) + ",scale=-2:56")).ToArray();
        return s;
    }

    // ---------------------------------------------------------------- encoding
    /// <summary>
    /// Re-encodes src from..to at speed (pitch kept), reporting seconds of output written.
    /// </summary>
    public static void MakeSpeed(string src, double from, double to, double speed, string output, Action<double> progress) {
        bool audio = Known(src).HasAudio;
        string g = "[0:v:0]setpts=(PTS-STARTPTS)/" + F(speed) + "[v]";
        if (audio) {
            // atempo takes 0.5..2 per stage, so larger changes are chained.
            var at = new List<string>();
            double s = speed;
            for (; s > 2; s /= 2) at.Add("atempo=2");
            for (; s < 0.5; s /= 0.5) at.Add("atempo=0.5");
            at.Add("atempo=" + F(s));
            g += ";[0:a:0]asetpts=PTS-STARTPTS," + string.Join(",", at) + "[a]";
        }
        Ff("-y -ss " + F(from) + " -t " + F(to - from) + " -i " + Quote(src) + " -filter_complex " + Quote(g)
            + " -map [v]" + (audio ? " -map [a] -c:a aac -b:a 192k" : "") + " -c:v libx264 -preset veryfast -crf 18 -pix_fmt yuv420p -movflags +faststart"
            + " -t " + F((to - from) / speed) + " -progress pipe:1 -nostats " + Quote(output), Progress(progress));
    }

    // volume × envelope over source time src+t, fades over len seconds, then delayed to 'at'.
    static string Aud(double vol, List<EnvelopePoint> env, double src, double fi, double fo, double len, double at) {
        string t = "(t+" + F(src) + ")";
        string e = env.Count > 0 ? F(env[env.Count - 1].Gain) : "1";
        for (int i = env.Count - 1; i > 0; i--) {
            EnvelopePoint a = env[i - 1], b = env[i];
            double k = (b.Gain - a.Gain) / Math.Max(1e-6, b.Time - a.Time);
            e = "if(lt(" + t + "," + F(b.Time) + "),(" + F(a.Gain) + ")+(" + F(k) + ")*(" + t + "-(" + F(a.Time) + "))," + e + ")";
        }
        if (env.Count > 0) e = "if(lt(" + t + "," + F(env[0].Time) + ")," + F(env[0].Gain) + "," + e + ")";
        string s = "asetpts=PTS-STARTPTS,aformat=sample_rates=48000:channel_layouts=stereo,volume='" + F(vol) + "*" + e + "':eval=frame";
        if (fi > .001) s += ",afade=t=in:d=" + F(fi);
        if (fo > .001) s += ",afade=t=out:st=" + F(Math.Max(0, len - fo)) + ":d=" + F(fo);
        return s + ",adelay=" + Math.Round(Math.Max(0, at) * 48000) + "S:all=1";
    }

    /// <summary>
    /// Renders the edit to MP4 at 30 fps, as long as the video lane (the sum of the clips).
    /// Clips are fitted to the first clip's size (height at most opt.Height), crossfaded over
    /// TransIn centred on the cut; their audio, the audio lanes, music and overlays are mixed
    /// in. progress gets 0..1.
    /// </summary>
    public static void Render(List<Clip> clips, List<AClip> aclips, List<OClip> oclips, string music, double musicVol, string output, RenderOpt opt, Action<double> progress) {
        int n = clips.Count;
        double total = 0;
        foreach (Clip c in clips) total += c.Dur;
        if (n == 0 || total <= 0) throw new Exception("Non c'è nessun video da esportare.");
        Media m0 = Known(clips[0].File);
        int W = m0.Width > 0 ? m0.Width : 1280, H = m0.Width > 0 ? m0.Height : 720;
        if (opt.Height > 0 && H > opt.Height) { W = (int)Math.Round((double)W * opt.Height / H); H = opt.Height; }
        W = Math.Max(2, W / 2 * 2); H = Math.Max(2, H / 2 * 2);

        // Frame where each clip starts and frames of the crossfade with the previous clip (even,
        // half before the cut and half after, as the timeline draws it).
        // T is the exact start, where the clip's audio goes.
        int[] S = new int[n + 1], D = new int[n + 1];
        double[] T = new double[n];
        double t0 = 0;
        for (int i = 0; i < n; i++) {
            S[i] = (int)Math.Round((T[i] = t0) * 30);
            if (i > 0 && clips[i].TransIn > .05) D[i] = 2 * (int)Math.Round(Math.Min(clips[i].TransIn, 0.9 * Math.Min(clips[i - 1].Dur, clips[i].Dur)) * 15);
            t0 += clips[i].Dur;
        }
        S[n] = (int)Math.Round(total * 30);

        var inp = new StringBuilder();
        var g = new StringBuilder();
        var mix = new List<string>();
        int k = 0, len = 0;
        string cur = null;
        for (int i = 0; i < n; i++, k++) {
            Clip c = clips[i];
            int pre = D[i] / 2, post = D[i + 1] / 2, frames = pre + S[i + 1] - S[i] + post;
            // A crossfade reaching before the source's start holds its first frame.
            double seek = Math.Max(0, c.From - pre / 30.0), lack = seek - (c.From - pre / 30.0);
            inp.Append(" -ss " + F(seek) + " -t " + F(c.To + post / 30.0 - seek + 0.5) + " -i " + Quote(c.File));
            double a = pre / 30.0, b = (pre + S[i + 1] - S[i]) / 30.0;
            g.Append("[" + k + ":v:0]setpts=PTS-STARTPTS,fps=30," + Fit(W, H) + ZoomFilter(c, W, H)
                + ",tpad=start_mode=clone:start_duration=" + F(lack) + ":stop_mode=clone:stop_duration=" + F(post / 30.0 + 1)
                + ",trim=end_frame=" + frames + ",setpts=PTS-STARTPTS");
            if (c.VFadeIn > .001) g.Append(",fade=t=in:st=" + F(a) + ":d=" + F(c.VFadeIn));
            if (c.VFadeOut > .001) g.Append(",fade=t=out:st=" + F(Math.Max(0, b - c.VFadeOut)) + ":d=" + F(c.VFadeOut));
            g.Append("[v" + i + "];\n");
            if (cur == null) { cur = "v0"; len = frames; }
            else {
                g.Append("[" + cur + "][v" + i + "]" + (D[i] > 0 ? "xfade=duration=" + F(D[i] / 30.0) + ":offset=" + F((len - D[i]) / 30.0) : "concat,settb=1/30") + "[x" + i + "];\n");
                cur = "x" + i; len += frames - D[i];
            }
            if (!c.NoAudio && Known(c.File).HasAudio) {
                double ai = c.From + c.AudioTrimIn, ao = c.From + c.AOut;
                g.Append("[" + k + ":a:0]atrim=start=" + F(ai - seek) + ":end=" + F(ao - seek) + ","
                    + Aud(c.Volume, c.Envelope, ai, c.AFadeIn, c.AFadeOut, ao - ai, T[i] + c.AudioTrimIn) + "[a" + k + "];\n");
                mix.Add("a" + k);
            }
        }
        foreach (AClip a in aclips) {
            if (a.Dur <= 0 || a.Start >= total || !Known(a.File).HasAudio) continue;
            inp.Append(" -ss " + F(a.From) + " -t " + F(a.Dur) + " -i " + Quote(a.File));
            g.Append("[" + k + ":a:0]" + Aud(a.Volume, a.Envelope, a.From, a.FadeIn, a.FadeOut, a.Dur, a.Start) + "[a" + k + "];\n");
            mix.Add("a" + k++);
        }
        if (!string.IsNullOrEmpty(music) && Known(music).HasAudio) {
            inp.Append(" -i " + Quote(music));
            g.Append("[" + k + ":a:0]" + Aud(musicVol, new List<EnvelopePoint>(), 0, 0, 0, total, 0) + "[a" + k + "];\n");
            mix.Add("a" + k++);
        }
        // Silence as long as the video comes first, so the output always has audio of that length.
        g.Append("anullsrc=r=48000:cl=stereo,atrim=duration=" + F(total) + "[base];\n[base]");
        foreach (string l in mix) g.Append("[" + l + "]");
        g.Append("amix=inputs=" + (mix.Count + 1) + ":duration=first:normalize=0[aout];\n");

        // Brightness as the viewer shows it: darkening scales RGB, brightening adds an offset.
        if (Math.Abs(opt.Brightness) > 0.001) {
            string e = "val*" + F(opt.Brightness < 0 ? 1 + opt.Brightness : 1) + "+" + F(opt.Brightness > 0 ? opt.Brightness * 255 : 0);
            g.Append("[" + cur + "]lutrgb=r=" + e + ":g=" + e + ":b=" + e + ",format=yuv420p[lum];\n");
            cur = "lum";
        }

        string dir = Path.Combine(Path.GetTempPath(), "NiceVideoMaker_ov_" + Guid.NewGuid().ToString("N"));
        string script = null;
        try {
            if (oclips.Count > 0) Directory.CreateDirectory(dir);
            for (int j = 0; j < oclips.Count; j++) {
                if (cancelled) throw new OperationCanceledException();
                OvExport.Item it = OvExport.Make(oclips[j], W, H, total, dir, j);
                if (it == null) continue;
                OClip o = it.Clip;
                double fi = Math.Min(o.FadeIn, o.Duration), fo = Math.Min(o.FadeOut, o.Duration);
                inp.Append(" " + it.Args);
                g.Append("[" + k++ + ":v:0]" + (it.Seq ? "setpts=PTS-STARTPTS+" + F(it.Start) + "/TB," : "") + "format=rgba");
                if (fi > .001) g.Append(",fade=t=in:st=" + F(o.Start) + ":d=" + F(fi) + ":alpha=1");
                if (fo > .001) g.Append(",fade=t=out:st=" + F(o.End - fo) + ":d=" + F(fo) + ":alpha=1");
                g.Append("[o" + j + "];\n[" + cur + "][o" + j + "]overlay=0:0:eof_action=pass:enable='gte(t," + F(it.Start) + ")*lt(t," + F(it.End) + ")'[y" + j + "];\n");
                cur = "y" + j;
            }
            if (cancelled) throw new OperationCanceledException();

            string graph = g.ToString().TrimEnd(';', '\n');
            string fc = " -filter_complex " + Quote(graph.Replace("\n", ""));
            if (graph.Length > 6000) {
                script = Path.Combine(Path.GetTempPath(), "NiceVideoMaker_graph_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(script, graph);
                fc = " -filter_complex_script " + Quote(script);
            }
            string args = "-hide_banner -nostdin -v error -y" + inp + fc + " -map [" + cur + "] -map [aout]"
                + " -c:v libx264 -preset " + opt.Preset + " -crf " + opt.Crf + " -pix_fmt yuv420p -r 30"
                + " -c:a aac -b:a " + opt.ABitrate + "k -ar 48000 -t " + F(total) + " -movflags +faststart -progress pipe:1 -nostats " + Quote(output);
            try {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "NiceVideoMaker_ultimo_comando.txt"),
                    Tool("ffmpeg") + " " + args + (script != null ? "\r\n\r\n" + graph : ""));
            } catch { }
            if (progress != null) progress(0);
            Exec("ffmpeg", args, Progress(s => { if (progress != null) progress(Math.Min(1, s / total)); }));
            if (progress != null) progress(1);
        } finally {
            try { if (script != null) File.Delete(script); } catch { }
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }
    }
}
