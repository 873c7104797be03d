/*
 * Holds the program's entry point and the painting part of the editor form. Main first checks for
 * four command-line modes: a self-test of the corner-editing algebra, headless tracking, a clip
 * dump and a headless render. Each of these writes a file and returns an exit code. With none of
 * them, Main starts the single-instance window behind a splash screen. Paint layers are overlay
 * clips whose file is a PNG named "disegno_*.png". They are created blank, rewritten through a
 * temporary file, and moved next to the project after a save. EnterPaint and ExitPaint switch
 * paint mode for the selected overlay. The paint panel's controls stay in step with pColor, pSize,
 * pHard and pOpac through PaintPanelSync, and the pSyncing flag stops their change events from
 * feeding back into it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

partial class NiceVideoMaker : Form
{
    [STAThread]
    static int Main(string[] args)
    {
        // Self-test mode: args[1] is the report file and args[2] is an image. The test moves one
        // corner of the box and then measures how far each corner of the result lies from where it
        // should be. It returns 0 whatever errors it finds.
        if (args.Length >= 3 && args[0] == "--selftest-warp")
        {
            // Verifica offline dell'algebra del riquadro.
            var rep = new System.Text.StringBuilder();
            // Largest corner error over all cases, reported on the last line.
            double worst = 0;
            int W = 1280, H = 720;
            // Untracked cases: 4 rotations times 4 corners gives 16 cases, each moving the chosen
            // corner by +60, -40 pixels.
            foreach (double rot in new double[] { -10, 25, 90, 180 })
                foreach (int corner in new int[] { 0, 1, 2, 3 })
                {
                    // senza inseguimento (immagine ferma)
                    var o = new OClip {File = args[2], CenterX = 0.5, CenterY = 0.55, Scale = 0.3, Rot = rot};
                    // Quad before the edit, which gives the expected positions of the three
                    // corners that should not move.
                    var q0 = ImageWarper.RefQuad(o, W, H);
                    var ptA = new System.Drawing.PointF(q0[corner].X + 60, q0[corner].Y - 40);
                    ImageWarper.SetCornerFromPoint(o, corner, ptA, W, H);
                    var q1 = ImageWarper.RefQuad(o, W, H);
                    double errA = 0;
                    for (int c = 0; c < 4; c++)
                    {
                        // The expected position is the target point for the edited corner and the
                        // old position for every other corner. The error is the largest Euclidean
                        // distance.
                        double dx = q1[c].X - (c == corner?ptA.X:q0[c].X), dy = q1[c].Y - (c == corner?ptA.Y:q0[c].Y);
                        errA = Math.Max(errA, Math.Sqrt(dx*dx+dy*dy));
                    }
                    rep.AppendLine("senza inseguimento: rot " + rot + " angolo " + corner + " errore max " + errA.ToString("0.0000") + " px");
                    worst = Math.Max(worst, errA);
                }
            // in inseguimento (riquadro fermo sulla scena)
            for (int mode = 0; mode < 3; mode++)
                foreach (int corner in new int[] { 0, 1, 2, 3 })
                {
                    // Tracked cases: 3 modes times 4 corners, with a 15-degree rotation and Follow
                    // switched on.
                    var o = new OClip {File = args[2], CenterX = 0.5, CenterY = 0.55, Scale = 0.3, Rot = 15, Mode = mode, Follow = true};
                    // Four corners as normalised x,y pairs: the pixel rectangle 500..780 by
                    // 300..420, divided by W and H.
                    o.Ref = new float[] {500f/W,300f/H, 780f/W,300f/H, 780f/W,420f/H, 500f/W,420f/H};
                    // Track holds two sets of eight values. The first set is a copy of Ref; the
                    // loop below fills the second.
                    o.Track = new float[16];
                    System.Array.Copy(o.Ref, 0, o.Track, 0, 8);
                    for (int i = 0; i < 4; i++) // la scena si sposta e ingrandisce del 10%
                    {
                        // The second set scales each corner by 1.1 about the frame centre (640,
                        // 360), then shifts it by (50, 20). For corner 0: dx0 = 500 - 640 = -140,
                        // so x = 640 - 154 + 50 = 536. Likewise y = 360 - 66 + 20 = 314.
                        float dx0 = o.Ref[2*i]*W-640, dy0 = o.Ref[2*i+1]*H-360;
                        o.Track[8+2*i]   = (640 + 1.1f*dx0 + 50)/W;
                        o.Track[8+2*i+1] = (360 + 1.1f*dy0 + 20)/H;
                    }
                    double t = FrameDur;
                    var qA = ImageWarper.QuadAt(o, t, W, H);
                    var ptB = new System.Drawing.PointF(qA[corner].X + 30, qA[corner].Y - 20);
                    // The on-screen target ptB is mapped back through InverseAt before it reaches
                    // SetCornerFromPoint. The check then expects QuadAt at the same t to place
                    // that corner on ptB.
                    var inv = ImageWarper.InverseAt(o, t, W, H);
                    var ptR = inv(ptB);
                    ImageWarper.SetCornerFromPoint(o, corner, ptR, W, H);
                    var qB = ImageWarper.QuadAt(o, t, W, H);
                    double errB = 0;
                    for (int c = 0; c < 4; c++)
                    {
                        double dx = qB[c].X - (c == corner?ptB.X:qA[c].X), dy = qB[c].Y - (c == corner?ptB.Y:qA[c].Y);
                        errB = Math.Max(errB, Math.Sqrt(dx*dx+dy*dy));
                    }
                    rep.AppendLine("con inseguimento (modo " + mode + "): angolo " + corner + " errore max " + errB.ToString("0.0000") + " px");
                    worst = Math.Max(worst, errB);
                }
            rep.AppendLine("PEGGIORE: " + worst.ToString("0.0000") + " px");
            // The report goes to args[1]. The exit code does not depend on the size of the error.
            System.IO.File.WriteAllText(args[1], rep.ToString());
            return 0;
        }
        // Tracking mode: args[1] is the project to read and args[2] is where the tracked project
        // is written. Each overlay is tracked from its Start. The first error text from
        // OvTrack.Run goes to args[2] + ".err" with exit code 2. An exception goes to the same
        // file with exit code 1.
        if (args.Length >= 3 && args[0] == "--track")
        {
            try
            {
                var proj = Parse(System.IO.File.ReadAllText(args[1], System.Text.Encoding.UTF8));
                foreach (var o in proj.OClips)
                {
                    string trkErr = OvTrack.Run(proj.Clips, o, o.Start, null, null);
                    if (trkErr != null) { System.IO.File.WriteAllText(args[2] + ".err", trkErr); return 2; }
                }
                System.IO.File.WriteAllText(args[2], SerializeProject(proj.Clips, proj.AClips, proj.OClips, proj.Music, proj.MusicVol), System.Text.Encoding.UTF8);
                return 0;
            }
            catch (Exception ex) { System.IO.File.WriteAllText(args[2] + ".err", ex.ToString()); return 1; }
        }
        // Dump mode writes one line per video clip, numbered from 1. It has no catch block, so a
        // read or parse failure escapes Main.
        if (args.Length >= 3 && args[0] == "--dump")
        {
            var proj = Parse(System.IO.File.ReadAllText(args[1], System.Text.Encoding.UTF8));
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < proj.Clips.Count; i++)
            {
                var c = proj.Clips[i];
                sb.AppendLine(i + 1 + ": " + System.IO.Path.GetFileName(c.File) + " from=" + c.From + " to=" + c.To + " zoom=" + c.Zoom + " posX=" + c.PosX + " posY=" + c.PosY + " trans=" + c.TransIn);
            }
            System.IO.File.WriteAllText(args[2], sb.ToString());
            return 0;
        }
        if (args.Length >= 3 && args[0] == "--render")
        {
            // Esportazione nascosta da riga di comando (test).
            try
            {
                var proj = Parse(System.IO.File.ReadAllText(args[1], System.Text.Encoding.UTF8));
                // The optional args[3] is the output height; 0 is passed when it is absent. The
                // optional args[4] is a brightness in percent divided by 100, so "25" becomes
                // 0.25. A bad number throws and lands in the catch, which returns 1.
                int rh = args.Length > 3 ? int.Parse(args[3]) : 0;
                FfmpegRunner.Render(proj.Clips, proj.AClips, proj.OClips, proj.Music, proj.MusicVol, args[2], new RenderOpt { Height = rh, Crf = 23, Preset = "veryfast", Brightness = args.Length > 4 ? FfmpegRunner.ParseNumber(args[4]) / 100.0 : 0 }, null);
                return 0;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        }
        // Only the first process gets newMutex true. A later process hands its arguments to the
        // running one and exits only if SendToRunning returns true; otherwise it goes on and opens
        // its own window.
        singleInstanceMutex = new System.Threading.Mutex(true, "NiceVideoMaker_SingleInstance_v1", out bool newMutex);
        if (!newMutex && SendToRunning(args)) return 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // A failed check ends the program with exit code 0, before any window is shown.
        if (!NiceLicense.Check("video", "Nice Video Maker")) return 0;
        var splash = new SplashForm();
        splash.Show();
        splash.Refresh();
        var splashWatch = System.Diagnostics.Stopwatch.StartNew();
        var main = new NiceVideoMaker();
        // The splash is shown before the main form is built. Closing it is left to the LaunchState
        // handler on Shown, which receives the stopwatch started while the splash went up.
        main.Shown += new LaunchState { splash = splash, Clock = splashWatch, main = main }.StartCloseTimer;
        Application.Run(main);
        // Keeps the mutex object reachable until Application.Run returns, that is, for the whole
        // life of the window.
        GC.KeepAlive(singleInstanceMutex);
        return 0;
    }
    // --- DISEGNO: le immagini che l'utente dipinge stanno in cartelle di lavoro, fuori dal progetto: gli si
    // porta appresso solo il percorso, come per le altre immagini importate. ---
    public static string PaintDir
    {
        // Fallback folder for paint layers under the user's application data. A failure to create
        // it is ignored and the path is returned anyway.
        get
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "NiceVideoMaker", "paint");
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }
    }
    /// <summary>
    /// Paint layers are recognised only by name: "disegno_" at the start and ".png" at the end,
    /// case-insensitive. Any exception from the path call, such as invalid characters, counts as
    /// not a paint file.
    /// </summary>
    static bool IsPaintFile(string f)
    {
        try
        {
            string n = Path.GetFileName(f);
            return n != null && n.StartsWith("disegno_", StringComparison.OrdinalIgnoreCase)
                   && n.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    // Cartella dei disegni del progetto: una cartella "[nome progetto]_disegni" accanto al progetto salvato.
    // Prima del primo salvataggio del progetto si appoggia alla cartella del video (o a quella di lavoro).
    string PaintTargetDir(bool create = true)
    {
        // The chosen folder depends on the first case that applies: the saved project, then the
        // first clip's file if it exists, then PaintDir.
        string d;
        // For a project saved as C:\v\trip.evp the folder is C:\v\trip_disegni.
        if (projectPath != null)
            d = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectPath)), Path.GetFileNameWithoutExtension(projectPath) + "_disegni");
        else if (Clips.Count > 0 && File.Exists(Clips[0].File))
            d = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Clips[0].File)), Path.GetFileNameWithoutExtension(Clips[0].File) + "_disegni");
        else
            return PaintDir;
        // create is false in RelocatePaint, which only needs the name and creates the folder
        // itself when a file has to go there.
        if (!create) return d;
        // If the folder cannot be created, new layers go to PaintDir instead.
        try { Directory.CreateDirectory(d); return d; } catch { return PaintDir; }
    }
    /// <summary>
    /// paintSeq only grows, so two layers made in the same millisecond still get different
    /// suffixes. The loop also skips any name already on disk.
    /// </summary>
    string NewPaintPath()
    {
        // Nome con la data e l'ora del momento in cui si crea il disegno (per capire quando lo si è fatto).
        string dir = PaintTargetDir(), baseName = "disegno_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"), p;
        do { p = Path.Combine(dir, baseName + "_" + (++paintSeq) + ".png"); }
        while (File.Exists(p));
        return p;
    }
    // Dopo "Salva con nome": i disegni nati in cartelle di lavoro provvisorie si spostano nella cartella
    // del progetto e i riferimenti si aggiornano, così il progetto resta autonomo. Quelli di un progetto già
    // salvato (keep) si copiano, così il progetto di prima resta intatto.
    void RelocatePaint(bool keep)
    {
        // The trailing backslash is trimmed from both this path and each file's folder so that the
        // two compare equal.
        string dir = PaintTargetDir(false), full = Path.GetFullPath(dir).TrimEnd('\\');
        bool moved = false;
        // Returns the new path, or the path unchanged when it is null, not a paint file, already
        // in the project folder, or when any step throws.
        Func<string, string> move = p =>
        {
            try
            {
                if (p == null) return p;
                string fu = Path.GetFullPath(p), dd = Path.GetDirectoryName(fu);
                if (!IsPaintFile(p)) return p;
                // già nella cartella del progetto: niente da fare (anche con percorso relativo)
                string fileDir = dd.TrimEnd('\\');
                if (string.Equals(fileDir, full, StringComparison.OrdinalIgnoreCase)) return p;
                string dest = Path.Combine(dir, Path.GetFileName(fu));
                Directory.CreateDirectory(dir);
                // When nothing is at the destination, the file is copied if keep is set and moved
                // otherwise. When a different file is already there, it is overwritten by a copy
                // and the source stays in place.
                if (!File.Exists(dest)) { if (keep) File.Copy(fu, dest); else File.Move(fu, dest); }
                else if (!string.Equals(Path.GetFullPath(dest), fu, StringComparison.OrdinalIgnoreCase)) File.Copy(fu, dest, true);
                moved = true;
                // aggiorna il percorso annotato anche sulle chiavi: senza, un annullamento lo riporterebbe indietro
                foreach (var o in OClips) { if (o.File == p) o.File = dest; foreach (var k in o.Keys) if (k.Img == p) k.Img = dest; }
                return dest;
            }
            catch { return p; }
        };
        foreach (var o in OClips)
        {
            o.File = move(o.File);
            if (o.HasKeys) foreach (var k in o.Keys) if (k.Img != null) k.Img = move(k.Img);
        }
        if (moved)
        {
            // After a relocation, the paint and edit undo/redo stacks are emptied, so no step can
            // bring back a path that moved. Thumbnails are dropped and both views are repainted.
            pUndoL.Clear(); pRedoL.Clear(); undo.Clear(); redo.Clear(); ovThumbs.Clear(); timeline.Invalidate(); preview.Invalidate();
        }
    }
    // Scrive il bitmap del livello nel suo PNG subito, così sopravvive anche se
    // il programma si chiude male.
    static void SavePx(OvImage im, string path)
    {
        // Each int of Pixels is one ARGB pixel, in row order. A 32bpp bitmap has a stride of
        // exactly Width * 4, so a single Marshal.Copy of Pixels.Length values fills it when
        // Pixels.Length equals Width * Height.
        using (var bmp = new System.Drawing.Bitmap(im.Width, im.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
        {
            System.Drawing.Imaging.BitmapData bd = bmp.LockBits(new System.Drawing.Rectangle(0, 0, im.Width, im.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Runtime.InteropServices.Marshal.Copy(im.Pixels, 0, bd.Scan0, im.Pixels.Length);
            bmp.UnlockBits(bd);
            // Scrittura atomica: nel PNG finale compare sempre una versione completa del disegno, mai un file
            // parziale se il programma viene chiuso nel mezzo del salvataggio.
            string tmp = path + ".tmp";
            bmp.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            // File.Move does not replace an existing target, so the old PNG is deleted just before
            // the temporary file takes its name.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }
    // --- DISEGNO SUL VIDEO ---
    void NewPaintLayer()
    {
        // The canvas takes the first clip's size from FfmpegRunner.Cached, or 1280x720 when that
        // is unknown. It is scaled so that its longer side is at most 1920 pixels, and neither
        // side goes below 16. A 3840x2160 video gives 0.5, so 1920x1080; a 1280x720 video stays as
        // it is.
        if (Busy) return;
        if (Clips.Count == 0) { SetStatus("Importa prima un video: il disegno si fa sopra il video."); return; }
        var src = FfmpegRunner.Cached(Clips[0].File);
        double vw = src != null && src.Width > 0 ? src.Width : 1280, vh = src != null && src.Height > 0 ? src.Height : 720;
        // Tela come il video, con il lato maggiore al massimo a 1920: disegno più leggero, file non esplosi.
        double scaleV = Math.Min(1.0, 1920.0 / Math.Max(vw, vh));
        int W = Math.Max(16, (int)Math.Round(vw * scaleV)), H = Math.Max(16, (int)Math.Round(vh * scaleV));
        string path = NewPaintPath();
        // A zero-filled int array has alpha 0 everywhere, so the new layer starts fully
        // transparent.
        try { SavePx(new OvImage { Width = W, Height = H, Pixels = new int[W * H] }, path); }
        catch (Exception e) { SetStatus("Non riesco a creare il disegno: " + e.Message); return; }
        // The file is reloaded before any overlay is added, so a PNG that cannot be read back
        // never enters the timeline.
        if (ImageWarper.Load(path) == null) { SetStatus("Non riesco a creare il disegno."); return; }
        // Il disegno nasce da dove ci si trova, con durata fino al disegno successivo (se c'è), così non tocca
        // mai quello che sta dopo. L'utente poi lo allunga a piacere.
        double start = SnapFrame(Math.Max(0, Playhead));
        bool snapped; double dur = NewOverlayDur(start, out snapped);
        // The new overlay is added through Edit with the context object's AddOverlay, starting at
        // the snapped playhead.
        Edit(new NewPaintLayerContext { path = path, start = start, dur = dur, Owner = this }.AddOverlay);
        EnterPaint();
        if (snapped) SetStatus("Il disegno dura fino al fotogramma del disegno successivo (" + FfmpegRunner.FormatTimecode(dur) + "); allungalo trascinando il bordo destro.");
    }
    /// <summary>
    /// A selected overlay that is not a paint file is first saved as a new "disegno_" PNG. Its file
    /// and every keyframe image are then pointed at that copy inside OvEdit. The original image
    /// file is never written.
    /// </summary>
    void PaintSelected()
    {
        if (Busy || OverlaySel < 0 || OverlaySel >= OClips.Count) return;
        var o = OClips[OverlaySel];
        if (!IsPaintFile(o.File))
        {
            var img = ImageWarper.Load(o.File);
            if (img == null) { SetStatus("Non riesco a leggere l'immagine."); return; }
            string path = NewPaintPath();
            try { SavePx(img, path); }
            catch (Exception e) { SetStatus("Non riesco a creare la copia modificabile: " + e.Message); return; }
            if (ImageWarper.Load(path) == null) { SetStatus("Non riesco a creare la copia modificabile."); return; }
            OvEdit(() => { o.File = path; if (o.HasKeys) foreach (var k in o.Keys) k.Img = path; });
        }
        EnterPaint();
    }
    void EnterPaint()
    {
        // Does nothing unless the selection is a valid paint layer, so it is safe to call after a
        // failed creation.
        if (OverlaySel < 0 || OverlaySel >= OClips.Count || !IsPaintFile(OClips[OverlaySel].File)) return;
        PausePlayback();
        var o = OClips[OverlaySel];
        ExpandForPaint(o);
        pEditO = o; paintMode = true; pTool = 0;
        pPoly.Clear();
        PaintPanelSync();
        UpdateInspector(); UpdateOvInspector();
        // When the playhead lies outside [Start, End) of the layer, it is moved to Start so that
        // the layer is visible while painting.
        if (Playhead < o.Start - 1e-6 || Playhead >= o.End) SetPlayhead(o.Start);
        preview.Focus();
        preview.Invalidate();
        SetStatus("Disegno: trascina per dipingere. Tasto destro + trascina = dimensione (sinistra/destra) e durezza (su/giù). Ctrl (o Alt) + clic = contagocce. Rotella = zoom, Spazio + trascina = sposta la vista.");
    }
    void ExitPaint()
    {
        if (!paintMode) return;
        // Clears the stroke and right-drag adjust state and releases mouse capture, so no stroke
        // carries over into normal editing.
        paintMode = false; painting = false; pAdjust = false;
        preview.Capture = false;
        preview.Cursor = Cursors.Default;
        PaintLeave();
        UpdateInspector();
        timeline.Invalidate(); preview.Invalidate();
    }
    // Il disegno che si sta toccando adesso: quello al fotogramma del playhead (potrebbe essere cambiato
    // se il playhead si muove). Se non è più un disegno, si esce dal disegno.
    OClip PaintTarget()
    {
        if (!paintMode) return null;
        // This getter has a side effect: it drops paint mode and refreshes the inspector when the
        // selection is no longer a paint layer.
        if (OverlaySel < 0 || OverlaySel >= OClips.Count || !IsPaintFile(OClips[OverlaySel].File)) { paintMode = false; UpdateInspector(); return null; }
        OClip o = OClips[OverlaySel];
        if (!o.HasKeys) return o;
        var fs = FrameDimsF();
        // With keyframes, the clip state at the playhead's time inside the layer decides which
        // image is painted. If a keyframe uses an image that is not a paint file, paint mode ends.
        OClip at = ImageWarper.KeyframeClipAt(o, Math.Max(0, Playhead - o.Start), fs.Width, fs.Height);
        if (!IsPaintFile(at.File)) { paintMode = false; UpdateInspector(); return null; }
        return at;
    }
    // Scrive su file i disegni modificati che sono ancora solo in memoria.
    void FlushPaint()
    {
        CommitFloat();   // anche una selezione ancora in aria si deposita, così salvataggio e "aggiorna video" la prendono
        if (pTimer != null) pTimer.Stop();
        // The dirty set is copied to an array first, and is cleared only after every file has been
        // written.
        foreach (string f in System.Linq.Enumerable.ToArray(pDirtyFiles))
        {
            var img = ImageWarper.Load(f);
            if (img == null) continue;
            try { SavePx(img, f); }
            catch (Exception e) { SetStatus("Salvataggio del disegno non riuscito: " + e.Message); return; }
        }
        pDirtyFiles.Clear();
    }
    // --- pannello del disegno ---
    Panel BuildPaintPanel()
    {
        // Controls are placed top to bottom with a running y. Paired buttons are 124 wide and 128
        // apart, which makes two columns.
        var p = new Panel { BackColor = Theme.BackgroundDark, AutoScroll = true };
        const int x = 14;
        int y = 10;
        p.Controls.Add(Lbl("DISEGNO SUL VIDEO", x, y, 250, Theme.Dim, Theme.CaptionFontBold)); y += 24;
        p.Controls.Add(new Label { Text = "Trascina per dipingere.\r\nTasto destro + trascina: sinistra/destra = dimensione, su/giù = durezza.\r\nTieni premuto Ctrl (o Alt) e clicca = preleva il colore dal video.\r\nRotella = zoom, Spazio + trascina = sposta la vista.\r\nM / L = seleziona un rettangolo / un poligono e spostalo, ruotalo, deformalo.", Left = x, Top = y, Width = 252, Height = 90, ForeColor = Theme.Dim, Font = Theme.CaptionFont, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }); y += 96;
        string[] tn = { "Pennello (B)", "Gomma (E)" };
        pToolBtns = new Button[2];
        pSelBtns = new Button[2];
        for (int ti = 0; ti < 2; ti++)
        {
            int t = ti;
            pToolBtns[t] = Btn(tn[t], x + t * 128, y, 124, 30, Theme.BackgroundLight, () => SetTool(t), null, Theme.CaptionFont);
            p.Controls.Add(pToolBtns[t]);
        }
        y += 36;
        pSelBtns[0] = Btn("Rettangolo (M)", x, y, 124, 30, Theme.BackgroundLight, () => { pSelPoly = false; SetTool(3); }, "Seleziona una parte rettangolare del disegno (trascina), poi spostala, ridimensionala, ruotala o deformala con Ctrl (M)", Theme.CaptionFont);
        p.Controls.Add(pSelBtns[0]);
        pSelBtns[1] = Btn("Poligono (L)", x + 128, y, 124, 30, Theme.BackgroundLight, () => { pSelPoly = true; SetTool(3); }, "Seleziona una parte a poligono: clic per ogni punto, doppio clic o Invio per chiudere", Theme.CaptionFont);
        p.Controls.Add(pSelBtns[1]);
        y += 36;
        pApplyTop = y;
        pApplyBtns = new Button[] {
            Btn("✔  Applica (Invio)", x, y, 124, 28, Theme.AccentDark, () => CommitFloat(), "Conferma la selezione spostata, ridimensionata, ruotata o deformata", Theme.CaptionFont),
            Btn("✕  Annulla (Esc)", x + 128, y, 124, 28, Theme.BackgroundLight, () => CancelFloat(), "Annulla la selezione e tutte le modifiche fatte da quando l'hai selezionata", Theme.CaptionFont)
        };
        p.Controls.AddRange(pApplyBtns);
        // The Apply/Cancel row starts out counted as shown. ShowApply(p, false) at the end then
        // hides it and moves the controls below it up one row.
        pApplyShown = true; y += 38;
        p.Controls.Add(Lbl("Colore", x, y, 60, Theme.Dim, null)); y += 22;
        pPicker = new HsvPicker { Left = x, Top = y, Width = 200, Height = 120, BackColor = Theme.BackgroundDark };
        // Keeps the picker and the three sliders as wide as the panel, with the picker never
        // narrower than 140.
        p.Controls.Add(pPicker); p.Resize += (s, e) => { int w = Math.Max(140, p.ClientSize.Width - 28); pPicker.Width = w; pSizeBar.Width = w + 12; pHardBar.Width = w + 12; pOpBar.Width = w + 12; };
        // Choosing a colour while the dropper is active switches back to the brush. Sliders are
        // not re-synced here.
        pPicker.ColorChanged += (s, e) => { pColor = pPicker.Color; if (pTool == 2) pTool = 0; PaintPanelSync(false); };
        y += 128;
        pColorBtn = Btn("", x, y, 56, 30, pColor, () => PickPaintColor(), "Colore attuale (clic = finestra dei colori di Windows)", null);
        p.Controls.Add(pColorBtn);
        pHexBox = new TextBox { Left = x + 62, Top = y + 4, Width = 78, MaxLength = 24, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = Theme.BodyFont };
        tips.SetToolTip(pHexBox, "Codice colore: esadecimale web (#RRGGBB o #RGB) oppure R,G,B (per esempio 230,40,40). Invio per applicare");
        p.Controls.Add(pHexBox);
        // pSyncing is set while the code itself rewrites the box, so only the user's typing
        // reaches ApplyHexBox.
        pHexBox.TextChanged += (s, e) => { if (!pSyncing) ApplyHexBox(false); };   // applica mentre si scrive, riformatta quando si lascia la casella
        pHexBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyHexBox(true); } };
        pHexBox.Leave += (s, e) => ApplyHexBox(true);
        pDropBtn = Btn("Contagocce (Ctrl)", x + 146, y, 106, 30, Theme.BackgroundLight, () => SetTool(2), "Preleva il colore da un punto del video (anche tenendo premuto Ctrl o Alt mentre dipingi)", Theme.CaptionFont);
        p.Controls.Add(pDropBtn);
        y += 38;
        pRgb = new NumericUpDown[3];
        string[] rn = { "R", "G", "B" };
        for (int c = 0; c < 3; c++)
        {
            p.Controls.Add(Lbl(rn[c], x + c * 85, y + 3, 20, Theme.Dim));
            var n = new NumericUpDown { Left = x + c * 85 + 20, Top = y, Width = 58, Minimum = 0, Maximum = 255, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            pRgb[c] = n; p.Controls.Add(n);
            // Any of the three boxes rebuilds the full opaque colour from all three values.
            n.ValueChanged += (s, e) => { if (!pSyncing) SetPaintColor(Color.FromArgb(255, (int)pRgb[0].Value, (int)pRgb[1].Value, (int)pRgb[2].Value)); };
        }
        y += 38;
        pSizeLbl = Lbl("", x, y, 250, Theme.Dim);
        p.Controls.Add(pSizeLbl); y += 22;
        // Ranges: size 1..400 px, hardness 0..100 (stored as 0..1 in pHard), opacity 1..100
        // percent.
        pSizeBar = new Slim { Min = 1, Max = 400, Default = 40, Left = x - 6, Top = y, Width = 264, BackColor = Theme.BackgroundDark, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        p.Controls.Add(pSizeBar); y += 30;
        pHardLbl = Lbl("", x, y, 250, Theme.Dim);
        p.Controls.Add(pHardLbl); y += 22;
        pHardBar = new Slim { Min = 0, Max = 100, Default = 60, Left = x - 6, Top = y, Width = 264, BackColor = Theme.BackgroundDark, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        p.Controls.Add(pHardBar); y += 30;
        pOpLbl = Lbl("", x, y, 250, Theme.Dim);
        p.Controls.Add(pOpLbl); y += 22;
        pOpBar = new Slim { Min = 1, Max = 100, Default = 100, Left = x - 6, Top = y, Width = 264, BackColor = Theme.BackgroundDark, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        p.Controls.Add(pOpBar); y += 40;
        p.Controls.Add(Btn("Annulla tratto  (Ctrl+Z)", x, y, 252, 28, Theme.BackgroundLight, () => PaintUndo(false), "Annulla l'ultimo tratto")); y += 34;
        p.Controls.Add(Btn("Cancella tutto il disegno", x, y, 252, 28, Theme.BackgroundLight, () => PaintClear(), "Svuota il disegno (si può annullare)")); y += 44;
        p.Controls.Add(Btn("✔  Fatto", x, y, 252, 34, Theme.Accent, () => ExitPaint(), "Chiude gli strumenti di disegno (Esc). Il disegno poi si può spostare e far seguire il video come le altre immagini.", Theme.BodyFontBold));
        ShowApply(p, false);
        pSizeBar.ValueChanged += (s, e) => { pSize = pSizeBar.Value; PaintPanelSync(false); preview.Invalidate(); };
        pHardBar.ValueChanged += (s, e) => { pHard = pHardBar.Value / 100f; PaintPanelSync(false); preview.Invalidate(); };
        // Size and hardness are saved to settings only when a drag ends, not on every value
        // change.
        pSizeBar.DragEnd += (s, e) => Settings.Set("PaintSize", (int)pSize);
        pHardBar.DragEnd += (s, e) => Settings.Set("PaintHard", (int)Math.Round(pHard * 100f));
        pOpBar.ValueChanged += (s, e) => { pOpac = pOpBar.Value; PaintPanelSync(false); };
        return p;
    }
    // Pulsanti della selezione nel pannello, visibili solo quando una selezione è aperta (così non disturbano il disegno).
    void ShowApply(Panel p, bool show)   // i controlli sotto si abbassano/alzano di una riga
    {
        // Does nothing when the state is already as asked. Otherwise it shifts every control at or
        // below pApplyTop by one 38-pixel row. Top is measured in scrolled coordinates and
        // AutoScrollPosition.Y is zero or negative, so subtracting it gives the logical position.
        // Scrolled by 50, a control at logical 200 has Top 150, and 150 + 50 = 200.
        if (p == null || pApplyBtns == null || show == pApplyShown) return;
        pApplyShown = show;
        int d = show ? 38 : -38;
        foreach (Control c in p.Controls)
            if (c.Top - p.AutoScrollPosition.Y >= pApplyTop && Array.IndexOf(pApplyBtns, c) < 0) c.Top += d;
        foreach (var b in pApplyBtns) b.Visible = show;
    }
    void PaintPanelSync() { PaintPanelSync(true); }
    /// <summary>
    /// sliders is false when the change came from a slider, so that slider is not reset while it is
    /// being dragged. The labels are still updated.
    /// </summary>
    void PaintPanelSync(bool sliders)
    {
        if (paintPanel == null) return;
        ShowApply(paintPanel, fActive);
        for (int t = 0; t < 2; t++) pToolBtns[t].BackColor = (t == pTool) ? Theme.AccentDark : Theme.BackgroundLight;
        pDropBtn.BackColor = (pTool == 2) ? Theme.AccentDark : Theme.BackgroundLight;
        pSelBtns[0].BackColor = (pTool == 3 && !pSelPoly) ? Theme.AccentDark : Theme.BackgroundLight;
        pSelBtns[1].BackColor = (pTool == 3 && pSelPoly) ? Theme.AccentDark : Theme.BackgroundLight;
        pColorBtn.BackColor = pColor;
        pColorBtn.FlatAppearance.MouseOverBackColor = pColor;
        // The hex box and RGB boxes are written here while pSyncing is set, so their change
        // handlers do not call back into SetPaintColor or ApplyHexBox.
        pSyncing = true;
        // A focused hex box keeps the user's text, so typing is not overwritten half-way.
        if (!pHexBox.Focused) pHexBox.Text = "#" + pColor.R.ToString("X2") + pColor.G.ToString("X2") + pColor.B.ToString("X2");
        pRgb[0].Value = pColor.R; pRgb[1].Value = pColor.G; pRgb[2].Value = pColor.B;
        pSyncing = false;
        // The picker is updated only when its colour actually differs.
        if (pPicker.Color.ToArgb() != pColor.ToArgb()) pPicker.SetColor(pColor);
        if (sliders)
        {
            pSizeBar.SetSilently((int)Math.Round(pSize));
            pHardBar.SetSilently((int)Math.Round(pHard * 100));
            pOpBar.SetSilently(pOpac);
        }
        pSizeLbl.Text = "Dimensione: " + (int)Math.Round(pSize) + " px";
        pHardLbl.Text = "Durezza: " + (int)Math.Round(pHard * 100) + "%";
        pOpLbl.Text = "Opacità del tratto: " + pOpac + "%";
    }
    void SetPaintColor(Color c)
    {
        // Alpha is forced to 255. Opacity is controlled separately, by pOpac.
        pColor = Color.FromArgb(255, c.R, c.G, c.B);
        if (pTool == 2) pTool = 0;   // scelto un colore a mano: si torna al pennello, non resta "contagocce"
        PaintPanelSync();
    }
    // Testo di un colore in tutti i formati che si usano: #RRGGBB, #RGB, r,g,b oppure rgb(r,g,b) (anche
    // con ; o spazi come separatori).
    static bool ParseColorText(string t, out Color c)
    {
        // Examples: "rgb(230, 40, 40)" loses "rgb" and the brackets and becomes three numbers;
        // "230;40;40" is read the same way. "#f80" or "f80" becomes "ff8800". "12 34" fails
        // because it has only two parts. On failure, c is black.
        c = Color.Black;
        if (t == null) return false;
        t = t.Trim().ToLowerInvariant();
        if (t.Length == 0) return false;
        if (t.StartsWith("rgb"))
            t = t.Substring(3).Trim('(', ')', ' ');
        // Any text containing a comma, space or semicolon is read only as three decimal
        // components, each 0..255. It never falls through to hex.
        if (t.IndexOf(',') >= 0 || t.IndexOf(' ') >= 0 || t.IndexOf(';') >= 0)
        {
            var parts = t.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int r, g, b;
            if (parts.Length == 3 && int.TryParse(parts[0], out r) && int.TryParse(parts[1], out g) && int.TryParse(parts[2], out b)
                && r >= 0 && r < 256 && g >= 0 && g < 256 && b >= 0 && b < 256)
            {
                c = Color.FromArgb(255, r, g, b);
                return true;
            }
            return false;
        }
        t = t.TrimStart('#');
        if (t.Length == 3) t = "" + t[0] + t[0] + t[1] + t[1] + t[2] + t[2];
        int hex;
        // Exactly six hex digits are needed, so hex is at most 0xFFFFFF and splits into its three
        // bytes.
        if (t.Length != 6 || !int.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out hex)) return false;
        c = Color.FromArgb(255, (hex >> 16) & 255, (hex >> 8) & 255, hex & 255);
        return true;
    }
    void ApplyHexBox(bool final)
    {
        Color c;
        // Text that cannot be parsed, or that gives the current colour, changes nothing while
        // typing. The box only gets rewritten when final is true.
        if (ParseColorText(pHexBox.Text, out c) && c.ToArgb() != pColor.ToArgb())
        {
            pSyncing = true;    // non rileggere la casella mentre è ancora in scrittura
            try
            {
                pColor = c;
                if (pTool == 2) pTool = 0;
                PaintPanelSync(false);
                pPicker.SetColor(c);
                pSyncing = false;
                PaintPanelSync(false);
            }
            finally { pSyncing = false; }
        }
        if (final)
        {
            pSyncing = true;    // la casella si riallinea un'ultima volta, per non lasciare testo in un formato a metà
            // On Enter or leaving the box, the text is rewritten as #RRGGBB, so "230,40,40"
            // becomes "#E62828".
            pHexBox.Text = "#" + pColor.R.ToString("X2") + pColor.G.ToString("X2") + pColor.B.ToString("X2");
            pSyncing = false;
        }
    }
    void PickPaintColor()
    {
        // Cancelling the dialog leaves the colour and tool as they were. The dialog is disposed in
        // either case.
        var cd = new ColorDialog { Color = pColor, FullOpen = true, AnyColor = true };
        try
        {
            if (cd.ShowDialog(this) == DialogResult.OK)
            {
                pColor = cd.Color;
                if (pTool == 2) pTool = 0;
                PaintPanelSync();
            }
        }
        finally { cd.Dispose(); }
    }
}
