using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

// ------------------------- MAIN FORM -------------------------
internal partial class NiceVideoMaker : Form
{
    void PickAudio()   // aggiunge file audio alla corsia AUDIO 3 alla posizione della testina
    {
        using (OpenFileDialog d = new OpenFileDialog { Filter = "Audio|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg;*.wma|Tutti i file|*.*", Title = "Scegli i file audio per AUDIO 3", Multiselect = true })
        {
            if (d.ShowDialog() == DialogResult.OK) AddAudioFiles(d.FileNames, Playhead, 3);
        }
    }

    void ToggleLane()
    {
        if (AudioSel < 0 || AudioSel >= AClips.Count) { SetStatus("Seleziona prima un clip audio."); return; }
        AClip a = AClips[AudioSel];
        // 5 - Lane swaps lanes 2 and 3.
        Edit(delegate { a.Lane = 5 - a.Lane; });
    }

    // idx del clip e secondo sorgente corrispondenti a una posizione sulla timeline
    public bool Locate(double t, out int idx, out double src)
    {
        idx = -1; src = 0;
        if (Clips.Count == 0) return false;
        double acc = 0;
        for (int i = 0; i < Clips.Count; i++)
        {
            double d = Clips[i].Dur;
            // The last clip takes any time beyond the end, so a non-empty timeline always resolves
            // to a clip.
            if (t < acc + d || i == Clips.Count - 1)
            { idx = i; src = Clips[i].From + Math.Min(Math.Max(0, t - acc), Math.Max(0, d - 0.04)); return true; }
            acc += d;
        }
        return false;
    }

    // dalla barra temporale: cattura esattamente dove e' stato cliccato (senza snap al frame)
    void SetPlayheadExact(double t)
    {
        noSnap = true;
        // finally restores snapping even if SetPlayhead throws.
        try { SetPlayhead(t); }
        finally { noSnap = false; }
    }

    public void SetPlayhead(double t)
    {
        t = Theme.Clamp(t, 0, Total);
        if (!noSnap) t = SnapFrame(t);   // aggancia a reticolo i punti di taglio-frame (solo gesti intenzionali)
        if (playing) PausePlayback();
        ShowFrameLayer();
        Playhead = t;
        UpdateTime();
        timeline.Invalidate();
        RequestFrame();
        if (OverlaySel >= 0 && OverlaySel < OClips.Count && inspectorOv != null && !paintMode && inspectorOv.Visible) UpdateOvInspector();   // aggiorna cursori/numeri al volo mentre la testina scorre
        else if (OverlaySel >= 0 && OverlaySel < OClips.Count && paintMode) RefreshKeyPanel();   // in tavolozza: barre luma e nota spoglio in tempo reale
    }

    // ammansisce il punto rispetto al reticolo dei frame corrispondenti ai punti di taglio
    // dei clip (mai sui confini tra clip: quelli sono separazioni intenzionali)
    double SnapFrame(double t)
    {
        // The very end of the timeline is returned unsnapped so the playhead can still reach
        // Total.
        if (Clips.Count == 0 || t >= Total - 1e-9) return t;
        double acc = 0;
        for (int i = 0; i < Clips.Count; i++)
        {
            double d = Clips[i].Dur;
            if (t < acc + d || i == Clips.Count - 1)
            {
                Media mm = FfmpegRunner.Cached(Clips[i].File);
                double fr = 1.0 / (mm != null ? mm.Fps : 25.0);
                // The 0.0001 absorbs floating-point error. At 25 fps an offset of 0.12 divides to
                // about 2.9999, which would floor to frame 2 instead of 3.
                int k = (int)Math.Floor((t - acc) / fr + 0.0001);
                double sn = acc + k * fr;
                // If the snapped time falls on or past the clip's end, the raw time is kept, so
                // snapping never crosses into the next clip.
                return (sn < acc + d - 1e-6) ? sn : t;   // resta dentro il clip
            }
            acc += d;
        }
        return t;
    }

