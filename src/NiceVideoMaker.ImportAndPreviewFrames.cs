/*
 * Imports media into the pool and timeline, builds pool thumbnails, and produces preview frames
 * and a low-resolution playback proxy. ImportFiles probes each file with FfmpegRunner.Info off the
 * UI thread. It sends images to overlays, audio-only files to AddAudioFiles on lane 3, and video
 * to the pool and optionally the timeline. RenderPreviewFrame uses frameBusy and framePending so
 * only one FrameFx call runs at a time. ShowPreview reuses the proxy while its key matches,
 * otherwise renders a new one and hands the old file to DeleteSoon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class NiceVideoMaker : Form {
  /// <summary>
  /// Clips are placed back to back: with start 5 and durations 3 and 4, they start at 5 and 8.
  /// Files that fail probing or have no audio are skipped without moving the position.
  /// </summary>
  public async Task AddAudioFiles(string[] files, double start, int lane) {
    if (Busy) return;
    var list = new List<AClip>();
    double at = start;
    foreach (var f in files) {
      Media m = null;
      try { m = await Task.Run(() => FfmpegRunner.Info(f)); }
      catch (Exception ex) { SetStatus("Impossibile leggere " + Path.GetFileName(f) + ": " + ex.Message.Split('\n')[0]); continue; }
      if (!m.HasAudio) continue;
      list.Add(new AClip { File = f, From = 0, To = m.Duration, Start = at, Lane = lane });
      AddToPool(f, m);  // registra anche nel Pool
      at += m.Duration;
    }
    if (list.Count == 0) return;
    // All clips go in through one Edit call, which selects the last audio clip and clears the
    // video selection.
    Edit(delegate { AClips.AddRange(list); AudioSel = AClips.Count - 1; Sel = -1; });
  }

  async void ImportFiles(string[] files, bool addToTimeline, int index) {
    SetStatus("Importazione in corso...");
    int imported = 0;
    bool wasEmpty = Clips.Count == 0;
    foreach (var f in files) {
      if (!File.Exists(f)) continue;
      if (ImageWarper.IsImageExt(f)) { AddOverlayFiles(new[] { f }, Playhead); continue; }
      Media m;
      try { m = await Task.Run(() => FfmpegRunner.Info(f)); }
      catch (Exception ex) { SetStatus("Impossibile leggere " + Path.GetFileName(f) + ": " + ex.Message.Split('\n')[0]); continue; }
      // Audio lands at 0 during startup import, otherwise at the playhead.
      if (IsAudioExt(f) || m.Width <= 0) await AddAudioFiles(new[] { f }, startupImport ? 0 : Playhead, 3);
      else {
        AddToPool(f, m);
        if (addToTimeline) {
          // A negative index appends. Otherwise index advances so each later file lands after the
          // previous one, keeping the dropped order.
          AddClipAt(f, index < 0 ? Clips.Count : index, 0);
          imported++;
          if (index >= 0) index++;
        }
      }
    }
    // Zoom is fitted only if the timeline was empty before and at least one video clip was added.
    if (wasEmpty && imported > 0) timeline.FitZoom(0.5);
    // Only the in-progress text is replaced, so an error set during the loop stays visible.
    if (statusLbl.Text.EndsWith("...")) SetStatus("Pronto.");
    startupImport = false;
  }

  /// <summary>
  /// The early return on a case-insensitive path match keeps each file in the pool once. Image
  /// index 0 stays until a thumbnail replaces it.
  /// </summary>
  async void AddToPool(string f, Media m) {
    foreach (ListViewItem it in poolList.Items)
      if (string.Equals((string)it.Tag, f, StringComparison.OrdinalIgnoreCase)) return;
    var item = new ListViewItem(Path.GetFileName(f)) { Tag = f, ImageIndex = 0 };
    item.SubItems.Add(m.Width > 0 ? FfmpegRunner.FormatTimecode(m.Duration) + "   " + m.Width + "×" + m.Height : FfmpegRunner.FormatTimecode(m.Duration) + "   audio");
    poolList.Items.Add(item);
    if (m.Width <= 0) {
      // solo audio: miniatura con una finta forma d'onda
      var icon = new Bitmap(96, 54);
      using (var g = Graphics.FromImage(icon)) {
        g.Clear(Theme.MusicC);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color.FromArgb(200, 180, 160, 240), 2f)) {
          for (int i = 0; i < 24; i++) {
            // Bar half-heights range from 4 to 24 px around y=27 in a fixed pattern.
            int h = 4 + (int)(20 * Math.Abs(Math.Sin(i * 0.7) * Math.Cos(i * 0.23)));
            g.DrawLine(pen, 8f + i * 3.5f, 27 - h, 8f + i * 3.5f, 27 + h);
          }
        }
      }
      poolImgs.Images.Add(icon);
      item.ImageIndex = poolImgs.Images.Count - 1;
      return;
    }
    try {
      // The frame is taken at 1 s, or at half the duration for shorter media, so a 0.6 s file is
      // sampled at 0.3 s. Any failure keeps image 0.
      Bitmap frame = await Task.Run(() => FfmpegRunner.Frame(f, Math.Min(1, m.Duration / 2), 108));
      if (frame != null) {
        var thumb = new Bitmap(96, 54);
        using (var g = Graphics.FromImage(thumb)) {
          g.Clear(Color.Black);
          // Fit inside 96x54 with black bars. 1920x1080 gives s=0.05 and fills the box. 1080x1920
          // gives 30x54, centred at x=33.
          double s = Math.Min(96.0 / frame.Width, 54.0 / frame.Height);
          int w = (int)(frame.Width * s), h = (int)(frame.Height * s);
          g.InterpolationMode = InterpolationMode.HighQualityBicubic;
          g.DrawImage(frame, (96 - w) / 2, (54 - h) / 2, w, h);
        }
        frame.Dispose();
        poolImgs.Images.Add(thumb);
        item.ImageIndex = poolImgs.Images.Count - 1;
      }
    } catch { }
  }

  async void RenderPreviewFrame() {
    // A request during a render only sets framePending, and the loop then reruns with the current
    // playhead.
    if (frameBusy) { framePending = true; return; }
    frameBusy = true;
    try {
      do {
        framePending = false;
        int mi; double msrc;
        // Inside do-while, continue jumps to the condition, so a playhead over no clip ends the
        // loop unless a new request arrived.
        if (!Locate(Playhead, out mi, out msrc)) continue;
        string localPath = Clips[mi].File;
        Bitmap bmp = null;
        Clip fxc = Clips[mi].Copy();       // congeliamo il clip così editare i controlli durante il calcolo non corrompe l'anteprima
        // Aspect comes from the first clip's cached info, falling back to 16:9.
        var fr = FfmpegRunner.Cached(Clips[0].File);
        int pH = viewZoom > 1.4f ? 1440 : 720;
        int pW = fr != null && fr.Width > 0 && fr.Height > 0 ? (int)Math.Round((double)pH * fr.Width / fr.Height) : (int)(pH * 16.0 / 9);
        // Width is rounded up to even, so an odd 1279 becomes 1280.
        pW += pW % 2;
        try { bmp = await Task.Run(() => FfmpegRunner.FrameFx(localPath, msrc, pW, pH, fxc)); }
        catch (Exception ex) { SetStatus("Anteprima: " + ex.Message.Split('\n')[0]); }
        // A frame is dropped and disposed if a newer request is waiting or playback is running.
        if (bmp != null) { if (framePending || playing) bmp.Dispose(); else ShowFrameBitmap(bmp); }
      } while (framePending);
    } finally { frameBusy = false; }
  }
  async void ShowPreview() {
    if (Busy) return;
    if (playing) { PausePlayback(); return; }
    if (Clips.Count == 0) return;
    // Within 0.05 s of the end, playback restarts from 0.
    double keep = Playhead >= Total - 0.05 ? 0 : Playhead;
    // The key changes with Snap() or brightness, forcing a new proxy.
    string want = Snap() + "|b" + pvBright;
    if (proxyFile == null || proxyKey != want || !File.Exists(proxyFile)) {
      string fresh = Path.Combine(Path.GetTempPath(), "NiceVideoMaker_prev_" + Guid.NewGuid().ToString("N") + ".mp4");
      var so = new RenderOpt { Height = 360, Crf = 30, Preset = "ultrafast", ABitrate = 128, Brightness = pvBright / 100.0 };
      // On failure the old proxy and key stay.
      if (!await RunRender(fresh, so, "Preparo l'anteprima")) return;
      // The player is unloaded before the old proxy goes to DeleteSoon.
      UnloadWmp();
      if (proxyFile != null) DeleteSoon(proxyFile);
      proxyFile = fresh; proxyKey = want;
    }
    StartWmp(keep);
  }
  // il proxy si cancella quando non serve più. Se è ancora in uso (lock),
  // si ritenta ogni secondo, fino a 20 volte
  static void DeleteSoon(string f) {
    // This runs on a pool thread so the sleeps never block the UI. After the last failure the file
    // is left in the temp folder.
    Task.Run(() => {
      for (int t = 0; t < 20; t++) {
        try { if (File.Exists(f)) File.Delete(f); return; }
        catch { Thread.Sleep(1000); }
      }
    });
  }
}
