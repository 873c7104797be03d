using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class NiceVideoMaker : Form
{
    // Pannello chiavi: lista delle chiavi del sovrapposizione SELEZIONATO,
    // con rispettivi pulsanti - e Reimposta.
    void RefreshKeyPanel()
    {
        if (keyPanel == null || keyList == null) return;
        bool has = OverlaySel >= 0 && OverlaySel < OClips.Count;
        if (keyPanel.Visible != has) keyPanel.Visible = has;
        if (!has) return;
        OClip oc = OClips[OverlaySel];
        // keySync stays set while the list is rebuilt and selected, and is cleared in finally even
        // on exceptions.
        keySync = true;
        try
        {
            var texts = new List<string>(); var its = new List<OKey>();
            // Row 0 is the image start and has no key (null). keyItems stays index-aligned with
            // the list rows.
            texts.Add("●  Fotogramma 1   inizio dell'immagine"); its.Add(null);
            foreach (var k in oc.Keys.OrderBy(q => q.Time)) { texts.Add(KeyText(k, oc.Duration)); its.Add(k); }
            // Ridisegna la lista solo se è CAMBIATO il contenuto: altrimenti l'evidenziazione
            // automatica (durante la riproduzione) la ridisegnerebbe dentro la SplitBar e darebbe
            // "Fill: A split control must be fully visible in the container."
            bool same = texts.Count == keyList.Items.Count;
            for (int ii = 0; same && ii < texts.Count; ii++) if ((string)keyList.Items[ii] != texts[ii]) same = false;
            // keyItems is refreshed even when the texts match, because equal texts can belong to
            // different key objects.
            keyItems.Clear(); keyItems.AddRange(its);
            if (!same) { keyList.BeginUpdate(); keyList.Items.Clear(); foreach (string s in texts) keyList.Items.Add(s); keyList.EndUpdate(); }
            double rel = OvRelTime(oc);
            int ix = -1;
            // A relative time below half a frame selects row 0. A negative time, meaning
            // the playhead is outside the overlay, selects nothing.
            if (rel >= 0) { if (rel < FrameDur / 2) ix = 0; else { OKey k = oc.KeyNear(rel); if (k != null) ix = keyItems.IndexOf(k); } }
            keyList.SelectedIndex = ix;
            // Row 0 cannot be deleted.
            bKeyDel.Enabled = ix >= 1;
            bKeyReset.Enabled = oc.HasKeys && oc.Keys.Any(k => k.HasQ);
        }
        finally { keySync = false; }
    }

    // ---------------- ANTEPRIMA ----------------
    private void OnInspectorSplitterMoved(object s, SplitterEventArgs e) { Settings.Set("InspectorWidth", inspectorHost.Width); }
    private void OnPlayTimerTick(object s, EventArgs e) { PlayTick(); }
    private static void OnFileDragEnter(object s, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; }
    private void OnFileDrop(object s, DragEventArgs e) { HandleFileDrop((string[])e.Data.GetData(DataFormats.FileDrop), -1); }
    private static bool ClipFileExists(OClip oc) { return File.Exists(oc.File); }

    // Limita le estrazioni contemporanee di forme d'onda e miniature.
    static readonly SemaphoreSlim gate = new SemaphoreSlim(2);

    // ---------------- LAYOUT ----------------
    static readonly Color[] PaletteColsUnused = { Color.White, Color.Black, Color.FromArgb(230, 40, 40), Color.FromArgb(255, 140, 0),
        Color.FromArgb(250, 220, 30), Color.FromArgb(60, 190, 80), Color.FromArgb(40, 170, 230), Color.FromArgb(40, 70, 220),
        Color.FromArgb(150, 70, 210), Color.FromArgb(240, 100, 170), Color.FromArgb(130, 130, 130), Color.FromArgb(120, 75, 40) };

    // Divisore principale e stato del tasto Ctrl (cambia l'aspetto delle maniglie).
    private sealed class MainLayoutScope
    {
        public SplitContainer main;
        public bool lastCtrl;
        public NiceVideoMaker editor;

        public void OnMainResize(object s, EventArgs e)
        {
            // Keeps the lower pane about 322 px tall and the upper one at least 200 px.
            // SplitterDistance throws when the value breaks the panel minimums, for example while
            // the window is tiny, and that case is ignored.
            try { main.SplitterDistance = Math.Max(200, main.Height - 322); }
            catch { }
        }

        public void OnCtrlStateCheck(object s, EventArgs e)
        {
            bool ctrl = (Control.ModifierKeys & Keys.Control) != 0;
            if (ctrl != lastCtrl)
            {
                lastCtrl = ctrl;
                // Repaints only when the Ctrl state changes, and only with an overlay selected.
                if (editor.OverlaySel >= 0 && editor.OverlaySel < editor.OClips.Count) editor.preview.Invalidate();
            }
        }
    }

    private sealed class ButtonClickScope
    {
        public Action click;

        public void OnClick(object s, EventArgs e) { click(); }
    }

    // Barra del titolo: Esporta a destra, titolo nello spazio che resta.
    private sealed class HeaderScope
    {
        public Panel titlePanel;
        public NiceVideoMaker owner;

        public void LayoutTitle(object s, EventArgs e)
        {
            owner.exportBtn.Left = titlePanel.ClientSize.Width - owner.exportBtn.Width - 16;
            int room = owner.exportBtn.Left - owner.titleLbl.Left - 12;
            owner.titleLbl.Width = Math.Max(0, Math.Min(400, room));
            // The title is hidden when less than 40 px remain. Its width is capped at 400.
            owner.titleLbl.Visible = room >= 40;
        }
    }

    // Barra di stato: testo a destra, poi Annulla e la barra di avanzamento.
    private sealed class StatusLayout
    {
        public Panel statusPanel;
        public NiceVideoMaker owner;

        public void LayoutStatus(object s, EventArgs e)
        {
            owner.statusRight.Left = statusPanel.ClientSize.Width - owner.statusRight.Width - 12;
            owner.cancelBtn.Left = owner.statusRight.Left - 80;
            owner.progress.Left = owner.cancelBtn.Left - owner.progress.Width - 8;
        }
    }

    private sealed class TransportContext
    {
        public Button bStart, bPrev, bNext, bEnd;
        public Action layoutTransport;
        public NiceVideoMaker owner;

        // Riallinea tempo, pulsanti di trasporto e barra eq alla larghezza del pannello
        public void LayoutTransport()
        {
            int w = owner.transport.ClientSize.Width;
            if (w < 50) return;                      // durante la creazione il pannello è {0,0}
            owner.seekBar.Width = Math.Max(100, w - 12);
            int bigW = 54, gapB = 6;
            // Width of the transport cluster: four small buttons, Play (54) and four gaps of 6.
            // With 40 px buttons that is 4×40+54+24 = 238; at the 34 px minimum it is 214.
            Func<int, int> rowW = bw => 4 * bw + bigW + 4 * gapB;
            const int brightBarW = 190;                                     // larghezza barra eq
            // tre tentativi: normale → tempo compatto → senza pulsante A ⇄ B
            bool compact = false, showZoom = true;
            int maxBtnW = 40;
            int tw = 0, zw = 64;
            int leftEdge = 0, btnW = maxBtnW, usedBright = brightBarW;
            string txt = "";
            // Each attempt first shrinks the eq bar in 10 px steps down to 90, then drops it. Next
            // it shrinks the buttons from 40 to 34 in 2 px steps. A failed first attempt switches
            // to compact time; a failed second one also hides A ⇄ B. The third result is used even
            // if it still does not fit.
            for (int att = 0; att < 3; att++)
            {
                txt = compact ? FfmpegRunner.FormatTimecode(owner.Playhead) : FfmpegRunner.FormatTimecode(owner.Playhead) + "  /  " + FfmpegRunner.FormatTimecode(owner.Total);
                tw = TextRenderer.MeasureText(txt, owner.timeLbl.Font,
                    new Size(1000, 30), TextFormatFlags.NoPadding).Width + 8;
                zw = showZoom ? 64 : 0;
                leftEdge = 10 + tw + 12;
                // Right-side space for A ⇄ B and the eq bar, with an 8 px gap only when both show.
                // For example, 64 + 8 + 190 = 262.
                Func<int, int> rightW = b => zw + (b > 0 ? (zw > 0 ? 8 : 0) + b : 0);   // ingombro barra eq + pulsante A ⇄ B
                Func<int, int> availW = b => w - 10 - rightW(b) - leftEdge - 12;
                // larghezza pulsanti: ampio se c'è spazio, altrimenti solo il minimo
                usedBright = brightBarW;
                while (usedBright > 90 && availW(usedBright) < rowW(34)) usedBright -= 10;
                if (availW(usedBright) < rowW(34)) usedBright = 0;      // niente barra eq se non ce la si fa
                btnW = maxBtnW;
                while (btnW > 34 && availW(usedBright) < rowW(btnW)) btnW -= 2;
                if (availW(usedBright) >= rowW(btnW)) break;
                if (att == 0) compact = true; else showZoom = false;
            }
            owner.timeCompact = compact;
            owner.timeLbl.Text = txt;
            owner.timeLbl.Left = 10; owner.timeLbl.Width = tw;
            bool shown = usedBright > 0;                       // mostra la barra eq
            owner.brightBar.Visible = shown;
            // The label and Reset show only at 150 px or more. The label leaves 26 px at the right
            // for the 22 px Reset button.
            owner.brightLbl.Visible = shown && usedBright >= 150;    // nei due estremi stretti resta solo la barra
            owner.brightReset.Visible = shown && usedBright >= 150;
            owner.viewZoomBtn.Visible = showZoom;
            // ingombro A ⇄ B + barra eq + Reimposta a DESTRA (in quest'ordine).
            int rightReserve = zw + (shown ? (zw > 0 ? 8 : 0) + usedBright : 0);
            owner.viewZoomBtn.Width = 64;
            owner.viewZoomBtn.Left = owner.transport.ClientSize.Width - 10 - rightReserve;
            if (shown)
            {
                owner.brightBar.Width = usedBright;
                owner.brightBar.Left = owner.transport.ClientSize.Width - 10 - usedBright;
                owner.brightLbl.Width = usedBright - 26;
                owner.brightLbl.Left = owner.transport.ClientSize.Width - 10 - usedBright;
                owner.brightReset.Left = owner.transport.ClientSize.Width - 10 - 22;
            }
            int leftMin = 10 + tw + 12;														 // bordo sx del tempo
            int rightMax = (showZoom ? owner.viewZoomBtn.Left : owner.transport.ClientSize.Width - 10 - rightReserve)
                           - 12;                                                             // free space to the left of barra eq
            // barra eq = all'estrema DESTRA, pulsante A ⇄ B proprio accanto.
            if (!(showZoom || !shown)) rightMax = owner.brightBar.Left - 12;
            else if (!showZoom) rightMax = owner.transport.ClientSize.Width - 10;
            // pulsanti di trasporto CENTRATI nello spazio libero tra le etichette e i
            // controlli viste (ppiù vicini ai rispettivi dati).
            int cluster = rowW(btnW);
            // The cluster is centred on the whole panel width, then pushed left if it passes
            // rightMax. The time label's edge (leftMin) wins when both limits cannot be met.
            int bx = Math.Max(leftMin, (owner.transport.ClientSize.Width - cluster) / 2);
            if (bx + cluster > rightMax) bx = Math.Max(leftMin, rightMax - cluster);
            bStart.Width = bPrev.Width = bNext.Width = bEnd.Width = btnW;
            owner.playBtn.Width = bigW;
            bStart.Left = bx;
            bPrev.Left = bStart.Left + btnW + gapB;
            owner.playBtn.Left = bPrev.Left + btnW + gapB;
            bNext.Left = owner.playBtn.Left + bigW + gapB;
            bEnd.Left = bNext.Left + btnW + gapB;
        }

        public void OnLayoutRequested(object s, EventArgs e) { layoutTransport(); }
    }

    // Barra sotto la timeline: Adatta a destra, poi zoom, etichetta e suggerimento.
    private sealed class TimelineBarState
    {
        public Panel p;
        public Label hintLbl;
        public Label zl;
        public Button fit;
        public NiceVideoMaker owner;

        public void LayoutZoomBar(object s, EventArgs e)
        {
            int w = p.ClientSize.Width;
            fit.Left = w - 72;
            owner.zoomBar.Left = fit.Left - 160;
            zl.Left = owner.zoomBar.Left - 44;
            hintLbl.Width = Math.Max(0, zl.Left - hintLbl.Left - 10);
        }
    }

    // ---------------- INSEGUI IL VIDEO ----------------
    // Analizza il movimento del video e fa seguire il video al sovrapposizione selezionato,
    // togliendo le sue chiavi di movimento.
    async void FollowVideoClicked()
    {
        if (Busy || OverlaySel < 0 || OverlaySel >= OClips.Count) return;
        OClip oc = OClips[OverlaySel];
        // The analysis runs on copies of the clips and overlay and on the playhead taken now, so
        // the worker thread never reads the live lists.
        List<Clip> cl = Clips.Select(c => c.Copy()).ToList();
        OClip work = oc.Copy(); double rt = Playhead;
        SetBusy(true);
        FfmpegRunner.ResetCancel(); SetStatus("Analisi del movimento del video...");
        string err = null;
        try { err = await Task.Run(() => OvTrack.Run(cl, work, rt, () => FfmpegRunner.Cancelled, f => SetProgress(f))); }
        catch (Exception e) { err = e.Message.Split('\n')[0]; }
        finally { SetBusy(false); }
        if (err != null) { SetStatus(err); MessageBox.Show(this, err, "Nice Video Maker", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The overlay may have been deleted during the analysis.
        if (!OClips.Contains(oc)) return;
        // The snapshot is taken before any change, so Commit records a single undo step.
        string pre = Snap();
        oc.Ref = work.Ref; oc.Track = work.Track;
        oc.Follow = true;
        ClearMotionKeys(oc);
        Commit(pre);
        RefreshKeyPanel(); UpdateTitle(); UpdateOvInspector(); timeline.Invalidate(); preview.Invalidate();
        SetStatus("Inseguimento completato: l'immagine ora segue il video.");
    }

    // Istantanea del video CON gli effetti del clip, ma SENZA il suo zoom:
    // l'utente lo disegna sopra per indicare dove deve arrivare l'ingrandimento.
    async void ZoomThumb(Clip c)
    {
        // Uses the source time under the playhead only when the playhead is on this clip;
        // otherwise it uses the clip's start.
        if (!Locate(Playhead, out int idx, out double src) || Clips[idx] != c) src = c.From;
        Clip full = c.Copy(); full.Zoom = 1;
        string file = c.File;
        Media fr = FfmpegRunner.Cached(Clips[0].File);
        int H = 240;
        // Height is fixed at 240 and width follows the first clip's aspect ratio. For example,
        // 1920×1080 gives 426.67, rounded to 427. Unknown size falls back to 426.
        int W = fr != null && fr.Width > 0 && fr.Height > 0 ? (int)Math.Round(H * (double)fr.Width / fr.Height) : 426;
        // Adds 1 to an odd width so the width is always even; 427 becomes 428.
        W += W % 2;
        try
        {
            Bitmap bm = await Task.Run(() => FfmpegRunner.FrameFx(file, src, W, H, full));
            // The frame is kept only if panning or zoom display is still active; otherwise it is
            // disposed.
            if ((panning || zoomShow) && bm != null)
            {
                // The new bitmap is installed before the old one is disposed.
                Bitmap old = panThumb; panThumb = bm; old?.Dispose(); preview.Invalidate();
            }
            else bm?.Dispose();
        }
        catch { }
    }

    // Forma d'onda di un file, calcolata in background.
    private sealed class WaveLoader
    {
        public NiceVideoMaker owner;
        public string f;

        public void LoadWaveform()
        {
            // At most two waveform or strip extractions run at once. The slot is released in
            // finally even when extraction throws. A failure still stores an empty Wave.
            gate.Wait();
            Wave wave;
            try
            {
                try { wave = FfmpegRunner.MakeWave(f); }
                catch { wave = new Wave(); }
            }
            finally { gate.Release(); }
            // The cache is written from a background thread, hence the lock.
            lock (owner.cacheLock) owner.waves[f] = wave;
            owner.Redraw();
        }
    }

    // Striscia di miniature di un file, calcolata in background.
    private sealed class StripLoader
    {
        public NiceVideoMaker owner;
        public string f;

        public void LoadStrip()
        {
            gate.Wait();
            Strip strip;
            try
            {
                try { strip = FfmpegRunner.MakeStrip(f, FfmpegRunner.Info(f).Duration); }
                catch { strip = new Strip(); }
            }
            finally { gate.Release(); }
            lock (owner.cacheLock) owner.strips[f] = strip;
            owner.Redraw();
        }
    }

    // ---------------- MODIFICHE ----------------
    private sealed class ClipAppender
    {
        public List<OClip> list;
        public NiceVideoMaker owner;

        public void AppendClips()
        {
            owner.OClips.AddRange(list);
            // Selects the last appended overlay and clears the video and audio selections.
            owner.OverlaySel = owner.OClips.Count - 1;
            owner.AudioSel = -1;
            owner.Sel = -1;
        }
    }

    private sealed class ClipModeSetter
    {
        public int mi;
        public NiceVideoMaker owner;

        public void ApplyMode() { owner.OClips[owner.OverlaySel].Mode = mi; }
    }

    // Valori dell'inspector del sovrapposizione: si applicano solo quelli cambiati.
    private sealed class KeyframeApplier
    {
        public OClip o;
        public double fiv, fov, st, du, x, y, r;
        public NiceVideoMaker owner;

        public void ApplyKeyframe()
        {
            // Values are compared with the rounded displayed value, so untouched fields never
            // overwrite full precision. Changing the start drops motion tracking. The working copy
            // is taken at the timing the fields were filled for, before a new start or length.
            OClip w = owner.OvWork(o); bool kch = false;
            if (Math.Abs(Math.Round(o.Start, 2) - st) > 1e-9)
            {
                if (o.HasTrack) DropTrack(o);
                o.Start = Math.Max(0, st);
            }
            if (Math.Abs(Math.Round(o.Duration, 2) - du) > 1e-9) o.Duration = Math.Max(0.1, du);
            // Position is compared in percent with one decimal. The keyframe is stored only when
            // position or rotation actually changed.
            if (Math.Abs(Math.Round(w.CenterX * 100, 1) - x * 100) > 1e-9) { w.CenterX = x; kch = true; }
            if (Math.Abs(Math.Round(w.CenterY * 100, 1) - y * 100) > 1e-9) { w.CenterY = y; kch = true; }
            if (Math.Abs(Math.Round(w.Rot, 1) - r) > 1e-9) { w.Rot = r; kch = true; }
            if (kch) owner.OvStore(o, w);
            if (Math.Abs(Math.Round(o.FadeIn, 2) - fiv) > 1e-9) o.FadeIn = Math.Max(0, fiv);
            if (Math.Abs(Math.Round(o.FadeOut, 2) - fov) > 1e-9) o.FadeOut = Math.Max(0, fov);
        }
    }

    // Sposta un clip nella posizione di inserimento e lo seleziona.
    private sealed class ClipMover
    {
        public NiceVideoMaker owner;
        public int from;
        public int ins;

        public void MoveClip2()
        {
            Clip c = owner.Clips[from];
            owner.Clips.RemoveAt(from);
            // Removal shifts later indices down by one. For example, from 1 and ins 4 inserts at
            // 3.
            int at = ins > from ? ins - 1 : ins;
            owner.Clips.Insert(at, c);
            owner.Sel = at;
        }
    }

    // Divide un clip nel punto src: la seconda metà non eredita le dissolvenze di bordo.
    private sealed class ClipSplitter
    {
        public int idx;
        public double src;
        public Clip c;
        public NiceVideoMaker owner;

        public void SplitClip()
        {
            // src is source time: the left part ends and the right part begins there. Fades and
            // the transition at the cut are cleared on both sides.
            Clip right = c.Copy();
            right.From = src;
            c.To = src;
            right.VFadeIn = 0;
            right.AFadeIn = 0;
            right.TransIn = 0;
            c.VFadeOut = 0;
            c.AFadeOut = 0;
            owner.Clips.Insert(idx + 1, right);
            owner.Sel = idx + 1;
        }
    }

    private sealed class CenterZoomState
    {
        public Clip c;

        public void CenterClip()
        {
            c.PosX = 0.5;
            c.PosY = 0.5;
        }
    }

    private sealed partial class ClipHolder
    {
        public Clip TargetClip;
        public NiceVideoMaker Owner;
    }

    // ---------------- VELOCITÀ DEL CLIP ----------------
    public async void SpeedClicked()
    {
        if (Busy || Sel < 0 || Sel >= Clips.Count) return;
        Clip c = Clips[Sel];
        // Clips with separate audio are refused, so video and audio always change speed together.
        if (c.NoAudio) { MessageBox.Show(this, "Il clip ha l'audio separato (corsia AUDIO 2): ripristina prima l'audio nel clip, così video e audio cambiano velocità insieme.", "Nice Video Maker", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        double cur = c.Sped ? c.Speed : 1.0;
        double newSpeed;
        using (var dlg = new SpeedDialog(cur, c.Sped))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            newSpeed = dlg.Value;
        }
        // File e intervallo da cui nasce il clip (così il cambio di velocità è annullabile)
        string srcFile = c.Sped ? c.SpeedSrc : c.File;
        // Maps the clip's range back to the original source. Output time t of a sped file
        // corresponds to source time SpeedFrom + t × Speed. For example, SpeedFrom 10, From 2 and
        // Speed 2 give source second 14. This lets a repeat speed change or a reset always start
        // from the original file.
        double srcFrom = c.Sped ? c.SpeedFrom + c.From * c.Speed : c.From;
        double srcTo = c.Sped ? c.SpeedFrom + c.To * c.Speed : c.To;
        Clip target = c;
        // A speed within 0.001 of 1 counts as normal speed. It only restores the original file and
        // range; an unsped clip is left unchanged.
        if (Math.Abs(newSpeed - 1.0) < 1e-3)
        {
            if (!c.Sped) return;
            Edit(() =>
            {
                target.File = srcFile; target.From = srcFrom; target.To = srcTo;
                target.SpeedSrc = null; target.Speed = 1;
                target.SpeedFrom = 0;
                // The clip now points at a different file and timebase, so the audio range and
                // envelope are reset.
                target.AFrom = 0; target.AudioTo = 1e9; target.Envelope.Clear();
            });
            SetStatus("Velocità normale ripristinata.");
            return;
        }
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceVideoMaker", "speed");
        Directory.CreateDirectory(dir);
        string outp = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".mp4");
        string err = null;
        double newDur = 0;
        SetBusy(true); FfmpegRunner.ResetCancel();
        SetStatus("Cambio velocità del clip (×" + newSpeed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")...");
        try
        {
            await Task.Run(() => {
                // Progress is f divided by the expected output length. For example, a 20 s range
                // at ×2 gives 10 s, so f = 5 reports 0.5. The 0.01 floor avoids dividing by zero,
                // and Min keeps the value at or below 1.
                FfmpegRunner.MakeSpeed(srcFile, srcFrom, srcTo, newSpeed, outp, f => SetProgress(Math.Min(1.0, f / Math.Max(0.01, (srcTo - srcFrom) / newSpeed))));
                newDur = FfmpegRunner.Info(outp).Duration;
            });
        }
        catch (Exception e) { err = e.Message; }
        finally { SetBusy(false); }
        // A failed or cancelled conversion deletes any partial output. The message box appears
        // only for an error that was not a cancel.
        if (err != null || !File.Exists(outp))
        {
            bool cancelled = FfmpegRunner.Cancelled;
            try { File.Delete(outp); } catch { }
            if (!cancelled && err != null) MessageBox.Show(this, err, "Nice Video Maker", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus("Cambio velocità annullato."); return;
        }
        // The clip may have been removed while the conversion ran; then nothing is applied.
        if (!Clips.Contains(target)) return;
        Edit(() =>
        {
            target.SpeedSrc = srcFile;
            target.SpeedFrom = srcFrom;
            target.Speed = newSpeed; target.File = outp; target.From = 0; target.To = newDur;
            target.AFrom = 0; target.AudioTo = 1e9; target.Envelope.Clear();
        });
        SetStatus("Velocità ×" + newSpeed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " applicata: il clip ora dura " + FfmpegRunner.FormatTimecode(newDur) + ".");
    }
}
