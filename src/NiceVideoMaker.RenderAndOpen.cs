/*
 * Runs renders, exports, frame snapshots and project loading for the editor form, and adds small
 * classes that hold state for event handlers. RunRender copies the timeline into a RenderJob, runs
 * the job on a worker thread and deletes the partial output if it is cancelled or fails. DoExport
 * drives RunRender through dialogs and then measures the exported file's mean volume. OpenProject
 * parses a project, probes each media file, trims or drops clips that no longer fit, and only then
 * replaces the form's state and clears undo and redo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// One overlay keyframe: its time, optional corner values, image and opacity. HasQ is true only
/// when Corners holds exactly eight values.
/// </summary>
class OKey {
    public double Time; public float[] Corners; public string Img;
    public double Opacity = 1;
    /// <summary>
    /// MemberwiseClone would leave both keys sharing one Corners array, so the array is cloned and
    /// editing the copy's corners cannot change the original.
    /// </summary>
    public OKey Copy() { var k = (OKey)MemberwiseClone(); if (Corners != null) k.Corners = (float[])Corners.Clone(); return k; }
    public bool HasQ { get { return Corners != null && Corners.Length == 8; } }
}

partial class NiceVideoMaker : Form {
    /// <summary>
    /// Returns true only when the job finishes. Cancellation and any other exception return false
    /// after the output file is deleted.
    /// </summary>
    async Task<bool> RunRender(string output, RenderOpt o, string what) {
        var job = new RenderJob();
        job.output = output;
        job.Options = o;
        job.Owner = this;
        FlushPaint();
        // ToList builds new lists, so adding or removing timeline clips while the worker runs does
        // not change the job's lists.
        job.VideoClips = Clips.Select(c => c.Copy()).ToList();
        job.AudioClips = AClips.Select(c => c.Copy()).ToList();
        job.OverlayClips = OClips.Select(c => c.Copy()).ToList();
        job.Music = null; job.MusicVolume = 1;
        job.total = Total;
        SetBusy(true);
        SetStatus(what + "...");
        try {
            try {
                await Task.Run(() => job.Run());
                return true;
            } catch (OperationCanceledException) {
                SetStatus("Operazione annullata.");
                // A failed delete is ignored so that cleanup cannot hide the cancellation.
                try { File.Delete(job.output); } catch { }
                return false;
            } catch (Exception ex) { try { File.Delete(job.output); } catch { } Error(ex.Message); return false; }
        } finally {
            SetBusy(false);
            // Resets the status only while it still shows a progress text ending in "...", so
            // "Operazione annullata." or a status set during the render stays visible.
            if (statusLbl.Text.EndsWith("...")) SetStatus("Pronto.");
        }
    }

    async void DoExport() {
        // Does nothing silently while busy. It shows the error only when idle with an empty
        // timeline.
        if (Busy || Clips.Count == 0) {
            if (!Busy) Error("Aggiungi almeno un clip alla timeline.");
            return;
        }
        PausePlayback();
        using (var dlg = new ExportDialog()) {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var o = dlg.Opts();
            double? vol = null;
            using (var sfd = new SaveFileDialog()) {
                sfd.Filter = "Video MP4|*.mp4";
                sfd.FileName = "montaggio_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
                // The save dialog opens in the first clip's folder, and the file name carries a
                // timestamp to the second.
                sfd.InitialDirectory = Path.GetDirectoryName(Clips[0].File);
                if (sfd.ShowDialog(this) == DialogResult.OK) {
                    string path = sfd.FileName;
                    if (await RunRender(path, o, "Esportazione")) {
                        SetStatus("Esportato: " + path);
                        // If the measurement fails, vol stays null and the export is reported as
                        // having no audio.
                        try { vol = await Task.Run(() => FfmpegRunner.MeanVolume(path)); } catch { }
                        // The warning shows when there is no measurement or the mean is below -75.
                        // For example, -80 is reported as "muto" and null as "assente".
                        if (vol == null || vol < -75) MessageBox.Show(this, "Attenzione: nel file esportato l'audio risulta " + (vol == null ? "assente" : "muto") + ".\n\nStato dei clip:\n" + AudioReport() + "\nIl comando usato è salvato in:\n" + Path.Combine(Path.GetTempPath(), "NiceVideoMaker_ultimo_comando.txt"), "Nice Video Maker", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        if (MessageBox.Show(this, "Video creato:\n" + path + "\n\nVuoi aprire la cartella?", "Nice Video Maker", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                            // /select with the quoted path opens the folder and highlights the
                            // file.
                            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
                        }
                    }
                }
            }
        }
    }

    async void SnapshotFrame() {
        // Locate maps the playhead to a clip index and a time in the source file. Off any clip,
        // nothing happens.
        if (!Locate(Playhead, out int i, out double src)) return;
        string file = Clips[i].File;
        using (var sfd = new SaveFileDialog()) {
            sfd.Filter = "Immagine JPEG|*.jpg";
            sfd.FileName = Path.GetFileNameWithoutExtension(file) + "_" + DateTime.Now.ToString("HHmmss") + ".jpg";
            sfd.InitialDirectory = Path.GetDirectoryName(file);
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            string path = sfd.FileName;
            try {
                // -ss before -i seeks the input before decoding, and one frame is written. -y
                // overwrites the file, which the save dialog has already accepted.
                await Task.Run(() => FfmpegRunner.Run("-y -ss " + FfmpegRunner.FormatNumber(src) + " -i " + FfmpegRunner.Quote(file) + " -frames:v 1 -q:v 2 " + FfmpegRunner.Quote(path)));
                SetStatus("Fotogramma salvato: " + path);
            } catch (Exception ex) { Error(ex.Message); }
        }
    }

    async void OpenProject(string path) {
        // A null path means the user is asked to pick a file.
        if (Busy || !ConfirmDiscard()) return;
        if (path == null) {
            using (var dlg = new OpenFileDialog { Filter = "Progetto Nice Video Maker|*.evp|Tutti i file|*.*" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
        }
        try {
            // A parse failure reaches the outer catch before any form state has changed.
            ProjectData d = Parse(File.ReadAllText(path, Encoding.UTF8));
            int missing = 0;
            var nc = new List<Clip>();
            SetStatus("Apro il progetto...");
            foreach (var c in d.Clips) {
                if (!File.Exists(c.File)) missing++; else {
                    try {
                        Media m = await Task.Run(() => FfmpegRunner.Info(c.File));
                        // The end is clamped to the real media length. With From 5 and To 30, a 20
                        // s file gives To 20 and the clip is kept, while a 4 s file gives To 4 and
                        // the clip is dropped without being counted as missing.
                        c.To = Math.Min(c.To, m.Duration);
                        if (c.To > c.From) nc.Add(c);
                    } catch { missing++; }
                }
            }
            var na = new List<AClip>();
            foreach (var a in d.AClips) {
                if (!File.Exists(a.File)) missing++; else {
                    try { Media m = await Task.Run(() => FfmpegRunner.Info(a.File)); a.To = Math.Min(a.To, m.Duration); if (a.To > a.From) na.Add(a); }
                    catch { missing++; }
                }
            }
            // Overlays are only checked for existence. They are not probed or counted in missing.
            var ocl = d.OClips.Where(oc => File.Exists(oc.File)).ToList();
            PausePlayback();
            ShowFrameLayer();
            // State is replaced only after all probing has succeeded, so a failure earlier leaves
            // the current project untouched.
            Clips = nc; AClips = na; OClips = ocl; OverlaySel = -1; AudioSel = -1;
            undo.Clear(); redo.Clear();
            projectPath = path; dirty = false;
            Sel = Clips.Count > 0 ? 0 : -1; Playhead = 0;
            // Reuses cached probe results to fill the media pool. Files with no cache entry are
            // skipped.
            foreach (Clip c in Clips) { Media m = FfmpegRunner.Cached(c.File); if (m != null) AddToPool(c.File, m); }
            foreach (AClip a in AClips) { Media m = FfmpegRunner.Cached(a.File); if (m != null) AddToPool(a.File, m); }
            UpdateAll();
            timeline.FitZoom(1);
            RequestFrame();
            SetStatus("Progetto aperto: " + path + (missing > 0 ? "   (" + missing + " file mancanti ignorati)" : ""));
        } catch (Exception ex) { Error("Impossibile aprire il progetto:\n" + ex.Message); }
    }

    /// <summary>
    /// Brings a minimized window back, focuses it and queues the requested files for opening.
    /// </summary>
    sealed class OpenRequest {
        public List<string> list;
        public NiceVideoMaker Owner;
        public void Open() {
            if (Owner.WindowState == FormWindowState.Minimized) Owner.WindowState = FormWindowState.Normal;
            Owner.Activate();
            Owner.QueueOpen(list.ToArray());
        }
    }

    sealed class LaunchState {
        public SplashForm splash;
        public Stopwatch Clock;
        public NiceVideoMaker main;
        public void StartCloseTimer(object s, EventArgs e) {
            var closer = new SplashCloseTimer();
            closer.Owner = this;
            // Keeps the splash up until about 1800 ms after Clock started. At 1200 ms elapsed the
            // timer waits 600 ms, and at 2500 ms it waits the 50 ms floor.
            closer.CloseTimer = new System.Windows.Forms.Timer { Interval = (int)Math.Max(50L, 1800L - Clock.ElapsedMilliseconds) };
            closer.CloseTimer.Tick += closer.OnTick;
            closer.CloseTimer.Start();
        }
        internal sealed class SplashCloseTimer {
            public LaunchState Owner;
            public System.Windows.Forms.Timer CloseTimer;
            public void OnTick(object s, EventArgs e) {
                // Stopping first makes the tick close the splash only once.
                CloseTimer.Stop();
                Owner.splash.Close();
                Owner.main.Activate();
            }
        }
    }

    sealed class PaintFileMover {
        public string dir;
        public string full;
        public bool moved;
        /// <summary>
        /// Copies a paint file into dir unless it is already there, and returns the path to use.
        /// Non-paint files, files that do not exist and failed copies all return f unchanged.
        /// </summary>
        public string Relocate(string f) {
            if (!IsPaintFile(f) || !File.Exists(f)) return f;
            // The file's folder is normalized and its trailing backslash trimmed, then compared
            // case-insensitively with full.
            if (Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(f))).TrimEnd('\\').Equals(full, StringComparison.OrdinalIgnoreCase)) return f;
            string dest = Path.Combine(dir, Path.GetFileName(f));
            try {
                Directory.CreateDirectory(dir);
                // An existing file of the same name in dir is overwritten.
                File.Copy(f, dest, true);
                moved = true;
                return dest;
            } catch { return f; }
        }
    }

    sealed class NewPaintLayerContext {
        public string path;
        public double start;
        public double dur;
        public NiceVideoMaker Owner;
        /// <summary>
        /// Adds a centred overlay at scale 1 and makes it the only selection.
        /// </summary>
        public void AddOverlay() {
            Owner.OClips.Add(new OClip { File = path, Start = start, Duration = dur, CenterX = 0.5, CenterY = 0.5, Scale = 1 });
            Owner.OverlaySel = Owner.OClips.Count - 1; Owner.AudioSel = -1; Owner.Sel = -1;
        }
    }

    sealed class OverlayPathSetter {
        public string path;
        public NiceVideoMaker Owner;
        /// <summary>
        /// OverlaySel must be a valid index into OClips when this runs.
        /// </summary>
        public void ApplyPath() { Owner.OClips[Owner.OverlaySel].File = path; }
    }

    sealed class PaintPanelContext {
        public Panel Host;
        public int Margin;
        public NiceVideoMaker Owner;
        public void OnResize(object s, EventArgs e) {
            // Sets the picker to 80% of the width inside both margins, with a minimum of 120. For
            // example, width 400 and margin 10 give 304.
            Owner.pPicker.Width = Math.Max(120, (int)((Host.ClientSize.Width - 2 * Margin) * 0.8));
        }
    }

    sealed class PaintToolButtonContext {
        public PaintPanelContext Resizer;
        public int ToolIndex;
        public void Apply() { Resizer.Owner.SetTool(ToolIndex); }
    }

    sealed class KeyDeleteEdit {
        public OClip Overlay;
        public OKey Key;
        /// <summary>
        /// Removes this exact key object from the overlay's key list.
        /// </summary>
        public void Remove() { Overlay.Keys.Remove(Key); }
    }

    sealed class KeyResetEdit {
        public OClip Overlay;
        /// <summary>
        /// Passes the overlay to ClearMotionKeys.
        /// </summary>
        public void Clear() { ClearMotionKeys(Overlay); }
    }
}