    // frame-per-frame: passo = durata di un frame della sorgente corrente
    void Step(int dir) {
        int idx; double src;
        double fr = 0.04;
        if (Locate(Playhead, out idx, out src)) { Media m = FfmpegRunner.Cached(Clips[idx].File); if (m != null) fr = 1.0 / m.Fps; }
        // The extra thousandth of a frame pushes the target past the frame boundary so the floor
        // in SnapFrame lands on the intended frame. At 25 fps from 0.40: 0.40 + 0.04 + 0.00004 =
        // 0.44004, which snaps to 0.44; back from 0.44: 0.40004, which snaps to 0.40.
        SetPlayhead(Playhead + dir * fr + 0.001 * fr);
        timeline.EnsureVisible(Playhead);
    }

    // Fermo / in scorrimento mostro il fotogramma esatto; a play reale passo al lettore WMP
    void ShowFrameLayer() { if (media != null && media.Visible) media.Visible = false; preview.Visible = true; }

    void RequestFrame()
    {
        int idx; double src;
        if (!Locate(Playhead, out idx, out src)) { preview.Image = null; return; }
        RenderPreviewFrame();
    }


    void StartWmp(double start)
    {
        try
        {
            preview.Visible = false;
            media.Visible = true;
            LayoutViewer();
            dynamic d = media.Player;
            sawPlaying = false;
            if (!proxyLoaded)
            {
                d.uiMode = "none";
                d.stretchToFit = true;
                d.URL = proxyFile;
                proxyLoaded = true;
                // The start position is held in pendingSeek instead of being set right away on a
                // freshly loaded URL.
                pendingSeek = start > 0.05 ? start : -1;      // altrimenti WMP riparte da zero
                d.controls.play();
            }
            else
            {
                d.controls.currentPosition = start;
                d.controls.play();
            }
            playing = true; playBtn.Text = "❚❚";
            timer.Start();
        }
        catch (Exception e)
        {
            ShowFrameLayer();
            SetStatus("Lettore integrato non disponibile, apro il lettore predefinito.");
            // Opens the proxy with whatever program Windows associates with it.
            try { Process.Start(proxyFile); }   // ripiego: lettore predefinito di Windows
            catch { Error(e.Message); }
        }
    }

    // cancellazione rimandata a quando Windows avra' definitivamente lasciato il file (at-avvio)
    static void DeleteAfterExit(string f)
    {
        if (f == null || f.IndexOfAny(new[] { '"', '%' }) >= 0) return;   // niente caratteri che cmd interpreterebbe
        try
        {
            // ping -n 11 waits about ten seconds before del runs. The path is wrapped in quotes on
            // a cmd line, which is why paths containing quotes or % are refused above.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c ping -n 11 127.0.0.1 >nul & del /f /q \"" + f + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }

    // toglie le anteprime rimaste da sessioni precedenti (Temp\NiceVideoMaker_prev_*)
    static void CleanOldPreviews()
    {
        Task.Run(() =>
        {
            try
            {
                foreach (string g in Directory.GetFiles(Path.GetTempPath(), "*_prev_*.mp4"))
                {
                    string name = Path.GetFileName(g);
                    if (!(name.StartsWith("NiceVideoMaker_prev_") || name.StartsWith("EasyVideo_prev_"))) continue;
                    // Only files untouched for more than 20 seconds are removed, so a preview that
                    // is still being written is left alone.
                    try { if ((DateTime.Now - File.GetLastWriteTime(g)).TotalSeconds > 20) File.Delete(g); } catch { }
                }
            }
            catch { }
        });
    }

    // niente resta agganciato al file chiuso: il blocco Temp scompare all'uscita dell'app
    void UnloadWmp()
    {
        // Clearing the URL lets the player release the temp file. proxyLoaded is reset even if
        // this fails, so the next start reloads.
        try { if (proxyLoaded) { dynamic d = media.Player; d.controls.stop(); d.URL = ""; } } catch { }
        proxyLoaded = false;
    }

    void PausePlayback()
    {
        if (!playing) return;
        playing = false; timer.Stop(); playBtn.Text = "▶";
        try { dynamic d = media.Player; d.controls.pause(); } catch { }
    }
}
