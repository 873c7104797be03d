using System.IO;
using System.Linq;
using Xunit;

public class ImportTests
{
    [Fact]
    public void ImportPutsVideoOnTimelineAudioOnLane3AndImagesAsOverlays()
    {
        string v = TestMedia.Video("imp_a.mp4", 320, 240, 2), a = TestMedia.Mp3("imp_b.mp3", 1.5), p = TestMedia.Png("imp_c.png");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v, a, p);
            Assert.Single(f.Clips);
            Assert.Equal(2.0, f.Clips[0].Dur, 1);
            Assert.Equal(3, f.AClips.Single().Lane);
            Assert.Equal(p, f.OClips.Single().File);
            var pool = Gui.Get<System.Windows.Forms.ListView>(f, "poolList");
            Assert.True(Gui.Until(() => pool.Items.Count == 2));
            f.Close();
        });
    }
}
