/*
 * These facts check that user interface settings survive into a new form and that the help button
 * lists the shortcuts. The settings fact drives the splitter, the brightness bar and the brush by
 * simulated mouse events, then rebuilds the form. Clearing the Settings type's data field forces
 * the new form to read settings.ini again. The file in ApplicationData is backed up first and
 * restored or deleted in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    static void Mouse(Control c, string handler, int x, int y, MouseButtons b = MouseButtons.Left)
    {
        Gui.Call(c, handler, new MouseEventArgs(b, 1, x, y, 0));
    }

    static T Find<T>(Control root, Func<T, bool> ok) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            // Returns the first match in pre-order: the control itself when it is a T that passes
            // ok, otherwise whatever its subtree yields.
            var r = c is T t && ok(t) ? t : Find(c, ok);
            if (r != null) return r;
        }
        return null;
    }

    [Fact]
    public void InspectorWidthBrushAndBrightnessKeptForTheNextRun()
    {
        string v = TestMedia.Video("st_a.mp4", 320, 240, 2);
        // Settings is looked up by name in the program's assembly so that its data field can be
        // reset.
        var settings = typeof(NiceVideoMaker).Assembly.GetType("Settings");
        string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceVideoMaker", "settings.ini");
        // A missing file is recorded as null, so cleanup deletes what the test wrote instead of
        // restoring it.
        string keep = File.Exists(ini) ? File.ReadAllText(ini) : null;
        Gui.Run(() =>
        {
            try
            {
                var f = Gui.NewForm();
                var sp = Find<Splitter>(f, x => true);                      // the splitter dragged 100 px to the left
                // Pressed at x 3 and released at -97: a 100 px drag to the left, which must change
                // the inspector width from 280.
                Mouse(sp, "OnMouseDown", 3, 100); Mouse(sp, "OnMouseMove", -97, 100); Mouse(sp, "OnMouseUp", -97, 100);
                int width = Gui.Get<Panel>(f, "inspectorHost").Width;
                Assert.NotEqual(280, width);
                var bb = Gui.Get<Slim>(f, "brightBar");
                // A click at x 40 must move the brightness away from 0.
                Mouse(bb, "OnMouseDown", 40, 5); Mouse(bb, "OnMouseUp", 40, 5);
                int bright = bb.Value;
                Assert.NotEqual(0, bright);

                Gui.Import(f, v);                                           // right-drag in the drawing: size and hardness
                Find<Button>(f, x => x.Text == "✎  Disegno").PerformClick();
                var pv = Gui.Get<Control>(f, "preview");
                var r = (RectangleF)Gui.Call(f, "ViewFrame");
                // Centre of the picture frame, so the right-drag starts on the image.
                int cx = (int)(r.X + r.Width / 2), cy = (int)(r.Y + r.Height / 2);
                // A right-drag of 30 px both ways sets the brush size above 60 and the hardness to
                // 0.4.
                Mouse(pv, "OnMouseDown", cx, cy, MouseButtons.Right); Mouse(pv, "OnMouseMove", cx + 30, cy + 30, MouseButtons.Right); Mouse(pv, "OnMouseUp", cx + 30, cy + 30, MouseButtons.Right);
                Assert.True(Gui.Get<float>(f, "pSize") > 60);
                Assert.Equal(0.4f, Gui.Get<float>(f, "pHard"), 3);
                Gui.Key(f, Keys.OemCloseBrackets);                          // then ] and the hardness slider
                float size = Gui.Get<float>(f, "pSize");
                var hb = Gui.Get<Slim>(f, "pHardBar");
                int hx = 0;                                                 // dragged to 59, which is 58.99999 as pHard * 100
                Mouse(hb, "OnMouseDown", hx, 5);
                while (hb.Value < 59) Mouse(hb, "OnMouseMove", ++hx, 5);
                Mouse(hb, "OnMouseUp", hx, 5);
                Gui.Set(f, "dirty", false); f.Close();

                Gui.Set(settings, "data", null);                             // a new run reads the file again
                var g = Gui.NewForm();
                Assert.Equal(width, Gui.Get<Panel>(g, "inspectorHost").Width);
                Assert.Equal(bright, Gui.Get<Slim>(g, "brightBar").Value);
                // The size comes back as a whole number, so it is compared with the truncated
                // value.
                Assert.Equal((int)size, Gui.Get<float>(g, "pSize"));
                Assert.Equal((int)size, Gui.Get<Slim>(g, "pSizeBar").Value);
                Assert.Equal(59, Gui.Get<Slim>(g, "pHardBar").Value);
                g.Close();
            }
            finally
            {
                // Cleanup runs even after a failed assertion, so the user's settings file is never
                // left changed.
                if (keep != null) File.WriteAllText(ini, keep); else File.Delete(ini);
                Gui.Set(settings, "data", null);
            }
        });
    }

    [Fact]
    public void HelpButtonShowsTheShortcuts()
    {
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Dialogs.Clear();
            Find<Button>(f, x => x.Text == "?").PerformClick();
            // Single fails unless the button shows exactly one dialog.
            string help = Gui.Dialogs.Single();
            Assert.StartsWith("Nice Video Maker - aiuto: SCORCIATOIE", help);
            Assert.Contains("Ctrl+Z / Ctrl+Y\tAnnulla / Ripeti", help);
            Assert.Contains("Ctrl+S\t\tSalva progetto", help);
            f.Close();
        });
    }
}
