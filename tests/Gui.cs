using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the real main form on one UI thread, pumps its messages while a test waits, and answers
// any dialog it opens (the text is kept in Dialogs; the answer is No where there is one, else the
// dialog's accept button or its first one).
static class Gui
{
    static Thread thread;
    static Form host;
    public static readonly List<string> Dialogs = new List<string>();
    static readonly HashSet<Form> answered = new HashSet<Form>();

    public static void Run(Action a)
    {
        if (thread == null)
        {
            var ready = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                host = new Form { ShowInTaskbar = false };
                var _ = host.Handle;
                var dog = new System.Windows.Forms.Timer { Interval = 200 };
                dog.Tick += delegate { AnswerDialogs(); };
                dog.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
        }
        Exception err = null;
        host.Invoke(new Action(() => { try { a(); } catch (Exception e) { err = e; } }));
        if (err != null) throw new Exception(err.Message, err);
    }

    static void AnswerDialogs()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!f.Modal) continue;
            var msg = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);   // Mono's MessageBox form
            Dialogs.Add(f.Text + ": " + (msg != null ? msg.GetValue(f) : string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text))));
            if (!answered.Add(f)) continue;
            var buttons = f.Controls.OfType<Button>().ToList();
            var b = buttons.FirstOrDefault(x => x.DialogResult == DialogResult.No) ?? f.AcceptButton as Button ?? buttons.FirstOrDefault();
            // Pressed from the dialog's own queue, so a dialog that this press opens is answered too.
            if (b != null) f.BeginInvoke(new Action(b.PerformClick)); else f.Close();
        }
    }

    /// <summary>Pumps messages until cond holds; false after the timeout.</summary>
    public static bool Until(Func<bool> cond, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>A key as the form's ProcessCmdKey gets it; false when the form leaves it to the focused control.</summary>
    public static bool Key(NiceVideoMaker f, Keys k) { return (bool)Call(f, "ProcessCmdKey", new Message(), k); }

    public static void Wait(int ms) { Until(() => false, ms); }

    public static NiceVideoMaker NewForm()
    {
        var f = new NiceVideoMaker();
        f.Show();
        Wait(900);   // lets OnShown's start-up hand-over settle
        return f;
    }

    /// <summary>Imports files as the Importa button does, and waits until the timeline has them.</summary>
    public static void Import(NiceVideoMaker f, params string[] files)
    {
        int n = f.Clips.Count + f.AClips.Count + f.OClips.Count;
        Call(f, "HandleFileDrop", files, -1);
        Assert.True(Until(() => !f.Busy && f.Clips.Count + f.AClips.Count + f.OClips.Count >= n + files.Length),
            "import: " + Get<Label>(f, "statusLbl").Text + " / " + string.Join(" | ", Dialogs));
    }

    static MemberInfo Member(object o, string name)
    {
        for (Type t = o as Type ?? o.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMember(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (m.Length > 0) return m[0];
        }
        throw new MissingMemberException(name);
    }

    public static object Call(object o, string name, params object[] args)
    {
        var t = o as Type ?? o.GetType();
        var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .First(x => x.Name == name && x.GetParameters().Length == args.Length);
        try { return m.Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static T Get<T>(object o, string name)
    {
        var m = Member(o, name);
        object target = o is Type ? null : o;
        return (T)(m is FieldInfo fi ? fi.GetValue(target) : ((PropertyInfo)m).GetValue(target));
    }

    public static void Set(object o, string name, object v)
    {
        var m = Member(o, name);
        if (m is FieldInfo fi) fi.SetValue(o, v); else ((PropertyInfo)m).SetValue(o, v);
    }
}

// Media made at test time with ffmpeg's lavfi sources.
static class TestMedia
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "nvm_tests_" + Process.GetCurrentProcess().Id);

    public static string Make(string name, string args)
    {
        Directory.CreateDirectory(Dir);
        string p = Path.Combine(Dir, name);
        if (File.Exists(p)) return p;
        var psi = new ProcessStartInfo("ffmpeg", "-v error -y " + args + " \"" + p + "\"") { UseShellExecute = false, RedirectStandardError = true };
        using (var pr = Process.Start(psi)) { string e = pr.StandardError.ReadToEnd(); pr.WaitForExit(); Assert.True(pr.ExitCode == 0, e); }
        return p;
    }

    /// <summary>A test pattern clip, with a tone unless silent.</summary>
    public static string Video(string name, int w, int h, double dur, bool audio = true)
    {
        string a = audio ? " -f lavfi -i sine=frequency=440:duration=" + dur : "";
        return Make(name, "-f lavfi -i testsrc=size=" + w + "x" + h + ":rate=30:duration=" + dur + a
            + " -c:v libx264 -pix_fmt yuv420p -preset ultrafast" + (audio ? " -c:a aac -shortest" : ""));
    }

    public static string Mp3(string name, double dur) { return Make(name, "-f lavfi -i sine=frequency=660:duration=" + dur); }

    public static string Png(string name) { return Make(name, "-f lavfi -i color=c=red@0.8:size=64x48,format=rgba -frames:v 1"); }

    public static string Probe(string file, string entries)
    {
        var psi = new ProcessStartInfo("ffprobe", "-v error -show_entries " + entries + " -of default=nw=1:nk=1 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var pr = Process.Start(psi)) { string o = pr.StandardOutput.ReadToEnd(); pr.WaitForExit(); return o.Trim(); }
    }
}
