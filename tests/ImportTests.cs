/*
 * Checks how media enters a project: direct import, a dropped unreadable file, drops on the
 * timeline by lane and position, files queued at start, and the library panel. Import work
 * finishes in the background, so the tests poll with Gui.Until for the clip counts and for Busy to
 * clear before asserting.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
            // The library list fills in later, so its count is polled rather than read at once.
            Assert.True(Gui.Until(() => pool.Items.Count == 2));

            string fake = Path.Combine(TestMedia.Dir, "fake.mp4");          // an unreadable file is named in the status bar
            File.WriteAllText(fake, "not a video");
            Gui.Call(f, "HandleFileDrop", new[] { fake }, -1);
            var status = Gui.Get<Label>(f, "statusLbl");
            // The status is polled until it no longer ends with "...", and it must then name the
            // file; the timeline keeps its single clip.
            Assert.True(Gui.Until(() => !status.Text.EndsWith("...")));
            Assert.StartsWith("Impossibile leggere fake.mp4", status.Text);
            Assert.Single(f.Clips);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    static void Drop(TimelineView tl, object data, double t, int y)
    {
        // The drop point is the timeline x of time t at lane height y, turned into screen
        // coordinates because DragEventArgs carries them that way.
        var p = tl.PointToScreen(new Point((int)Math.Round(tl.TimeToX(t)), y));
        Gui.Call(tl, "OnDragDrop", new DragEventArgs(data as DataObject, 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    static DataObject Files(params string[] f) { return new DataObject(DataFormats.FileDrop, f); }

    [Fact]
    public void DropOnTheTimelineGoesByLaneAndSlotAndTheLibraryShowsAFrame()
    {
        string v = TestMedia.Video("imp_a.mp4", 320, 240, 2), w = TestMedia.Video("imp_d.mp4", 320, 240, 1), a = TestMedia.Mp3("imp_b.mp3", 1.5), p = TestMedia.Png("imp_c.png");
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v);
            var tl = Gui.Get<TimelineView>(f, "timeline");
            Drop(tl, Files(w), 0.2, TimelineView.VTop + 20);            // before the first clip's middle: slot 0
            Drop(tl, Files(a), 0.5, TimelineView.A2Top + 20);
            Drop(tl, Files(p), 0.5, TimelineView.OTop + 10);
            // The three drops load in the background. On the audio and overlay lanes they land at
            // the drop time, here 0.5 s within 0.02.
            Assert.True(Gui.Until(() => f.Clips.Count == 2 && f.AClips.Count == 1 && f.OClips.Count == 1 && !f.Busy));
            Assert.Equal(w, f.Clips[0].File);
            Assert.Equal(2, f.AClips[0].Lane);
            Assert.Equal(0.5, f.AClips[0].Start, 0.02);
            Assert.Equal(0.5, f.OClips[0].Start, 0.02);

            var list = Gui.Get<ListView>(f, "poolList");
            var item = list.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == v);
            Assert.True(Gui.Until(() => item.ImageIndex > 0), "no thumbnail");
            var thumb = (Bitmap)Gui.Get<ImageList>(f, "poolImgs").Images[item.ImageIndex];
            // A row of 96 pixels at y 27 must hold more than five distinct colours, which a
            // single-colour image would not.
            Assert.True(Enumerable.Range(0, 96).Select(x => thumb.GetPixel(x, 27).ToArgb()).Distinct().Count() > 5, "the thumbnail is a frame of the test pattern");
            Gui.Set(f, "dirty", false); f.Close();
        });
    }

    [Fact]
    public void FilesGivenAtStartImportWithoutMarkingTheProjectChanged()
    {
        string v = TestMedia.Video("imp_a.mp4", 320, 240, 2), a = TestMedia.Mp3("imp_b.mp3", 1.5);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            // The audio comes first in the list yet starts at 0 on its own lane. After a further
            // 300 ms the title still shows a new, unchanged project, so the form closes without
            // clearing dirty.
            Gui.Call(f, "QueueOpen", new object[] { new[] { a, v } });       // as OnShown hands over the command line
            Assert.True(Gui.Until(() => f.Clips.Count == 1 && f.AClips.Count == 1 && !f.Busy));
            Gui.Wait(300);
            Assert.Equal(0, f.AClips[0].Start);
            Assert.Equal("Nuovo progetto - Nice Video Maker", f.Text);
            f.Close();
        });
    }

    [Fact]
    public void LibraryPanelShowsAddsRemovesAndDragsToTheTimeline()
    {
        string v = TestMedia.Video("imp_a.mp4", 320, 240, 2), w = TestMedia.Video("imp_d.mp4", 320, 240, 1);
        Gui.Run(() =>
        {
            var f = Gui.NewForm();
            Gui.Import(f, v, w);
            var pool = Gui.Get<Panel>(f, "pool");
            Gui.Get<Button>(f, "bLib").PerformClick();
            Assert.True(pool.Visible);
            var list = Gui.Get<ListView>(f, "poolList");
            list.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == v).Selected = true;
            Gui.Call(list, "OnDoubleClick", EventArgs.Empty);               // double-click adds it at the end
            // Double-click appends the selected file, so v, w becomes v, w, v.
            Assert.Equal(new[] { v, w, v }, f.Clips.Select(c => c.File));
            list.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Rimuovi dalla libreria").PerformClick();
            // Removing the item from the library leaves the timeline's clips alone, and only w
            // stays in the list.
            Assert.Equal(w, (string)list.Items.Cast<ListViewItem>().Single().Tag);

            // A library item dragged onto the timeline before the first clip goes first.
            Drop(Gui.Get<TimelineView>(f, "timeline"), new DataObject(DataFormats.StringFormat, "EVFILE|" + w), 0.1, TimelineView.VTop + 20);
            // The library drag carries the text "EVFILE|" plus the path instead of a file list;
            // dropped at 0.1 s, it yields w, v, w, v.
            Assert.Equal(new[] { w, v, w, v }, f.Clips.Select(c => c.File));
            // The close button sits in a header panel inside the pool and is found by its text.
            pool.Controls.OfType<Panel>().SelectMany(h => h.Controls.OfType<Button>()).Single(b => b.Text.Contains("Chiudi")).PerformClick();
            Assert.False(pool.Visible);
            Gui.Set(f, "dirty", false); f.Close();
        });
    }
}
