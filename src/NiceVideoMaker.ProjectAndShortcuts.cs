/*
 * Handles playback polling, render progress, saving and resetting the project, keyboard shortcuts,
 * and passing files to an already running instance. Files named on the command line, or sent over
 * the named pipe, go through QueueOpen. QueueOpen waits 700 ms after the last arrival, sorts them
 * and hands them to HandleFileDrop. ProcessCmdKey finds the innermost focused control: file
 * shortcuts run in every case, paint-mode keys come next, and editing keys run only when no
 * text-like field has focus. The dirty flag and projectPath are shared by saving, discarding and
 * closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

partial class NiceVideoMaker : Form
{
    void PlayTick()
    {
        // These are Windows Media Player playState values for Stopped, Playing and MediaEnded.
        const int wmppsStopped = 1, wmppsPlaying = 3, wmppsMediaEnded = 8;
        if (!playing) return;
        try
        {
            dynamic p = media.Player;
            int state = (int)p.playState;
            double pos = p.controls.currentPosition;
            // sawPlaying is recorded so that a Stopped state reported before playback has really
            // begun does not end playback.
            if (state == wmppsPlaying) sawPlaying = true;
            // A pending seek is held until the player reports Playing, then applied once and reset
            // to -1. Until then the tick returns without moving the playhead.
            if (pendingSeek >= 0)
            {
                if (state != wmppsPlaying) return;
                p.controls.currentPosition = pendingSeek;
                pos = pendingSeek;
                pendingSeek = -1;
            }
            Playhead = Math.Min(pos, Total);
            UpdateTime();
            timeline.EnsureVisible(Playhead);
            timeline.Invalidate();
            // Playback ends on MediaEnded, on a position within 0.03 s of the end (with Total
            // 10.0, pos 9.97 qualifies), or on Stopped after Playing was seen.
            if (state == wmppsMediaEnded || pos >= Total - 0.03
                || (state == wmppsStopped && sawPlaying))
            {
                playing = false; timer.Stop(); playBtn.Text = "▶";
                Playhead = Total; UpdateTime(); timeline.Invalidate();
            }
        }
        catch { playing = false; timer.Stop(); playBtn.Text = "▶"; }
    }

    // aggiorna la barra di caricamento dal thread del rendering
    void SetProgress(double frac)
    {
        // BeginInvoke needs a window handle, so updates arriving before the handle exists are
        // dropped.
        if (!IsHandleCreated) return;
        BeginInvoke(new Action(delegate
        {
            // A negative fraction means rendering finished. Otherwise frac 0.4567 gives bar value
            // 456 and status "45%" by integer division, and fractions above 1 are capped at 1000.
            if (frac < 0) { progress.Visible = false; SetStatus("Rendering: fatto."); }
            else { progress.Visible = true; progress.Value = Math.Min(1000, (int)(frac * 1000)); SetStatus("Rendering: " + progress.Value / 10 + "%"); }
        }));
    }



    /// <summary>
    /// Builds one line per clip, numbered from 1. A clip whose media is not cached (null) is
    /// reported as if it had audio. Volume 0.85 is shown as 85%.
    /// </summary>
    string AudioReport()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < Clips.Count; i++)
        {
            Clip c = Clips[i];
            Media m = FfmpegRunner.Cached(c.File);
            sb.AppendLine((i + 1) + ". " + Path.GetFileName(c.File) + ":  "
                + (m == null || m.HasAudio ? (c.NoAudio ? "audio separato" : "audio presente") : "il file NON ha audio")
                + ",  volume " + Math.Round(c.Volume * 100) + "%" + (c.AudioTrimmed ? ",  audio tagliato" : ""));
        }
        sb.AppendLine("Clip audio nelle corsie AUDIO 2 e 3: " + AClips.Count);
        return sb.ToString();
    }


    // ---------- progetto .evp ----------

    void SaveProject(bool saveAs)
    {
        // Captured before the dialog can set projectPath, so RelocatePaint learns whether the
        // project already had a file.
        bool wasSaved = projectPath != null;
        if (projectPath == null || saveAs)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "Progetto Nice Video Maker|*.evp";
            dlg.FileName = "progetto_video.evp";
            dlg.InitialDirectory = Clips.Count > 0 ? Path.GetDirectoryName(Clips[0].File)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            // Cancelling the dialog returns before anything is written. The dialog is disposed on
            // either path.
            try { if (dlg.ShowDialog(this) != DialogResult.OK) return; projectPath = dlg.FileName; }
            finally { dlg.Dispose(); }
        }

        // Paint flushing and relocation happen before Serialize builds the text.
        FlushPaint();
        RelocatePaint(wasSaved);
        try
        {
            File.WriteAllText(projectPath, Serialize(), Encoding.UTF8);
            // dirty is cleared only after a successful write. On an exception the error is shown
            // and the project stays marked unsaved.
            dirty = false;
            UpdateTitle();
            SetStatus("Progetto salvato: " + projectPath);
        }
        catch (Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Returns true when the caller may drop the current project.
    /// </summary>
    bool ConfirmDiscard()
    {
        if (!dirty) return true;
        DialogResult r = MessageBox.Show(this, "Il progetto ha modifiche non salvate. Vuoi salvarle?",
            "Nice Video Maker", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (r == DialogResult.Cancel) return false;
        // Choosing Yes returns !dirty, so a cancelled Save dialog or a failed write stops the
        // discard.
        if (r == DialogResult.Yes) { SaveProject(false); return !dirty; }
        return true;
    }

    void NewProject()
    {
        // Refuses while Busy, or if the user cancels the unsaved-changes prompt.
        if (Busy || !ConfirmDiscard()) return;
        PausePlayback();
        ShowFrameLayer();
        // Replaces every clip list and resets the selections and undo history, so no old indices
        // remain.
        Clips = new List<Clip>();
        AClips = new List<AClip>();
        OClips = new List<OClip>(); OverlaySel = -1;
        AudioSel = -1;
        Sel = -1; Playhead = 0;
        undo.Clear(); redo.Clear();
        projectPath = null; dirty = false;
        poolList.Items.Clear();
        UpdateAll(); timeline.FitZoom(1); RequestFrame();
        UpdateTitle(); SetStatus("Nuovo progetto.");
    }


    void HandleFormClosing(object s, FormClosingEventArgs e)
    {
        // Cancelling the save prompt keeps the form open. Otherwise paint is flushed, ffmpeg work
        // is cancelled, and the timer and player are released before the proxy file is queued for
        // deletion.
        if (!ConfirmDiscard()) { e.Cancel = true; return; }
        FlushPaint();
        FfmpegRunner.Cancel(); // ferma eventuali anteprime/esportazioni in corso
        timer.Stop();
        UnloadWmp();
        if (proxyFile != null) DeleteAfterExit(proxyFile);
    }

    void ShowHelp()
    {
        MessageBox.Show(this,
            "SCORCIATOIE\n\n" +
            "Spazio\t\tPlay / Pausa\n" +
            "S\t\tDividi il clip nel punto del cursore\n" +
            "Canc\t\tElimina il clip selezionato\n" +
            "← / →\t\tFotogramma indietro / avanti\n" +
            "Maiusc + ←/→\t1 secondo indietro / avanti\n" +
            "Home / Fine\tInizio / fine del montaggio\n" +
            "Ctrl+Z / Ctrl+Y\tAnnulla / Ripeti\n" +
            "Ctrl+D\t\tDuplica il clip\n" +
            "Ctrl+I\t\tImporta\n" +
            "Ctrl+N\t\tNuovo progetto\n" +
            "Ctrl+S\t\tSalva progetto\n" +
            "Ctrl+E\t\tEsporta MP4\n" +
            "+ / −\t\tZoom timeline\n\n" +
            "MOUSE\n\n" +
            "Clic sul righello\tSposta il cursore\n" +
            "Trascina un clip\tCambia l'ordine\n" +
            "Trascina i bordi gialli\tAccorcia il clip (trim)\n" +
            "Ctrl + rotella\tZoom\n" +
            "Rotella / tasto centrale\tScorri la timeline\n\n" +
            "Per eliminare una parte centrale: posiziona il cursore all'inizio, premi S, " +
            "vai alla fine della parte, premi S, seleziona il pezzo in mezzo e premi Canc.",
            "Nice Video Maker - aiuto", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys k)
    {
        Control f = ActiveControl;
        // The form's ActiveControl can be a container (the inspector's SplitContainer): the
        // focused field is the innermost active control.
        while (f is ContainerControl && ((ContainerControl)f).ActiveControl != null) f = ((ContainerControl)f).ActiveControl;
        bool typing = (f is NumericUpDown) || (f is TextBox) || (f is ComboBox);

        // Save and open are handled before the typing check, so they also work while a text field
        // has focus.
        switch (k)
        {
            case Keys.S | Keys.Control: SaveProject(false); return true;
            case Keys.S | Keys.Control | Keys.Shift: SaveProject(true); return true;
            case Keys.O | Keys.Control: OpenProject(null); return true;
        }

        switch (k)
        {
            case Keys.I | Keys.Control: PickVideos(); return true;
            case Keys.E | Keys.Control: DoExport(); return true;
            case Keys.N | Keys.Control: NewProject(); return true;
        }

        // annulla/ripeti e gli altri tasti si applicano al disegno se lo stai facendo
        if (!typing && paintMode)
        {
            // In paint mode, undo and redo first try the paint history. If PaintUndo returns
            // false, the key falls through to timeline undo below.
            if (k == (Keys.Z | Keys.Control) && PaintUndo(false)) return true;
            if ((k == (Keys.Y | Keys.Control) || k == (Keys.Z | Keys.Shift | Keys.Control)) && PaintUndo(true)) return true;
            if (PaintKey(k)) return true;
        }
        if (!typing)
        {
            switch (k)
            {
                // Space is swallowed without previewing while painting or while the view is zoomed
                // past 1.001.
                case Keys.Space: if (paintMode) return true; if (viewZoom > 1.001f) return true; ShowPreview(); return true;
                case Keys.S: Split(); return true;
                // In keyList, Delete falls through to base processing so the list can handle it.
                case Keys.Delete: if (f == keyList) break; DeleteSel(); return true;
                case Keys.Left: Step(-1); return true;
                case Keys.Right: Step(1); return true;
                case Keys.Left | Keys.Shift: SetPlayhead(Playhead - 1); timeline.EnsureVisible(Playhead); return true;
                case Keys.Right | Keys.Shift: SetPlayhead(Playhead + 1); timeline.EnsureVisible(Playhead); return true;
                case Keys.Home: SetPlayhead(0); timeline.EnsureVisible(0); return true;
                case Keys.End: SetPlayhead(Total); timeline.EnsureVisible(Total); return true;
                // Zooms by a factor of 1.3 anchored at the playhead's x position, e.g. 100 px/s
                // becomes 130.
                case Keys.Oemplus: case Keys.Add: timeline.SetZoom(timeline.PixelsPerSecond * 1.3, timeline.TimeToX(Playhead)); return true;
                case Keys.OemMinus: case Keys.Subtract: timeline.SetZoom(timeline.PixelsPerSecond / 1.3, timeline.TimeToX(Playhead)); return true;
                case Keys.Z | Keys.Control: Undo(); return true;
                case Keys.Y | Keys.Control:
                case Keys.Z | Keys.Control | Keys.Shift: Redo(); return true;
                case Keys.D | Keys.Control: DuplicateSel(); return true;
                // Ctrl+C and Ctrl+V are taken only when an audio clip is selected or the clipboard
                // holds one. Otherwise they reach the focused control.
                case Keys.C | Keys.Control:
                    if (AudioSel >= 0) { CopyAudio(); return true; }
                    break;
                case Keys.V | Keys.Control:
                    if (aClipboard != null) { PasteAudio(); return true; }
                    break;
            }
        }
        return base.ProcessCmdKey(ref msg, k);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        timeline.FitZoom(1); ZoomChanged();
        CleanOldPreviews();
        string[] a = Environment.GetCommandLineArgs();
        // The first argument is the executable path, so it is skipped.
        QueueOpen(a.Skip(1).ToArray());

        // Background thread, so it does not keep the process alive after the form closes.
        Thread pipe = new Thread(PipeLoop) { IsBackground = true };
        pipe.Start();
    }

    /// <summary>
    /// Each loop serves one client, reading non-empty lines until the client closes the pipe. The
    /// collected paths are then handed to the UI thread. Any exception pauses 200 ms before the
    /// pipe is created again.
    /// </summary>
    void PipeLoop()
    {
        while (true)
        {
            try
            {
                using (var srv = new System.IO.Pipes.NamedPipeServerStream(PipeName,
                    System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte))
                {
                    srv.WaitForConnection();
                    var list = new List<string>();
                    using (var sr = new StreamReader(srv, Encoding.UTF8))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null) if (line.Length > 0) list.Add(line);
                    }
                    if (!IsDisposed) BeginInvoke(new Action(new OpenRequest { list = list, Owner = this }.Open));
                }
            }
            catch { Thread.Sleep(200); }
        }
    }

    // raccoglie i file in arrivo e li apre dopo una breve attesa, cosi' se ne scelgono molti insieme
    void QueueOpen(string[] files)
    {
        // Keeps only existing files not already queued.
        foreach (string f in files)
            if (File.Exists(f) && !pendingOpen.Contains(f)) pendingOpen.Add(f);
        if (pendingOpen.Count == 0) return;
        // The timer is created once. Restarting it on each call delays the open until 700 ms after
        // the last batch arrives.
        if (openTimer == null)
        {
            openTimer = new System.Windows.Forms.Timer { Interval = 700 };
            openTimer.Tick += delegate(object s, EventArgs e)
            {
                openTimer.Stop();
                string[] all = pendingOpen.ToArray();
                pendingOpen.Clear();
                // Sorts by file name in the shell's natural order, so "clip2" comes before
                // "clip10".
                Array.Sort(all, delegate(string x, string y) { return StrCmpLogicalW(Path.GetFileName(x), Path.GetFileName(y)); });
                // A single .evp file opens a project, so it does not count as a fresh import. An
                // import while the project is dirty is not treated as a startup import either.
                bool fresh = !Busy && (all.Length != 1 || !all[0].EndsWith(".evp", StringComparison.OrdinalIgnoreCase));
                startupImport = dirty ? false : fresh;
                HandleFileDrop(all, -1);
                if (!fresh) startupImport = false;
            };
        }
        openTimer.Stop();
        openTimer.Start();
    }

    /// <summary>
    /// Sends full paths, one per line, because the receiving process may have a different working
    /// directory. It waits up to 4 s to connect and returns false on any exception, including a
    /// timeout.
    /// </summary>
    static bool SendToRunning(string[] args)
    {
        try
        {
            using (var c = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out))
            {
                c.Connect(4000);
                using (var sw = new StreamWriter(c, Encoding.UTF8))
                    foreach (string a in args) sw.WriteLine(Path.GetFullPath(a));
            }
            return true;
        }
        catch { return false; }
    }
}
