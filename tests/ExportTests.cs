using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class ExportTests
{
    static double Seconds(string file) { return double.Parse(TestMedia.Probe(file, "format=duration"), CultureInfo.InvariantCulture); }

    static void CtrlE(NiceVideoMaker f)
    {
        var m = new Message();
        Gui.Call(f, "ProcessCmdKey", m, Keys.E | Keys.Control);
    }

    // Ctrl+E as the user exports: the watchdog accepts the export dialog (original size), the save
    // dialog (Mono's is a modal form; the default name goes beside the first clip) and the
    // messages. A clip with no audio exports a silent track, which DoExport warns about with the
    // clips' audio report; with a tone on AUDIO 3 it does not.
    [Fact]
    public void CtrlEExportsTheTimelineAndWarnsWhenItsAudioIsSilent()
    {
        string v = TestMedia.Video("exp_mute.mp4", 320, 240, 1.5, audio: false), a = TestMedia.Mp3("exp_tone.mp3", 1);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Dialogs.Clear();
            CtrlE(f);
            Assert.True(Gui.Until(() => Gui.Dialogs.Any(d => d.Contains("Aggiungi almeno un clip"))));

            Gui.Import(f, v);
            Gui.Dialogs.Clear();
            CtrlE(f);
            Assert.True(Gui.Until(() => Gui.Dialogs.Any(d => d.Contains("Video creato")), 60000), string.Join(" | ", Gui.Dialogs));
            Assert.Contains(Gui.Dialogs, d => d.Contains("l'audio risulta muto") && d.Contains("exp_mute.mp4:  il file NON ha audio"));
            string outp = Directory.GetFiles(TestMedia.Dir, "montaggio_*.mp4").Single();
            Assert.Equal(f.Total, Seconds(outp), 1);
            Assert.Equal("video\n320\n240\naudio", TestMedia.Probe(outp, "stream=codec_type,width,height").Replace("\r", ""));
            File.Delete(outp);

            Gui.Import(f, a);
            Gui.Dialogs.Clear();
            CtrlE(f);
            Assert.True(Gui.Until(() => Gui.Dialogs.Any(d => d.Contains("Video creato")), 60000), string.Join(" | ", Gui.Dialogs));
            Assert.DoesNotContain(Gui.Dialogs, d => d.Contains("muto"));
            File.Delete(Directory.GetFiles(TestMedia.Dir, "montaggio_*.mp4").Single());
            Gui.Set(f, "dirty", false);   // closes without the save question
            f.Close();
        });
    }

    // Job 17: during an export the bar rises and Annulla stops it; the partial file is removed.
    [Fact]
    public void AnnullaStopsTheRenderAndLeavesNoFile()
    {
        string v = TestMedia.Make("exp_noise.mp4", "-f lavfi -i color=gray:size=640x360:rate=30:duration=3,noise=alls=100:allf=t -c:v libx264 -pix_fmt yuv420p -preset ultrafast");
        string outp = Path.Combine(TestMedia.Dir, "exp_cancel.mp4");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            RenderOpt o;
            using (var dlg = new ExportDialog()) o = dlg.Opts();
            var job = (Task<bool>)Gui.Call(f, "RunRender", outp, o, "Esportazione");
            var bar = Gui.Get<ProgressBar>(f, "progress");
            var cancel = Gui.Get<Button>(f, "cancelBtn");
            Assert.True(Gui.Until(() => bar.Value > 0 || job.IsCompleted));
            Assert.True(bar.Visible && cancel.Visible && f.Busy && !job.IsCompleted);
            cancel.PerformClick();
            Assert.True(Gui.Until(() => job.IsCompleted));
            Assert.False(job.Result);
            Assert.False(File.Exists(outp));
            Assert.False(bar.Visible || cancel.Visible || f.Busy);
            Assert.Equal("Operazione annullata.", Gui.Get<Label>(f, "statusLbl").Text);
            Gui.Set(f, "dirty", false);
            f.Close();
        });
    }
}
