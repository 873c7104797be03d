/*
 * These facts check saving, opening and new-project flows. All flattens the control tree, Press
 * clicks any button by its caption, and Save fills in the program's modal file dialog. The first
 * fact round-trips clips, audio and an overlay through the .evp text. The second checks that
 * drawing images follow the project on Save and Save As. The third checks that a failed save or a
 * bad or partial file leaves the project untouched.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ProjectTests
{
    /// <summary>
    /// First throws when no button has that caption, so a renamed button fails loudly.
    /// </summary>
    static void Press(Control root, string text) { All(root).OfType<Button>().First(b => b.Text == text).PerformClick(); }

    /// <summary>
    /// Pre-order: each control comes before all of its descendants.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

    // Saves through the program's own file dialog, typing path into it as soon as it opens.
    static void Save(NiceVideoMaker f, Keys k, string path)
    {
        // Showing a modal dialog disables its owner, so this handler fires just after the dialog
        // opens. BeginInvoke delays the work until the dialog's message loop runs. The dialog is
        // the last modal form, and the box still showing the default name progetto_video.evp
        // receives the path. The Enabled check ignores the re-enable when the dialog closes.
        EventHandler type = (s, e) => { if (!f.Enabled) f.BeginInvoke(new Action(() => {
            var d = Application.OpenForms.Cast<Form>().Last(x => x.Modal);
            All(d).OfType<ComboBox>().First(c => c.Text == "progetto_video.evp").Text = path;
            ((Button)d.AcceptButton).PerformClick(); })); };
        f.EnabledChanged += type;
        // The dialog opens and is dismissed within this call, so the handler is detached straight
        // after.
        Gui.Key(f, k);
        f.EnabledChanged -= type;
    }

    static string Folder(string name) { return Directory.CreateDirectory(Path.Combine(TestMedia.Dir, name)).FullName; }

    static void Open(NiceVideoMaker f, string evp)
    {
        Gui.Call(f, "OpenProject", evp);
        // OpenProject finishes asynchronously, and only a status starting with "Progetto aperto"
        // marks success.
        Assert.True(Gui.Until(() => Gui.Get<Label>(f, "statusLbl").Text.StartsWith("Progetto aperto")), Gui.Get<Label>(f, "statusLbl").Text);
    }

    [Fact]
    public void SaveAskBeforeDiscardingNewAndOpenRoundTrip()
    {
        string v = TestMedia.Video("pr_a.mp4", 320, 240, 2), a = TestMedia.Mp3("pr_b.mp3", 1.5), p = TestMedia.Png("pr_c.png");
        string evp = Path.Combine(Folder("pr_round"), "viaggio.evp");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v, a, p);
            var c = f.Clips[0];
            // Trims, fades, zoom, position, volume, envelope, audio-clip and overlay fields all
            // get non-default values, so the round trip covers each one.
            c.From = 0.3; c.To = 1.7; c.VFadeIn = 0.2; c.AFadeOut = 0.4; c.Zoom = 1.5; c.PosX = 0.2; c.Volume = 0.7;
            c.Envelope.Add(new EnvelopePoint { Time = 0.5, Gain = 0.3 });
            f.AClips[0].Start = 0.4; f.AClips[0].FadeIn = 0.3;
            var o = f.OClips[0]; o.Opacity = 0.6; o.Rot = 20;
            o.Keys.Add(new OKey { Time = 0.5, Corners = new float[] { .1f, .1f, .4f, .1f, .4f, .4f, .1f, .4f }, Opacity = 0.5 });
            // With projectPath set, Ctrl+S writes there without a dialog, clears dirty and puts
            // the file name in the title.
            Gui.Set(f, "projectPath", evp);
            Gui.Set(f, "dirty", true);
            Gui.Key(f, Keys.S | Keys.Control);
            Assert.False(Gui.Get<bool>(f, "dirty"));
            Assert.StartsWith("viaggio", f.Text);

            c.Volume = 0.5; Gui.Set(f, "dirty", true);                     // unsaved change, then "Nuovo progetto": asked, Sì saves it
            // The snapshot is taken before the prompt, so the file written on "Sì" can be compared
            // with it.
            string saved = (string)Gui.Call(f, "Serialize");
            Gui.Dialogs.Clear();
            Press(f, "Nuovo progetto");
            Assert.Contains(Gui.Dialogs, d => d.Contains("modifiche non salvate"));
            Assert.Equal(saved, File.ReadAllText(evp));
            Assert.Empty(f.Clips); Assert.Empty(f.AClips); Assert.Empty(f.OClips);
            Assert.Null(Gui.Get<string>(f, "projectPath"));

            Open(f, evp);
            // Reopening must reproduce the serialized text exactly.
            Assert.Equal(saved, (string)Gui.Call(f, "Serialize"));          // trims, fades, zoom, envelope, audio, overlay and key
            Assert.Equal(evp, Gui.Get<string>(f, "projectPath"));
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void DrawingsMoveBesideTheSavedProject()
    {
        string v = TestMedia.Video("pr_d.mp4", 320, 240, 2);
        string evp = Path.Combine(Folder("pr_move"), "gita.evp");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            Press(f, "✎  Disegno");
            var pv = Gui.Get<Control>(f, "preview");
            // Mouse down and up at the same centre point make a one-dot stroke in drawing mode.
            Action dot = () => { foreach (var h in new[] { "PreviewMouseDown", "PreviewMouseUp" }) Gui.Call(f, h, pv, new MouseEventArgs(MouseButtons.Left, 1, pv.Width / 2, pv.Height / 2, 0)); };
            dot();
            f.SetPlayhead(1.0);
            dot();                                                          // a redraw key with its own image
            var o = f.OClips.Single();
            string[] old = { o.File, o.Keys.Single().Img };
            // Before any save the images sit in a folder named after the imported video plus
            // "_disegni".
            Assert.All(old, x => Assert.Equal("pr_d_disegni", Path.GetFileName(Path.GetDirectoryName(x))));
            Save(f, Keys.S | Keys.Control, evp);                           // the first save moves them
            string[] now = { o.File, o.Keys.Single().Img };
            string dir = Path.Combine(Path.GetDirectoryName(evp), "gita_disegni");
            Assert.All(now, x => Assert.Equal(dir, Path.GetDirectoryName(x)));
            Assert.All(now, x => Assert.True(File.Exists(x)));
            Assert.All(old, x => Assert.False(File.Exists(x)));
            string text = File.ReadAllText(evp);
            // Paths are stored in the project as Base64 of their UTF-8 bytes, so the test searches
            // for that form.
            Assert.All(now, x => Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(x)), text));
            // After undo, the overlay still points at an existing file, not at a path from before
            // the move.
            Gui.Key(f, Keys.Z | Keys.Control);                              // undo brings back no path of a moved file
            Assert.True(File.Exists(f.OClips.Single().File));

            // Save As copies rather than moves: o now points into copia_disegni while gita_disegni
            // keeps its files.
            Save(f, Keys.S | Keys.Control | Keys.Shift, Path.Combine(Folder("pr_copy"), "copia.evp"));   // Save As copies them
            Assert.Equal(Path.Combine(TestMedia.Dir, "pr_copy", "copia_disegni"), Path.GetDirectoryName(o.File));
            Assert.True(File.Exists(o.File));
            Assert.All(now, x => Assert.True(File.Exists(x)));              // gita.evp keeps its own
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void FailedSaveKeepsTheProjectAndBadOrIncompleteProjectsOpenSafely()
    {
        string v = TestMedia.Video("pr_a.mp4", 320, 240, 2), dir = Folder("pr_bad");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            // The target folder does not exist, so the save the prompt triggers fails.
            Gui.Set(f, "projectPath", Path.Combine(dir, "missing", "x.evp"));  // the save fails: nothing is discarded
            Gui.Set(f, "dirty", true);
            Gui.Dialogs.Clear();
            Press(f, "Nuovo progetto");
            // The two dialogs are the unsaved-changes question and the save error. The new project
            // is abandoned, so the clip and the dirty flag remain.
            Assert.Equal(2, Gui.Dialogs.Count);
            Assert.Single(f.Clips);
            Assert.True(Gui.Get<bool>(f, "dirty"));

            Gui.Set(f, "dirty", false);
            string bad = Path.Combine(dir, "bad.evp");
            File.WriteAllText(bad, "not a project");
            Gui.Dialogs.Clear();
            // Unparsable text must report "Impossibile aprire il progetto" and keep the current
            // clip.
            Gui.Call(f, "OpenProject", bad);
            Assert.True(Gui.Until(() => Gui.Dialogs.Any(d => d.Contains("Impossibile aprire il progetto"))));
            Assert.Single(f.Clips);

            string part = Path.Combine(dir, "part.evp");                     // one clip's file is gone: it is left out and counted
            // The valid project text gets an extra Clip= line whose Base64 path names a missing
            // file. Opening keeps the existing clip and counts the missing one in the status.
            File.WriteAllText(part, (string)Gui.Call(f, "Serialize") + "Clip=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.Combine(dir, "gone.mp4"))) + "|0|1|1\n");
            Open(f, part);
            Assert.Single(f.Clips);
            Assert.EndsWith("(1 file mancanti ignorati)", Gui.Get<Label>(f, "statusLbl").Text);
            f.Close();
        });
    }
}
