using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The command-line modes and the plain start, run as the user runs them: the exe in its own mono.
public class CommandLineTests
{
    static readonly string Exe = typeof(NiceVideoMaker).Assembly.Location;

    // Runs a program; returns the exit code, stdout in output and stderr in error.
    static int Run(string file, string args, out string output, out string error, string stdin = null)
    {
        var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = stdin != null, WorkingDirectory = Path.GetDirectoryName(Exe) };
        using (var p = Process.Start(psi))
        {
            if (stdin != null) { p.StandardInput.Write(stdin); p.StandardInput.Close(); }
            var err = p.StandardError.ReadToEndAsync();
            output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000), file + " " + args);
            error = err.Result;
            return p.ExitCode;
        }
    }

    static int RunExe(params string[] args)
    {
        return Run("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\"")), out _, out _);
    }

    // One frame at t as raw pixels of the given format.
    static byte[] Frame(string file, double t, string pixFmt)
    {
        var psi = new ProcessStartInfo("ffmpeg", "-v error -ss " + t.ToString(System.Globalization.CultureInfo.InvariantCulture) + " -i \"" + file + "\" -frames:v 1 -pix_fmt " + pixFmt + " -f rawvideo -") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi)) { var ms = new MemoryStream(); p.StandardOutput.BaseStream.CopyTo(ms); p.WaitForExit(); return ms.ToArray(); }
    }

    // RMS level in dB of each 2 ms of the sound from a to b seconds.
    static List<double> Rms(string file, string a, string b)
    {
        Run("ffmpeg", "-i \"" + file + "\" -af atrim=" + a + ":" + b + ",asetnsamples=n=96:p=0,astats=metadata=1:reset=1,ametadata=mode=print:key=lavfi.astats.Overall.RMS_level -f null -", out _, out string log);
        return Regex.Matches(log, @"RMS_level=(\S+)").Cast<Match>().Select(m => double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : double.NegativeInfinity).ToList();
    }

    static string Project(string name, List<Clip> clips, List<OClip> oclips = null)
    {
        string p = Path.Combine(Directory.CreateDirectory(TestMedia.Dir).FullName, name);
        File.WriteAllText(p, (string)Gui.Call(typeof(NiceVideoMaker), "SerializeProject", clips, new List<AClip>(), oclips ?? new List<OClip>(), null, 1.0), Encoding.UTF8);
        return p;
    }

    [Fact]
    public void SelftestWarpReportsItsWorstErrorBelowAHundredthOfAPixel()
    {
        string img = TestMedia.Png("cl_warp.png"), rep = Path.Combine(TestMedia.Dir, "cl_warp.txt");
        Assert.Equal(0, RunExe("--selftest-warp", rep, img));
        string last = File.ReadAllLines(rep).Last();
        Assert.StartsWith("PEGGIORE: ", last);
        Assert.True(double.Parse(last.Split(' ')[1], System.Globalization.CultureInfo.InvariantCulture) < 0.01, last);
    }

    // The window over the test pattern slides right, so the scene under the overlay moves left by
    // 40 px/s of 320: 1/8 of the width per second. An overlay after the video fails into OUT.err.
    [Fact]
    public void TrackFollowsTheSceneUnderTheOverlayOrWritesTheError()
    {
        string v = TestMedia.Make("cl_trk.mp4", "-f lavfi -i testsrc=size=640x480:rate=30:duration=2.5 -vf crop=320:240:x='t*40':y='t*20' -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        string png = TestMedia.Png("cl_trk.png"), outp = Path.Combine(TestMedia.Dir, "cl_trk_out.evp");
        var clips = new List<Clip> { new Clip { File = v, From = 0, To = 2.5 } };
        string proj = Project("cl_trk.evp", clips, new List<OClip> { new OClip { File = png, Start = 0, Duration = 2 } });
        Assert.Equal(0, RunExe("--track", proj, outp));
        var o = Gui.Get<List<OClip>>(Gui.Call(typeof(NiceVideoMaker), "Parse", File.ReadAllText(outp)), "OClips").Single();
        Assert.True(o.Follow && o.HasTrack);
        int n = o.Ref.Length, frames = o.Track.Length / n;
        Assert.Equal(61, frames);
        double dx = Enumerable.Range(0, n / 2).Average(i => o.Track[(frames - 1) * n + 2 * i] - o.Track[2 * i]);
        Assert.InRange(dx, -0.3, -0.18);

        string bad = Project("cl_trk_bad.evp", clips, new List<OClip> { new OClip { File = png, Start = 3, Duration = 1 } }), badOut = outp + "2";
        Assert.Equal(2, RunExe("--track", bad, badOut));
        Assert.False(File.Exists(badOut));
        Assert.Contains("Non c'è nessun video", File.ReadAllText(badOut + ".err"));
    }

    [Fact]
    public void DumpWritesOneLinePerClip()
    {
        string proj = Project("cl_dump.evp", new List<Clip> { new Clip { File = "/v/a.mp4", From = 0, To = 2 },
            new Clip { File = "/v/b.mp4", From = 0.5, To = 1.25, Zoom = 2, TransIn = 0.5 } }), outp = proj + ".txt";
        Assert.Equal(0, RunExe("--dump", proj, outp));
        Assert.Equal(new[] { "1: a.mp4 from=0 to=2 zoom=1 posX=0.5 posY=0.5 trans=0", "2: b.mp4 from=0.5 to=1.25 zoom=2 posX=0.5 posY=0.5 trans=0.5" },
            File.ReadAllLines(outp));
    }

    // Two clips (the first cut off the 30 fps grid, the second trimmed, black) render at the asked
    // height as long as the timeline, with its sound unbroken at the cut; brightness 25% lifts
    // black to about a quarter of white.
    [Fact]
    public void RenderWritesTheTimelineAtTheAskedHeightAndBrightness()
    {
        string v = TestMedia.Video("cl_ren.mp4", 320, 240, 2), black = TestMedia.Make("cl_black.mp4", "-f lavfi -i color=black:size=320x240:rate=30:duration=2 -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        string proj = Project("cl_ren.evp", new List<Clip> { new Clip { File = v, From = 0, To = 1.02 }, new Clip { File = v, From = 1.02, To = 2 }, new Clip { File = black, From = 0.5, To = 1.5 } });
        string outp = Path.Combine(TestMedia.Dir, "cl_ren_out.mp4");
        Assert.Equal(0, RunExe("--render", proj, outp, "120", "25"));
        Assert.Equal(3.0, double.Parse(TestMedia.Probe(outp, "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 1);
        Assert.Equal("160\n120", TestMedia.Probe(outp, "stream=width,height").Replace("\r", ""));
        Assert.Contains("audio", TestMedia.Probe(outp, "stream=codec_type"));
        var rms = Rms(outp, "0.98", "1.06");
        Assert.Equal(40, rms.Count);
        Assert.All(rms, db => Assert.InRange(db, -27, -21));           // the tone is at -24 dB
        Assert.InRange(Frame(outp, 2.5, "gray")[60 * 160 + 80], 45, 85);
    }

    // Plain start: the licence stand-in refuses, so the exe ends with 0 before any window.
    // Hand-over: Mono's named mutexes are per process, so a second process never sees the first;
    // the program's own path is run in one child process instead: a first Main takes the mutex, a
    // window listens on the pipe (OnShown), a second Main hands it two files and returns before the
    // licence check, and the window imports them in natural order.
    [Fact]
    public void PlainStartEndsAtTheLicenceAndASecondStartHandsItsFilesToTheWindow()
    {
        string c10 = TestMedia.Video("cl_clip10.mp4", 160, 120, 1, false), c2 = TestMedia.Video("cl_clip2.mp4", 160, 120, 1, false);
        Assert.Equal(0, Run("mono", "\"" + Exe + "\" \"" + c2 + "\"", out _, out string err));
        Assert.Contains("Licenza", err);

        string script = @"
var t = System.Reflection.Assembly.LoadFrom(""EXE"").GetType(""NiceVideoMaker"");
var all = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
var main = t.GetMethod(""Main"", all);
Action<int, Func<bool>> pump = (ms, c) => { var w = System.Diagnostics.Stopwatch.StartNew(); while (!c() && w.ElapsedMilliseconds < ms) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(10); } };
main.Invoke(null, new object[] { new string[0] });
var f = (System.Windows.Forms.Form)Activator.CreateInstance(t); f.Show();
pump(500, () => false);
Console.WriteLine(""second start: "" + main.Invoke(null, new object[] { new[] { ""C10"", ""C2"" } }));
pump(20000, () => ((System.Collections.IList)t.GetField(""Clips"", all).GetValue(f)).Count == 2);
foreach (var c in (System.Collections.IList)t.GetField(""Clips"", all).GetValue(f)) Console.WriteLine(""clip "" + System.IO.Path.GetFileName((string)c.GetType().GetField(""File"").GetValue(c)));
".Replace("EXE", Exe).Replace("C10", c10).Replace("C2", c2);
        Assert.Equal(0, Run("csharp", "-r:System.Windows.Forms", out string o, out err, script));
        var lines = o.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("second") || l.StartsWith("clip")).ToArray();
        Assert.Equal(new[] { "second start: 0", "clip cl_clip2.mp4", "clip cl_clip10.mp4" }, lines);
        Assert.Single(err.Split('\n'), l => l.Contains("Licenza"));
    }
}
