/*
 * Builds the editor's right-hand inspector panel and the timeline toolbar, and keeps their
 * controls in step with whichever video, audio or overlay clip is selected. UpdateInspector copies
 * model values into the controls while uiSet is raised. The ValueChanged handlers do the reverse:
 * they write control values back into Clips or AClips and repaint, and they skip any change made
 * while uiSet is set. Slider drags are bracketed by Snap at DragStart and Commit at DragEnd.
 * Waveforms and thumbnail strips come from caches that return null on a miss and start one
 * background load per file, guarded by a key set under cacheLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

partial class NiceVideoMaker : Form
{
    /// <summary>
    /// Lays out the inspector from top to bottom, adding each row's height to y. Controls are
    /// stored in form fields so that UpdateInspector and the handlers can reach them. The handlers
    /// read Sel, AudioSel and uiSet when they fire, not when they are attached.
    /// </summary>
    Panel BuildInspector()
    {
        Panel p = new Panel { Dock = DockStyle.Right, Width = 280, BackColor = Theme.BackgroundDark, AutoScroll = true };
        int pad = 14, y = 10;
        p.Controls.Add(Lbl("CLIP SELEZIONATO", pad, y, 250, Theme.Dim, Theme.CaptionFontBold)); y += 24;
        clipName = Lbl("", pad, y, 252, Theme.Text, Theme.BodyFontBold); p.Controls.Add(clipName); y += 30;

        p.Controls.Add(Lbl("Inizio (s)", pad, y + 3, 70, Theme.Dim));
        // The Maximum of 99999 matches the upper clamp in Dec, so From and To values pushed from
        // the model stay within this box's range.
        numFrom = new NumericUpDown { Left = 100, Top = y, Width = 100, DecimalPlaces = 2, Maximum = 99999, Increment = 0.1M, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        p.Controls.Add(numFrom); y += 30;
        p.Controls.Add(Lbl("Fine (s)", pad, y + 3, 70, Theme.Dim));
        numTo = new NumericUpDown { Left = 100, Top = y, Width = 100, DecimalPlaces = 2, Maximum = 99999, Increment = 0.1M, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        p.Controls.Add(numTo); y += 30;
        p.Controls.Add(Lbl("Durata", pad, y, 70, Theme.Dim));
        durationLabel = Lbl("", 100, y, 150, Theme.Text); p.Controls.Add(durationLabel); y += 30;

        p.Controls.Add(Lbl("Volume clip", pad, y, 120, Theme.Dim));
        volClipLbl = Lbl("100%", 190, y, 76, Theme.Text);
        volClipLbl.TextAlign = ContentAlignment.MiddleRight;
        p.Controls.Add(volClipLbl);
        y += 22;
        // The slider value is a percentage: 0..200 becomes a Volume of 0.0..2.0 in the handler
        // below. Left is shifted by 6 and Width widened by 12, so the slider reaches 6 px past the
        // 252 px column on each side.
        volClip = new Slim { Min = 0, Max = 200, Default = 100, Left = pad - 6, Top = y, Width = 252 + 12, BackColor = Theme.BackgroundDark };
        p.Controls.Add(volClip); y += 32;

        // Shared factory for the five fade boxes, so all of them take 0..60 seconds in steps of
        // 0.1 with one decimal place.
        Func<int,int,NumericUpDown> mk = (nx, ny) => new NumericUpDown { Left = nx, Top = ny, Width = 84, DecimalPlaces = 1, Maximum = 60, Increment = 0.1M, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        p.Controls.Add(Lbl("Dissolvenza video:  entrata / uscita (s)", pad, y, 252, Theme.Dim)); y += 22;
        numVideoFadeIn = mk(pad, y); numVideoFadeOut = mk(pad + 94, y);
        p.Controls.AddRange(new Control[] { numVideoFadeIn, numVideoFadeOut }); y += 32;
        p.Controls.Add(Lbl("Dissolvenza audio:  entrata / uscita (s)", pad, y, 252, Theme.Dim)); y += 22;
        numAFi = mk(pad, y); numAFo = mk(pad + 94, y);
        p.Controls.AddRange(new Control[] { numAFi, numAFo }); y += 32;
        p.Controls.Add(Lbl("Dissolvenza con il clip precedente (s)", pad, y, 252, Theme.Dim)); y += 22;
        numTrans = mk(pad, y);
        p.Controls.Add(numTrans); y += 32;
        // The cross-fade box is wired here. The four fade boxes are wired further down, once the
        // buttons have been created, and all of them go through ApplyFx.
        numTrans.ValueChanged += (s, e) => ApplyFx();
        tips.SetToolTip(numTrans, "Durata della dissolvenza incrociata con il clip che precede (0 = nessuna). Resta centrata sul punto di taglio.");

        p.Controls.Add(Lbl("Ingrandimento (zoom)", pad, y, 150, Theme.Dim));
        zoomClipLbl = Lbl("100%", 190, y, 76, Theme.Text);
        zoomClipLbl.TextAlign = ContentAlignment.MiddleRight;
        zoomClipLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        p.Controls.Add(zoomClipLbl);
        y += 22;
        // The zoom slider runs from 100 to 400 percent, which becomes Clip.Zoom 1.0..4.0. It
        // cannot go below 100, so a clip can only be enlarged.
        zoomClip = new Slim { Min = 100, Max = 400, Default = 100, Left = pad - 6, Top = y, Width = 252 + 12, BackColor = Theme.BackgroundDark, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        p.Controls.Add(zoomClip); y += 30;
        p.Controls.Add(Lbl("Posizione X / Y (%)   50 = centro", pad, y, 252, Theme.Dim)); y += 22;
        // The position boxes hold whole percentages from 0 to 100, defaulting to 50.
        // UpdateInspector fills them as PosX or PosY times 100, so 0.5 shows as 50.
        Func<int,int,NumericUpDown> mkp = (nx, ny) => new NumericUpDown { Left = nx, Top = ny, Width = 70, DecimalPlaces = 0, Minimum = 0, Maximum = 100, Value = 50, Increment = 1, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        numPX = mkp(pad, y); numPY = mkp(pad + 80, y);
        bCenter = Btn("Centra", pad + 160, y - 1, 92, 26, Theme.BackgroundLight, () => CenterZoomPos(), "Riporta la posizione al centro (50 / 50)");
        p.Controls.AddRange(new Control[] { numPX, numPY, bCenter }); y += 36;
        numPX.ValueChanged += (s, e) => ApplyFx();
        numPY.ValueChanged += (s, e) => ApplyFx();
        tips.SetToolTip(numPX, "Quale parte del video mostrare, in orizzontale: 0 = sinistra, 50 = centro, 100 = destra");
        tips.SetToolTip(numPY, "Quale parte del video mostrare, in verticale: 0 = alto, 50 = centro, 100 = basso");
        zoomClip.DragStart += (s, e) => {
            // The snapshot is taken once at drag start and committed once at drag end, so a whole
            // drag is a single undo step. sliderBefore is shared with the volume slider.
            sliderBefore = Snap();
            // Zoom preview mode starts only with a valid video selection and no busy operation. If
            // the playhead lies outside [start, start + Dur) it moves to the clip start. For
            // example, a clip starting at 10 s with Dur 5 and the playhead at 20 s sends the
            // playhead to 10 s, so the preview shows a frame of the clip being zoomed.
            if (Sel >= 0 && Sel < Clips.Count && !Busy)
            {
                zoomShow = true;
                zoomIdx = Sel;
                double st = ClipStart(Sel);
                if (Playhead < st || Playhead >= st + Clips[Sel].Dur) SetPlayhead(st);
                ZoomThumb(Clips[Sel]);
            }
        };
        zoomClip.ValueChanged += (s, e) => {
            // Returns while uiSet is raised, so values pushed by UpdateInspector are not written
            // back as edits. It also returns when no video clip is selected.
            if (uiSet || Sel < 0 || Sel >= Clips.Count) return;
            PausePlayback();
            ShowFrameLayer();
            // Converts the percentage into a factor, for example 250 becomes 2.5.
            Clips[Sel].Zoom = zoomClip.Value / 100.0;
            zoomClipLbl.Text = zoomClip.Value + "%";
            timeline.Invalidate();
            RequestFrame();
            preview.Invalidate();
        };
        zoomClip.DragEnd += (s, e) => {
            // Commits the snapshot taken at DragStart and leaves zoom preview mode. panThumb is
            // disposed only when panning is false; while a pan is active it is kept.
            Commit(sliderBefore);
            UpdateTitle();
            zoomShow = false;
            if (!panning && panThumb != null) { panThumb.Dispose(); panThumb = null; }
            preview.Invalidate();
        };

        Button bResetAudio = Btn("Azzera audio (taglio, punti volume, fade)", pad, y, 252, 28, Theme.BackgroundLight, () => ResetAudioSel(), "Ripristina l'audio del clip: toglie tagli, punti di volume e dissolvenze");
        p.Controls.Add(bResetAudio); y += 36;
        bSpeed = Btn("Velocità del clip…", pad, y, 252, 30, Theme.BackgroundLight, () => SpeedClicked(), "Accelera o rallenta il clip (anche solo un tratto: prima dividilo con S). L'audio mantiene il tono");
        p.Controls.Add(bSpeed); y += 38;
        bDetach = Btn("Separa audio dal video", pad, y, 252, 30, Theme.AccentDark, () => ToggleDetach(), "Trasforma l'audio del clip in un clip indipendente (corsia AUDIO 2) che puoi spostare, tagliare ed eliminare da solo");
        p.Controls.Add(bDetach); y += 40;
        numVideoFadeIn.ValueChanged += (s, e) => ApplyFx();
        numVideoFadeOut.ValueChanged += (s, e) => ApplyFx();
        numAFi.ValueChanged += (s, e) => ApplyFx();
        numAFo.ValueChanged += (s, e) => ApplyFx();

        Button bSplit = Btn("✂  Dividi", pad, y, 124, 32, Theme.BackgroundLight, () => Split(), "Divide il clip nella posizione del cursore (S)", Theme.BodyFont);
        Button bDup = Btn("Duplica", pad + 130, y, 122, 32, Theme.BackgroundLight, () => DuplicateSel(), "Duplica il clip (Ctrl+D)"); y += 38;
        Button bDel = Btn("✕  Elimina", pad, y, 124, 32, Theme.BackgroundLight, () => DeleteSel(), "Elimina il clip selezionato (Canc)");
        bFrame = Btn("Fotogramma", pad + 130, y, 122, 32, Theme.BackgroundLight, () => SnapshotFrame(), "Salva il fotogramma corrente come immagine JPEG"); y += 48;
        p.Controls.AddRange(new Control[] { bSplit, bDup, bDel, bFrame });
        // UpdateInspector enables these controls whenever a video or an audio clip is selected. It
        // then narrows the video-only ones (video fades, zoom, position, detach, frame)
        // separately.
        clipCtrls = new Control[] { numFrom, numTo, volClip, numTrans, numVideoFadeIn, numVideoFadeOut, numAFi, numAFo, bResetAudio, bSpeed, bSplit, bDup, bDel, bFrame };

        // audio
        p.Controls.Add(new Panel { Left = pad, Top = y - 8, Width = 252, Height = 1, BackColor = Theme.Line });
        p.Controls.Add(Lbl("AUDIO 2 E AUDIO 3", pad, y, 250, Theme.Dim, Theme.CaptionFontBold)); y += 26;
        Button bAdd = Btn("Aggiungi audio...", pad, y, 124, 30, Theme.BackgroundLight, () => PickAudio(), "Aggiunge uno o piu' file audio nella corsia AUDIO 3 (alla posizione del cursore)");
        Button bLane = Btn("Sposta in Audio 2/3", pad + 130, y, 122, 30, Theme.BackgroundLight, () => ToggleLane(), "Sposta il clip audio selezionato nell'altra corsia (si puo' anche trascinare in verticale)"); y += 38;
        p.Controls.AddRange(new Control[] { bAdd, bLane });
        p.Controls.Add(Lbl("Clip audio: trascina per spostare, bordi per tagliare, S = dividi, Ctrl+D duplica, Ctrl+C / Ctrl+V copia e incolla.",
            pad, y, 252, Theme.Dim, Theme.CaptionFont));

        // Anchoring to the left and right edges lets these controls stretch when the panel is
        // resized.
        foreach (Control c in new Control[] { clipName, volClip, bResetAudio, bSpeed, bDetach }) c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        volClipLbl.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        numFrom.ValueChanged += (s, e) => ApplyRange();
        numTo.ValueChanged += (s, e) => ApplyRange();
        // The volume slider uses the same sliderBefore snapshot field as the zoom slider, so a
        // volume drag is also committed as a single step at DragEnd.
        volClip.DragStart += (s, e) => sliderBefore = Snap();
        volClip.ValueChanged += (s, e) =>
        {
            if (uiSet) return;
            // An audio selection takes precedence over a video one. When AudioSel is valid, the
            // value goes to AClips (for example 80 becomes 0.8) and the handler returns without
            // touching Clips.
            if (AudioSel >= 0 && AudioSel < AClips.Count)
            {
                PausePlayback();
                AClips[AudioSel].Volume = volClip.Value / 100.0;
                volClipLbl.Text = volClip.Value + "%";
                timeline.Invalidate();
                return;
            }
            if (Sel < 0 || Sel >= Clips.Count) return;
            PausePlayback();
            Clips[Sel].Volume = volClip.Value / 100.0;
            volClipLbl.Text = volClip.Value + "%";
            timeline.Invalidate();
        };
        volClip.DragEnd += (s, e) => { Commit(sliderBefore); UpdateTitle(); };
        return p;
    }

    Panel BuildTlBar()
    {
        // Builds the timeline toolbar. The left-hand buttons have fixed positions, while the zoom
        // group is placed from the right edge by the Resize handler.
        Panel p = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.BackgroundMid };
        bLib = Btn("▤  Libreria Media", 8, 5, 120, 28, Theme.BackgroundLight, () => ToggleLibrary(), "Apre o chiude la libreria media accanto alla timeline");
        bImg = Btn("＋  Immagine", 136, 5, 112, 28, Theme.BackgroundLight, () => PickOverlayImage(), "Aggiunge un'immagine (PNG trasparente) sopra il video, nel punto del cursore");
        Button bDraw = Btn("✎  Disegno", 256, 5, 100, 28, Theme.BackgroundLight, () => NewPaintLayer(), "Crea un disegno: un'immagine trasparente su cui dipingere con il pennello direttamente sopra il video");
        Button bSplit = Btn("✂  Dividi", 360, 5, 90, 28, Theme.BackgroundLight, () => Split(), "Divide il clip nella posizione del cursore (S)");
        Button bDel = Btn("✕  Elimina", 456, 5, 90, 28, Theme.BackgroundLight, () => DeleteSel(), "Elimina il clip selezionato (Canc)");
        Button bUndo = Btn("↶  Annulla", 552, 5, 90, 28, Theme.BackgroundLight, () => Undo(), "Annulla (Ctrl+Z)");
        Button bRedo = Btn("↷  Ripeti", 648, 5, 80, 28, Theme.BackgroundLight, () => Redo(), "Ripeti (Ctrl+Y)");
        Label tlHint = new Label { Left = 744, Top = 10, Width = 400, Height = 18, ForeColor = Theme.Dim, Font = Theme.CaptionFont, Text = "Clip: trascina / bordi = taglia   •   Audio: linea = volume   •   S = dividi" };

        // zoom preciso a destra (cursore + Adatta)
        Label zoomLbl = new Label { Text = "Zoom", Width = 40, Top = 10, Height = 18, ForeColor = Theme.Dim, Font = Theme.CaptionFont };
        zoomBar = new Slim { Min = 0, Max = 100, Default = -1, Width = 150, Top = 8, BackColor = Theme.BackgroundMid };
        zoomBar.ValueChanged += (s, e) => {
            if (uiSet) return;
            // Maps the slider logarithmically to pixels per second as 4 · 200^(v/100): 0 gives 4,
            // 50 gives about 56.6 and 100 gives 800. The zoom is anchored at the middle of the
            // timeline.
            timeline.SetZoom(4.0 * Math.Pow(200.0, zoomBar.Value / 100.0), timeline.Width / 2);
        };
        Button bFit = Btn("Adatta", 0, 5, 64, 28, Theme.BackgroundLight, () => timeline.FitZoom(1.0), "Adatta la timeline alla finestra");
        p.Controls.AddRange(new Control[] { bLib, bImg, bDraw, bSplit, bDel, bUndo, bRedo, tlHint, zoomLbl, zoomBar, bFit });

        // Right-aligns Adatta, the slider and its label on every resize. For example, a client
        // width of 1200 gives bFit.Left 1128, zoomBar.Left 970 and zoomLbl.Left 926. The hint
        // width would then be 926 − 772 = 154, which is raised to the minimum of 200.
        p.Resize += (s, e) => {
            int x = p.ClientSize.Width - 8 - bFit.Width;
            bFit.Left = x;
            zoomBar.Left = x - 8 - zoomBar.Width;
            zoomLbl.Left = zoomBar.Left - zoomLbl.Width - 4;
            tlHint.Width = Math.Max(200, zoomLbl.Left - 772);
        };
        return p;
    }

    /// <summary>
    /// Inverse of the slider mapping: v = round(log(pps / 4) / log 200 · 100), so 800 px/s gives
    /// 100 and 4 px/s gives 0. uiSet is raised so that zoomBar's handler does not call SetZoom
    /// back.
    /// </summary>
    public void ZoomChanged()
    {
        if (zoomBar == null) return;
        uiSet = true;
        zoomBar.SetSilently((int)Math.Round(Math.Log(timeline.PixelsPerSecond / 4.0) / Math.Log(200.0) * 100.0));
        uiSet = false;
    }

    // ————— utilità UI —————
    void SetStatus(string s)
    {
        // When called from a background thread, it re-posts itself to the UI thread with
        // BeginInvoke. Only the UI thread touches statusLbl.
        if (InvokeRequired) BeginInvoke(new Action<string>(SetStatus), s);
        else statusLbl.Text = s;
    }

    void Error(string s)
    {
        // The status bar shows only the first line of the message, while the dialog shows the
        // whole text.
        SetStatus("Errore: " + s.Split('\n')[0]);
        MessageBox.Show(this, s, "Nice Video Maker", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    void UpdateTitle()
    {
        string name = projectPath == null ? "Nuovo progetto" : Path.GetFileNameWithoutExtension(projectPath);
        // The leading bullet marks unsaved changes, both in the window caption and in titleLbl
        // when it exists.
        Text = (dirty ? "• " : "") + name + " - Nice Video Maker";
        if (titleLbl != null) titleLbl.Text = (dirty ? "• " : "") + name;
    }

    void UpdateTime()
    {
        // Compact mode shows only the playhead time. Otherwise it shows the playhead and the total
        // duration.
        timeLbl.Text = timeCompact ? FfmpegRunner.FormatTimecode(Playhead) : (FfmpegRunner.FormatTimecode(Playhead) + "  /  " + FfmpegRunner.FormatTimecode(Total));
        uiSet = true;
        // The seek bar uses a 0..1000 scale, so a playhead at 30 s of a 120 s total gives 250. A
        // Total of zero maps to 0 instead of dividing by zero.
        seekBar.SetSilently(Total > 0 ? (int)(Playhead / Total * 1000) : 0);
        uiSet = false;
    }

    void UpdateAll()
    {
        // Refreshes every view that depends on the clip list. When the list is empty it shows the
        // help hint and clears the video layer.
        UpdateInspector();
        UpdateTime();
        UpdateTitle();
        LayoutViewer();
        hint.Visible = Clips.Count == 0;
        // Senza clip spegni il livello video, così resta visibile il testo di aiuto.
        if (Clips.Count == 0) ShowFrameBitmap(null);
        statusRight.Text = Clips.Count + " clip  •  durata " + FfmpegRunner.FormatTimecode(Total);
        timeline.ClampScroll();
        timeline.Invalidate();
    }

    void UpdateInspector()
    {
        // An overlay selection takes precedence over video and audio. In that case
        // UpdateOvInspector does the work and this method returns before touching uiSet.
        bool ov = OverlaySel >= 0 && OverlaySel < OClips.Count;
        // esci dalla modalità disegno se l'elemento non è più un disegno
        if (paintMode && (!ov || !IsPaintFile(OClips[OverlaySel].File)))
        {
            paintMode = false; painting = false; pAdjust = false;
            preview.Capture = false; preview.Cursor = Cursors.Default;
            PaintLeave();
        }
        // The inspector panels are swapped only once the overlay inspector has been built.
        if (inspectorOv != null)
        {
            inspectorOv.Visible = ov && !paintMode;
            paintPanel.Visible = ov && paintMode;
            inspector.Visible = !ov;
        }
        if (keyPanel != null && !ov) keyPanel.Visible = false;   // strumento chiave legato all'immagine selezionata
        if (ov) { UpdateOvInspector(); return; }
        uiSet = true;
        // hasVid requires AudioSel < 0, so an audio selection wins when both indices are set. This
        // matches the order in the volume handler.
        bool hasVid = AudioSel < 0 && Sel >= 0 && Sel < Clips.Count;
        bool hasAud = AudioSel >= 0 && AudioSel < AClips.Count;
        foreach (Control c in clipCtrls) c.Enabled = hasVid || hasAud;
        numVideoFadeIn.Enabled = numVideoFadeOut.Enabled = bFrame.Enabled = bDetach.Enabled = zoomClip.Enabled = numPX.Enabled = numPY.Enabled = bCenter.Enabled = hasVid;
        // A cross-fade needs a preceding clip, so the box stays disabled for the first clip (Sel
        // 0).
        numTrans.Enabled = hasVid && Sel > 0;
        bDetach.Text = "Separa audio dal video";
        if (hasVid)
        {
            Clip c = Clips[Sel];
            // The speed uses invariant culture with "0.##", so 1.5 shows as ×1.5 with a period in
            // every locale and 2 shows as ×2.
            clipName.Text = (Sel + 1) + ".  " + Path.GetFileName(c.File) + (c.NoAudio ? "  (audio separato)" : "") + (c.Sped ? "  (velocità ×" + c.Speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")" : "");
            numFrom.Value = Dec(c.From);
            numTo.Value = Dec(c.To);
            durationLabel.Text = FfmpegRunner.FormatTimecode(c.Dur);
            volClip.SetSilently((int)Math.Round(c.Volume * 100));
            volClipLbl.Text = volClip.Value + "%";
            numVideoFadeIn.Value = Dec(c.VFadeIn);
            numVideoFadeOut.Value = Dec(c.VFadeOut);
            numAFi.Value = Dec(c.AFadeIn);
            numAFo.Value = Dec(c.AFadeOut);
            numTrans.Value = Dec(c.TransIn);
            zoomClip.SetSilently((int)Math.Round(c.Zoom * 100));
            zoomClipLbl.Text = zoomClip.Value + "%";
            numPX.Value = (decimal)Math.Round(c.PosX * 100);
            numPY.Value = (decimal)Math.Round(c.PosY * 100);
            // A clip whose audio was separated has its audio fades and volume disabled, and the
            // detach button switches to restoring the audio.
            numAFi.Enabled = numAFo.Enabled = volClip.Enabled = !c.NoAudio;
            if (c.NoAudio) bDetach.Text = "Ripristina audio nel clip";
        }
        else if (hasAud)
        {
            AClip a = AClips[AudioSel];
            clipName.Text = "Audio " + a.Lane + ":  " + Path.GetFileName(a.File);
            numFrom.Value = Dec(a.From);
            numTo.Value = Dec(a.To);
            durationLabel.Text = FfmpegRunner.FormatTimecode(a.Dur);
            volClip.SetSilently((int)Math.Round(a.Volume * 100));
            volClipLbl.Text = volClip.Value + "%";
            // Audio clips have no zoom or position, so neutral values are shown and the zoom label
            // is left blank.
            zoomClip.SetSilently(100);
            zoomClipLbl.Text = "";
            numPX.Value = 50;
            numPY.Value = 50;
            numVideoFadeIn.Value = 0; numVideoFadeOut.Value = 0; numTrans.Value = 0;
            numAFi.Value = Dec(a.FadeIn);
            numAFo.Value = Dec(a.FadeOut);
        }
        else
        {
            clipName.Text = "Nessun clip selezionato";
            numFrom.Value = 0;
            numTo.Value = 0;
            durationLabel.Text = "--";
            volClip.SetSilently(100);
            volClipLbl.Text = "";
            numVideoFadeIn.Value = 0; numVideoFadeOut.Value = 0; numTrans.Value = 0; numAFi.Value = 0; numAFo.Value = 0;
            zoomClip.SetSilently(100);
            zoomClipLbl.Text = ""; numPX.Value = 50; numPY.Value = 50;
        }
        uiSet = false;
    }

    /// <summary>
    /// Clamps a model value to 0..99999 before it goes into a NumericUpDown. A negative value such
    /// as −0.3 becomes 0.
    /// </summary>
    static decimal Dec(double n) { return (decimal)Math.Max(0, Math.Min(99999, n)); }


    /// <summary>
    /// While busy, it disables the inspector, the media pool, the toolbar, the transport and every
    /// header button, export included. The cancel button and progress bar are shown only while
    /// busy. The progress bar is reset to 0 both when work starts and when it ends.
    /// </summary>
    void SetBusy(bool b)
    {
        Busy = b;
        inspectorHost.Enabled = !b;
        pool.Enabled = !b;
        tlBar.Enabled = !b;
        transport.Enabled = !b;
        exportBtn.Enabled = !b;
        foreach (Control c in header.Controls) if (c is Button && c != exportBtn) c.Enabled = !b;
        cancelBtn.Visible = b;
        progress.Visible = b;
        progress.Value = 0;
    }

    // ————— cache file / generazione lockless —————
    void Redraw()
    {
        // Can be called from any thread. It posts the invalidation to the UI thread, but only when
        // the form has a handle and is not disposed, because BeginInvoke cannot be used otherwise.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => { if (timeline != null) timeline.Invalidate(); }));
    }

    /// <summary>
    /// Returns the cached waveform, or null on a miss. The first miss for a file adds "w|" + f to
    /// loading and starts a WaveLoader. Later misses find the key already present and return null
    /// without starting another load, so callers must accept null and ask again later.
    /// </summary>
    public Wave GetWave(string f)
    {
        Wave w;
        lock (cacheLock)
        {
            if (waves.TryGetValue(f, out w)) return w;
            if (!loading.Add("w|" + f)) return null;
        }
        // The task is started after the lock is released, so cacheLock is not held while work is
        // scheduled.
        Task.Run(new WaveLoader { owner = this, f = f }.LoadWaveform);
        return null;
    }

    /// <summary>
    /// Same scheme as GetWave for thumbnail strips. The "s|" prefix keeps a strip load distinct
    /// from a waveform load of the same file.
    /// </summary>
    public Strip GetStrip(string f)
    {
        Strip s;
        lock (cacheLock)
        {
            if (strips.TryGetValue(f, out s)) return s;
            if (!loading.Add("s|" + f)) return null;
        }
        Task.Run(new StripLoader { owner = this, f = f }.LoadStrip);
        return null;
    }

    /// <summary>
    /// Serializes the current video, audio and overlay clip lists into the project text.
    /// </summary>
    string Serialize() { return SerializeProject(Clips, AClips, OClips, null, 1.0); }
}
