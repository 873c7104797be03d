/*
 * Builds the editor's preview area with its transport bar, and the inspector for images placed
 * over the video, and draws those images on the preview. Images picked in a file dialog become
 * OClip entries in OClips through a single Edit step. Inspector changes reach the selected clip
 * through OvEdit, which takes a Snap, applies the change and Commits it as one undo step. Slider
 * drags instead update the clip at every step and commit the snapshot taken at drag start once, on
 * release. The uiSet flag is raised while UpdateOvInspector fills the controls, so their change
 * handlers do not feed displayed values back as edits. DrawOverlays warps each clip active at the
 * playhead into the visible part of the preview and outlines the selected one; OvDisplayQuad and
 * InQuad give the same quad in viewer coordinates for hit tests.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

internal partial class NiceVideoMaker : Form
{
    // --- Anteprima -----------------------------------------------
    Panel BuildViewer()
    {
        // Outer panel holding the viewer above and the transport bar below; the bottom padding is
        // 0 so the bar sits flush with the viewer.
        Panel pv = new Panel{Dock=DockStyle.Fill, BackColor=Theme.BackgroundDark,
          Padding = new Padding(6,6,6,0)};
        viewerHost = new Panel{Dock=DockStyle.Fill, BackColor=Color.Black};
        preview = new ViewPic{Dock=DockStyle.Fill};
        preview.MouseDown += PreviewMouseDown;
        preview.MouseMove += PreviewMouseMove;
        preview.MouseUp += PreviewMouseUp;
        preview.Paint += PreviewPaint;
        // In paint mode, leaving the preview clears pMouseIn and repaints. This is skipped while
        // painting or pAdjust is active, so a drag that wanders outside the control keeps its
        // state.
        preview.MouseLeave += (s,e) => { if (paintMode && !painting && !pAdjust) { pMouseIn=false; preview.Invalidate(); } };
        // La rotella ingrandisce la vista.
        preview.MouseWheel += (s,e) => ViewZoomAt(e.Location, e.Delta>0 ? 1.25f : 0.8f);
        // Rotella e tastiera lavorano solo col mouse sopra l'anteprima:
        // aggancio automatico quando il puntatore entra.
        preview.MouseEnter += (s,e) => { if (!preview.Focused) preview.Focus(); };
        // Cambiando la dimensione dell'anteprima ricalcola la vista e ridisegna.
        preview.Resize += (s,e) => { ClampView(); preview.Invalidate(); };
        tips.SetToolTip(preview, "Con un clip ingrandito: trascina il video per spostare l'inquadratura");

        // The player starts hidden; while it is visible, DrawOverlays draws nothing, so overlays
        // appear only on the still preview.
        media = new WmpHost{Visible=false};
        hint = new Label{Text="Trascina qui un video\r\noppure premi  ＋ Importa",
          ForeColor = Theme.Dim, Font = new Font("Segoe UI", 13f),
          TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Black,
          Dock = DockStyle.Fill};
        // All three controls share viewerHost, and LayoutViewer, run on every resize of the host,
        // arranges them.
        viewerHost.Controls.Add(hint);
        viewerHost.Controls.Add(preview);
        viewerHost.Controls.Add(media);
        viewerHost.Resize += (s,e) => LayoutViewer();

        /* --- Barra di riproduzione ----------------------------------
         *  Tutti i controlli in basso sotto l'anteprima, ciascuno con
         *  il proprio spazio. La spaziatura e la larghezza delle icone
         *  si ricalcolano dalla dimensione della barra, così non si
         *  accavallano mai; la luminosità è a destra e legata alla sua
         *  etichetta. */
        transport = new Panel{Dock=DockStyle.Bottom, Height=84, BackColor=Theme.BackgroundDark};
        // The bar works in thousandths of the video length: with Total = 20 s, a value of 500
        // moves the playhead to 10 s.
        seekBar = new Slim{ Min=0, Max=1000, Default=-1, Left=6, Top=6,
          Width=400, Height=22 };
        seekBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // uiSet is raised when code moves the bar itself, so that move is not treated as a user
        // seek; nothing happens while Busy.
        seekBar.ValueChanged += (s,e) => { if (uiSet || Busy) return;
          SetPlayhead(seekBar.Value/1000.0 * Total); };
        timeLbl = new Label{Left=10, Top=38, Width=260, Height=30,
          Font=Theme.Mono, ForeColor=Theme.Text, TextAlign=ContentAlignment.MiddleLeft};
        // Every button is created at Left 0; the real horizontal positions come from the transport
        // layout on resize.
        Button bStart = Btn("|◀", 0, 36, 40, 34, Theme.BackgroundMid,
          () => SetPlayhead(0), "Vai all'inizio (Home)", Theme.SymbolFont);
        Button bPrev  = Btn("◀", 0, 36, 40, 34, Theme.BackgroundMid,
          () => Step(-1), "Fotogramma indietro (←)", Theme.SymbolFont);
        playBtn = Btn("▶", 0, 32, 54, 42, Theme.Accent,
          () => ShowPreview(), "Riproduci / Pausa (Spazio)", Theme.SymbolFontLarge);
        Button bNext  = Btn("▶", 0, 36, 40, 34, Theme.BackgroundMid,
          () => Step(+1), "Fotogramma avanti (→)", Theme.SymbolFont);
        Button bEnd   = Btn("▶|", 0, 36, 40, 34, Theme.BackgroundMid,
          () => SetPlayhead(Total), "Vai alla fine (Fine)", Theme.SymbolFont);
        /* Luminosità dell'anteprima: cambia solo la vista, non quello
         * che si esporta. */
        brightLbl = new Label{Left=0, Top=36, Width=190, Height=18,
          ForeColor=Theme.Dim, Font=Theme.CaptionFont, TextAlign=ContentAlignment.MiddleRight};
        // The range is -100 to +50; SetSilently loads the saved pvBright without raising
        // ValueChanged.
        brightBar = new Slim{ Min=-100, Max=50, Default=0, Left=0, Top=54,
          Width=170, BackColor=Theme.BackgroundDark };
        brightBar.SetSilently(pvBright);
        UpdateBrightLabel();
        // Each step updates pvBright, the label and the view. The setting is written only on
        // DragEnd, so a drag does not save at every step.
        brightBar.ValueChanged += (s,e) => { pvBright=brightBar.Value; UpdateBrightLabel();
          RefreshBright(); };
        brightBar.DragEnd += (s,e) => Settings.Set("PreviewBrightness", pvBright);
        // The reset button writes the setting itself, because this path does not end in a DragEnd.
        brightReset = Btn("0", 0, 36, 22, 18, Theme.BackgroundLight,
          () => { brightBar.Value=0; pvBright=0; Settings.Set("PreviewBrightness",0); },
          "Riporta la luminosità dell'anteprima a 0 (normale)", Theme.CaptionFont);
        viewZoomBtn = Btn("100%", 0, 38, 70, 24, Theme.BackgroundMid, () => ViewReset(),
          "Ingrandimento della visualizzazione: clic per tornare a 100%. " +
          "Rotella del mouse = zoom, tasto spazio + trascina = sposta",
          Theme.CaptionFont);
        tips.SetToolTip(brightBar, "Luminosità dell'anteprima: cambia solo quello che vedi "
          + "nel viewer (a -100% il viewer è nero), l'esportazione resta normale. "
          + "Doppio clic = normale");
        transport.Controls.AddRange(new Control[]{ seekBar, timeLbl,
          bStart, bPrev, playBtn, bNext, bEnd, brightLbl, brightBar, brightReset,
          viewZoomBtn });
        // TransportContext holds the four step buttons and a back reference to the form. Its
        // LayoutTransport is kept both in the context and in layoutTransportHook, so the same
        // layout can be rerun from elsewhere as well as on every transport resize.
        var tc = new TransportContext { bStart = bStart, bPrev = bPrev, bNext = bNext, bEnd = bEnd, owner = this };
        Action layout = tc.LayoutTransport; tc.layoutTransport = layout;
        layoutTransportHook = layout;
        transport.Resize += tc.OnLayoutRequested;

        // Adding the Fill panel before the Bottom one lets WinForms dock the transport bar first,
        // so the viewer takes only the space above it.
        pv.Controls.Add(viewerHost);
        pv.Controls.Add(transport);
        return pv;
    }

    // --- Immagini e grafica sopra al video -----------------------

    /* Miniatura di un'immagine: disegnarla davvero è troppo lento per
     * disegnare il quadrettino accanto ai controlli ogni volta, quindi
     * la prima volta si genera e si tiene in memoria. */
    public Bitmap GetOvThumb(string f)
    {
        // Thumbnails are cached by file path, and a failed load is cached as null, so an
        // unreadable file is not loaded again on every redraw.
        Bitmap b;
        if (ovThumbs.TryGetValue(f, out b)) return b;
        OvImage o = ImageWarper.Load(f);
        b = o == null ? null : ImageWarper.Thumb(o, 26);
        ovThumbs[f] = b;
        return b;
    }

    /// <summary>
    /// Several files can be chosen at once; all are added at the current playhead.
    /// </summary>
    void PickOverlayImage()
    {
        using (OpenFileDialog d = new OpenFileDialog()) {
            d.Filter = "Immagini e vettoriali (SVG, AI, PDF)|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.svg;*.svgz;*.ai;*.pdf|Tutti i file|*.*";
            d.Multiselect = true;
            d.Title = "Immagine da mettere sopra il video";
            if (d.ShowDialog() == DialogResult.OK)
                AddOverlayFiles(d.FileNames, Playhead);
        }
    }

    /* Durata di un'immagine appena messa: 5 secondi (o quanto resta del
     * video, almeno 1); però se ce n'è già un'altra più avanti si ferma
     * appena prima di quella, così non si sovrappongono. */
    double NewOverlayDur(double start, out bool shortened)
    {
        // Default length is the time left in the video, kept between 1 and 5 seconds. With Total =
        // 12: start 10 gives 2 s, start 11.5 gives 1 s, and start 3 gives 5 s. With no video
        // length (Total 0) it is 5 s.
        double d = Total>0 ? Math.Max(1, Math.Min(5, Total-start)) : 5;
        shortened = false;
        // Finds the earliest overlay that starts strictly after this one; the 0.0005 s margin
        // keeps a clip at the same start from counting as the next one.
        double nextAt = double.MaxValue;
        foreach (OClip q in OClips)
            if (q.Start > start+0.0005 && q.Start < nextAt) nextAt = q.Start;
        // Example: start 3, default 5 s, next clip at 6 gives a duration of 3 s and sets
        // shortened. The 0.04 s floor keeps a clip a hair before another from getting zero length.
        if (nextAt < double.MaxValue && start+d > nextAt) {
            d = Math.Max(0.04, nextAt-start); shortened = true;
        }
        return d;
    }

    public void AddOverlayFiles(string[] files, double start)
    {
        // Nothing is added while Busy.
        if (Busy) return;
        List<OClip> add = new List<OClip>();
        // A negative start is moved to 0. The duration is computed once, so every image from one
        // pick shares the same start and duration.
        start = Math.Max(0, start);
        bool shortened;
        double dur = NewOverlayDur(start, out shortened);
        foreach (string f in files) {
            // Skips files that are missing, have an extension ImageWarper does not accept, or fail
            // to load.
            if (!File.Exists(f) || !ImageWarper.IsImageExt(f) || ImageWarper.Load(f)==null) continue;
            add.Add(new OClip{ File=f, Start=start, Duration=dur });
        }
        // If no file was usable, only a status message is shown and no history step is made.
        if (add.Count==0) { SetStatus("Non riesco a leggere l'immagine."); return; }
        // A single Edit, so adding several images is undone in one step; the last one added is
        // selected.
        Edit(new ClipAppender { list = add, owner = this }.AppendClips);
        // The message tells whether the duration was cut short to the next image's start.
        if (shortened)
            SetStatus("Immagine aggiunta: dura fino al fotogramma dell'immagine "
              + "successiva (" + FfmpegRunner.FormatTimecode(dur) + "); allungala trascinando il bordo destro.");
        else
            SetStatus("Immagine aggiunta: trascinala per spostarla, trascina un angolo per "
              + "ridimensionarla, appena fuori da un angolo per ruotarla, Ctrl + angolo per deformarla.");
    }

    // --- Annullare/rifare con le modifiche fatte dal viewer ------
    /* Modifica dell'immagine selezionata come passo annullabile: si
     * fotografa lo stato, si applica la modifica e la si mette nella
     * storia, poi si aggiornano timeline, anteprima e inspector. */
    void OvEdit(Action a)
    {
        // Ignored while Busy or without a valid selection, so the action can index
        // OClips[OverlaySel] directly.
        if (Busy || OverlaySel<0 || OverlaySel>=OClips.Count) return;
        // The snapshot must be taken before the action runs, so that Commit records the state to
        // return to on undo.
        string before = Snap();
        a();
        Commit(before);
        PausePlayback();
        UpdateTitle();
        timeline.Invalidate();
        preview.Invalidate();
        UpdateOvInspector();
    }

    /* Modifica "in diretta" (durante un trascinamento): a differenza di
     * OvEdit non tocca la storia, aggiorna solo inspector e anteprima;
     * se richiesto toglie anche l'inseguimento. */
    public void OvLive(OClip o, bool dropTrack)
    {
        // Unlike OvEdit, this records no history step. Tracking data is dropped only when asked
        // for and when the clip has some.
        if (dropTrack && o.HasTrack) DropTrack(o);
        PausePlayback();
        UpdateOvInspector();
        preview.Invalidate();
    }

    /// <summary>
    /// Follow, Ref and Track are cleared together.
    /// </summary>
    static void DropTrack(OClip o) { o.Follow=false; o.Ref=null; o.Track=null; }

    /// <summary>
    /// Removing tracking goes through OvEdit, so it can be undone.
    /// </summary>
    public void RemoveTrackSel()
    {
        OvEdit(() => DropTrack(OClips[OverlaySel]));
    }

    /* --- Inspector dell'immagine selezionata -------------------- */
    static void SetNum(NumericUpDown n, double v)
    {
        // Clamping first keeps a value outside Minimum..Maximum from making NumericUpDown throw.
        // The field holds the value rounded as shown, which ApplyKeyframe compares against.
        n.Value = (decimal)Math.Round(Math.Max((double)n.Minimum,
          Math.Min((double)n.Maximum, v)), n.DecimalPlaces);
    }

    Panel BuildOverlayInspector()
    {
        // Rows are placed with a running y cursor, and every row advances it; inserting a row
        // pushes the rows below it down.
        Panel p = new Panel{ BackColor=Theme.BackgroundDark, AutoScroll=true };
        int x = 14, y = 10;
        // Factory for the numeric fields: position, range, decimal places and step, all 84 pixels
        // wide.
        Func<int,int,double,double,int,double,NumericUpDown> num = (nx,ny,mn,mx,dec,inc) =>
          new NumericUpDown{ Left=nx, Top=ny, Width=84, DecimalPlaces=dec,
            Minimum=(decimal)mn, Maximum=(decimal)mx, Increment=(decimal)inc,
            BackColor=Theme.BackgroundLight, ForeColor=Theme.Text,
            BorderStyle=BorderStyle.FixedSingle };
        p.Controls.Add(Lbl("IMMAGINE SOPRA IL VIDEO", x,y,250,Theme.Dim,Theme.CaptionFontBold)); y+=24;
        oName   = Lbl("", x,y,252, Theme.Text, Theme.BodyFontBold); oName.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        p.Controls.Add(oName); y+=30;
        /* Disegnare o cancellare sopra un'immagine modifica una copia:
         * il file originale resta com'è. */
        bOPaint = Btn("✎  Modifica con il pennello", x, y, 252, 30,
          Theme.AccentDark, () => PaintSelected(),
          "Dipingi o cancella sull'immagine con il pennello (si modifica una copia: il file originale resta com'è)", null);
        bOPaint.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        p.Controls.Add(bOPaint); y+=38;
        // Start may be 0; duration has a minimum of 0.1 s.
        p.Controls.Add(Lbl("Inizio (s)", x,y+3,90, Theme.Dim)); numOStart = num(100,y,0,99999,2,0.1); p.Controls.Add(numOStart); y+=30;
        p.Controls.Add(Lbl("Durata (s)", x,y+3,90, Theme.Dim)); numODur   = num(100,y,0.1,99999,2,0.1); p.Controls.Add(numODur); y+=34;
        /* Posizione e dimensione si possono anche inserire a mano, per
         * mettere l'immagine esattamente dove serve. */
        p.Controls.Add(Lbl("Posizione X / Y (%)   50 = centro", x,y,252,Theme.Dim)); y+=22;
        // X and Y range from -100 to 200 percent, so the centre can be placed up to a full frame
        // outside the video on each side.
        numOX = num(x,     y,-100,200,1,1); numOY = num(x+90,y,-100,200,1,1);
        // Edits go to the working object from OvWork(o) and are written back with OvStore(o, m)
        // rather than changing o directly; every position, scale, opacity and warp edit here
        // follows this pair.
        bOCenter = Btn("Centra", x+182,y-1,70,26, Theme.BackgroundLight, () => OvEdit(() => {
            OClip o = OClips[OverlaySel]; OClip m = OvWork(o);
            m.CenterX=0.5; m.CenterY=0.5; OvStore(o,m); }),
          "Mette l'immagine al centro del video", null);
        p.Controls.AddRange(new Control[]{ numOX, numOY, bOCenter }); y+=36;
        p.Controls.Add(Lbl("Dimensione (% della larghezza)", x,y,200, Theme.Dim));
        oScaleLbl = Lbl("30%", 190,y,76, Theme.Text, null); oScaleLbl.TextAlign=ContentAlignment.MiddleRight;
        oScaleLbl.Anchor = AnchorStyles.Top|AnchorStyles.Right; p.Controls.Add(oScaleLbl); y+=22;
        // Scale is percent of the video width, 2 to 300, stored divided by 100 (30 gives 0.3).
        oScale = new Slim{ Min=2, Max=300, Default=30, Left=x-6, Top=y,
          Width=264, BackColor=Theme.BackgroundDark, Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right };
        p.Controls.Add(oScale); y+=30;
        p.Controls.Add(Lbl("Rotazione (gradi)", x,y+3,120, Theme.Dim)); numORot = num(140,y,-360,360,1,1); p.Controls.Add(numORot); y+=34;
        // Clearing Warp returns the image to a plain rectangle; the button is enabled only when
        // the shown state has a warp.
        bOUnwarp = Btn("Azzera deformazione", x, y, 252, 28, Theme.BackgroundLight, () => OvEdit(() => {
            OClip o=OClips[OverlaySel]; OClip m=OvWork(o); m.Warp=null; OvStore(o,m); }),
          "Riporta l'immagine rettangolare (la deformazione si fa con Ctrl + trascinando un angolo nel viewer)", null);
        bOUnwarp.Anchor = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        p.Controls.Add(bOUnwarp); y+=36;
        p.Controls.Add(Lbl("Opacità", x,y,120, Theme.Dim));
        oOpLbl = Lbl("100%", 190,y,76, Theme.Text, null); oOpLbl.TextAlign=ContentAlignment.MiddleRight;
        oOpLbl.Anchor = AnchorStyles.Top|AnchorStyles.Right; p.Controls.Add(oOpLbl); y+=22;
        oOp = new Slim{ Min=0, Max=100, Default=100, Left=x-6, Top=y,
          Width=264, BackColor=Theme.BackgroundDark, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right };
        p.Controls.Add(oOp); y+=34;
        p.Controls.Add(Lbl("Dissolvenza: entrata / uscita (s)", x,y,252, Theme.Dim)); y+=22;
        numOFi = num(x, y, 0,99999,2,0.1); numOFo = num(x+90,y,0,99999,2,0.1);
        p.Controls.AddRange(new Control[]{ numOFi, numOFo });
        tips.SetToolTip(numOFi, "L'immagine compare gradualmente in questo tempo (0 = subito)");
        tips.SetToolTip(numOFo, "L'immagine scompare gradualmente in questo tempo prima della"
          + " fine (0 = di colpo)");
        y+=38;
        p.Controls.Add(new Panel{ Left=x, Top=y-10, Width=252, Height=1,
          BackColor=Theme.Line });
        p.Controls.Add(Lbl("SEGUI IL VIDEO", x,y,250,Theme.Dim,Theme.CaptionFontBold)); y+=24;
        p.Controls.Add(new Label{ Text="Metti l'immagine nel punto giusto del fotogramma "
            + "attuale (per esempio sopra l'etichetta di una bottiglia), poi premi "
            + "\"Segui il video\": il programma segue il movimento e, se vuoi, "
            + "deforma l'immagine come il video.",
          Left=x, Top=y, Width=252, Height=78, ForeColor=Theme.Dim,
          Font=Theme.CaptionFont, Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right });
        y+=82;
        p.Controls.Add(Lbl("Deformazione", x, y+3, 100, Theme.Dim));
        // The list index (0 to 2) is stored directly as the clip's Mode; the default is 2,
        // perspective.
        cmbOMode = new ComboBox{ Left=110,Top=y,Width=142,
          DropDownStyle=ComboBoxStyle.DropDownList, FlatStyle=FlatStyle.Flat,
          BackColor=Theme.BackgroundLight, ForeColor=Theme.Text };
        cmbOMode.Items.AddRange(new object[]{ "Solo spostamento",
          "Sposta, scala e ruota", "Prospettiva (si deforma)" });
        cmbOMode.SelectedIndex = 2;
        p.Controls.Add(cmbOMode); y+=36;
        bOFollow = Btn("Segui il video", x, y, 124, 32, Theme.AccentDark, () =>
          FollowVideoClicked(),
          "Analizza il movimento del video a partire dal fotogramma "
          + "attuale (i movimenti fatti a mano nei fotogrammi chiave vengono "
          + "annullati, i ridisegni restano)", null);
        bOUnfollow = Btn("Rimuovi", x+130, y, 122, 32, Theme.BackgroundLight, () => RemoveTrackSel(),
          "Toglie l'inseguimento: l'immagine resta ferma", null);
        p.Controls.AddRange(new Control[]{ bOFollow, bOUnfollow }); y+=40;
        oTrackLbl = Lbl("", x, y, 252, Theme.Dim); p.Controls.Add(oTrackLbl); y+=30;
        bODel = Btn("✕  Elimina immagine", x, y, 252, 30, Theme.BackgroundLight, () => DeleteSel(), "Elimina l'immagine selezionata (Canc)");
        p.Controls.Add(bODel);

        // Every numeric field goes through ApplyOv, which reads all fields together rather than
        // only the one that changed.
        numOStart.ValueChanged += (s,e) => ApplyOv();
        numODur.ValueChanged   += (s,e) => ApplyOv();
        numOX.ValueChanged     += (s,e) => ApplyOv();
        numOY.ValueChanged     += (s,e) => ApplyOv();
        numORot.ValueChanged   += (s,e) => ApplyOv();
        numOFi.ValueChanged    += (s,e) => ApplyOv();
        numOFo.ValueChanged    += (s,e) => ApplyOv();
        // The index is read before OvEdit, and uiSet stops this from firing when UpdateOvInspector
        // sets the list.
        cmbOMode.SelectedIndexChanged += (s,e) => {
            if (uiSet || OverlaySel<0 || OverlaySel>=OClips.Count) return;
            int mi = cmbOMode.SelectedIndex;
            OvEdit(() => OClips[OverlaySel].Mode = mi); };
        /* Dimensione e opacità: lo stato si fotografa all'inizio del
         * trascinamento. */
        oScale.DragStart += (s,e) => sliderBefore = Snap();
        /* Durante il trascinamento cambia l'immagine e l'etichetta a ogni
         * scatto senza fissare nulla nella storia: la modifica si mette
         * nella storia una volta sola, al rilascio. */
        oScale.ValueChanged += (s,e) => {
            // Same guard as ApplyOv: no edit while uiSet is raised or without a valid selection.
            if (uiSet || OverlaySel<0 || OverlaySel>=OClips.Count) return;
            PausePlayback(); OClip o = OClips[OverlaySel]; OClip m = OvWork(o);
            m.Scale = oScale.Value/100.0; OvStore(o,m);
            oScaleLbl.Text = oScale.Value + "%"; preview.Invalidate(); };
        // The snapshot from DragStart is committed once, on release, so a whole drag is a single
        // undo step.
        oScale.DragEnd += (s,e) => { Commit(sliderBefore); UpdateTitle(); };
        // Opacity follows the same pattern as scale: snapshot at drag start, live updates, one
        // commit on release.
        oOp.DragStart += (s,e) => sliderBefore = Snap();
        oOp.ValueChanged += (s,e) => {
            if (uiSet || OverlaySel<0 || OverlaySel>=OClips.Count) return;
            PausePlayback(); OClip o = OClips[OverlaySel]; OClip m = OvWork(o);
            m.Opacity = oOp.Value/100.0; OvStore(o,m);
            oOpLbl.Text = oOp.Value + "%"; preview.Invalidate(); };
        oOp.DragEnd += (s,e) => { Commit(sliderBefore); UpdateTitle(); };
        return p;
    }

    void ApplyOv()
    {
        // Returns while the inspector is being filled, while Busy, or without a valid selection.
        if (uiSet || Busy || OverlaySel<0 || OverlaySel>=OClips.Count) return;
        OClip o = OClips[OverlaySel];
        // Percent fields become fractions: X = 50 gives 0.5, the centre.
        decimal fiv = numOFi.Value, fov = numOFo.Value;
        double st = (double)numOStart.Value, du=(double)numODur.Value;
        /* Posizione in percento del video: 50 = centro. */
        double x=(double)numOX.Value/100.0, y=(double)numOY.Value/100.0;
        double r=(double)numORot.Value;
        // All fields are passed to KeyframeApplier at once, and OvEdit wraps it so the change is
        // one undo step.
        OvEdit(new KeyframeApplier { o = o, fiv = (double)fiv, fov = (double)fov, st = st, du = du, x = x, y = y, r = r, owner = this }.ApplyKeyframe);
    }

    void UpdateOvInspector()
    {
        // Does nothing until the inspector has been built (inspectorOv set) or without a valid
        // selection.
        if (OverlaySel<0 || OverlaySel>=OClips.Count || inspectorOv==null) return;
        OClip o = OClips[OverlaySel];
        // The previous uiSet is saved and restored, not just set to false, so an outer caller that
        // raised it keeps it raised.
        bool was = uiSet;
        uiSet = true;
        // The number shown is 1-based, so the first clip appears as "1.".
        oName.Text = (OverlaySel+1) + ".  " + (IsPaintFile(o.File) ? "Disegno"
          : Path.GetFileName(o.File));
        bOPaint.Text = IsPaintFile(o.File) ? "✎  Disegna / cancella" : "✎  Modifica con il pennello";
        // Position, rotation, scale, opacity and warp come from OvShow(o), while start, duration
        // and fades come from the clip itself.
        OClip vis = OvShow(o);
        SetNum(numOStart, o.Start); SetNum(numODur, o.Duration);
        SetNum(numOX, vis.CenterX*100); SetNum(numOY, vis.CenterY*100); SetNum(numORot, vis.Rot);
        SetNum(numOFi, o.FadeIn); SetNum(numOFo, o.FadeOut);
        // Scale 0.3 shows as 30; SetSilently raises no ValueChanged.
        oScale.SetSilently((int)Math.Round(vis.Scale*100));
        oScaleLbl.Text = oScale.Value + "%";
        oOp.SetSilently((int)Math.Round(vis.Opacity*100));
        oOpLbl.Text = oOp.Value + "%";
        // Mode is clamped to 0..2 so an out-of-range value cannot make SelectedIndex throw.
        cmbOMode.SelectedIndex = Math.Max(0, Math.Min(2, o.Mode));
        // Ref holds two values per point and Track one Ref-sized block per frame. For example, Ref
        // of 8 values gives 4 points, and Track of 800 values then gives 100 frames.
        oTrackLbl.Text = (o.Follow && o.HasTrack)
          ? "Inseguimento attivo (" + o.Ref.Length/2 + " punti, "
            + o.Track.Length/o.Ref.Length + " fotogrammi)"
          : "Inseguimento non attivo";
        bOUnfollow.Enabled = o.HasTrack;
        bOUnwarp.Enabled = vis.HasWarp;
        uiSet = was;
        /* L'elenco dei fotogrammi chiave di questa immagine. */
        RefreshKeyPanel();
    }

    // --- Disegno delle immagini sopra il video -------------------
    // DrawOverlays disegna tutte le immagini visibili nel fotogramma
    // attuale e, sopra, il contorno con gli angoli dell'immagine
    // selezionata.

    void DrawOverlays(Graphics g)
    {
        // Nothing is drawn without overlays or while the media player is showing.
        if (OClips.Count==0 || (media!=null && media.Visible)) return;
        SizeF size = PreviewImageSize();
        int w = (int)size.Width, h = (int)size.Height;
        // Skips drawing when the image area is under 4 pixels on either side.
        if (w<4 || h<4) return;
        // Origine dell'immagine nel viewer; si disegna solo dentro
        // l'immagine e nella parte visibile.
        int x0 = ViewOrigin().X, y0 = ViewOrigin().Y;
        // vis is the part of the control that needs repainting. Drawing is clipped to its overlap
        // with the image rectangle at the view origin.
        Rectangle vis = Rectangle.Intersect(Rectangle.Ceiling(g.ClipBounds),
          new Rectangle(0, 0, preview.ClientSize.Width, preview.ClientSize.Height));
        g.SetClip(Rectangle.Intersect(new Rectangle(x0, y0, w, h), vis));
        // Tutte le immagini visibili in questo fotogramma, nell'ordine
        // dell'elenco: ciascuna deformata solo per la parte visibile.
        for (int i=0;i<OClips.Count;i++) {
            OClip o = OClips[i];
            // A clip is active from Start, with a tiny tolerance for rounding, up to but not
            // including End.
            if (Playhead < o.Start-0.000001 || Playhead >= o.End) continue;
            // Both the keyframed state and the corner quad are taken at the time since the clip's
            // start, in image pixels.
            OClip sh = ImageWarper.KeyframeClipAt(o, Playhead-o.Start, w, h);
            PointF[] q = ImageWarper.QuadAt(o, Playhead-o.Start, w, h);
            Rectangle okR;
            // The repaint area is moved into image coordinates, so only that part is warped; okR
            // returns the area actually produced. Opacity is multiplied by the fade factor at this
            // moment.
            using (Bitmap b0 = ImageWarper.WarpBitmap(ImageWarper.Load(sh.File), q, w, h,
                       sh.Opacity*o.FadeFactor(Playhead-o.Start),
                       new Rectangle(vis.X-x0, vis.Y-y0, vis.Width, vis.Height), out okR))
            {
                if (b0 != null) {
                    // Luminosità dell'anteprima: cambia solo la vista,
                    // mai l'esportazione.
                    if (pvBright==0)
                        g.DrawImageUnscaled(b0, x0+okR.X, y0+okR.Y);
                    else {
                        using (ImageAttributes ia=BrightAttrs())
                            g.DrawImage(b0, new Rectangle(x0+okR.X, y0+okR.Y,
                                okR.Width, okR.Height), 0, 0, okR.Width, okR.Height,
                                GraphicsUnit.Pixel, ia);
                    }
                }
            }
        }
        // The clip is removed so the outline and corner handles can extend past the image edges.
        g.ResetClip();

        // No outline in paint mode, without a selection, or when the selected clip is not active
        // at the playhead.
        if (OverlaySel<0 || OverlaySel>=OClips.Count || paintMode) return;
        OClip selOv = OClips[OverlaySel];
        if (Playhead < selOv.Start-0.000001 || Playhead >= selOv.End) return;
        // Contorno e angoli dell'immagine selezionata; durante la
        // rotazione anche l'angolo in gradi.
        PointF[] pts = ImageWarper.QuadAt(selOv, Playhead-selOv.Start, w, h);
        // Corners are moved from image coordinates to viewer coordinates.
        for (int k=0;k<4;k++) pts[k] = new PointF(pts[k].X+x0, pts[k].Y+y0);
        var sm = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen dark = new Pen(Color.Black,3))   g.DrawPolygon(dark, pts);
        using (Pen lite = new Pen(Color.White,1.5f))g.DrawPolygon(lite, pts);
        // Handles turn to the selection colour while Ctrl is held or while ovMode is 4.
        using (SolidBrush hd = new SolidBrush(
                   (Control.ModifierKeys & Keys.Control)!=0 || ovMode==4
                   ? Theme.Sel : Color.White)) {
            for (int k=0;k<4;k++) { g.FillRectangle(hd, pts[k].X-5, pts[k].Y-5, 10, 10);
              g.DrawRectangle(Pens.Black, pts[k].X-5, pts[k].Y-5, 10, 10); }
        }
        // With ovMode 3, the angle is drawn at the centre of the quad. ovWorkObj is used when
        // present, so the live value appears during the drag.
        if (ovMode==3) {
            // The invariant culture always gives a dot decimal, for example "12.5°".
            string degs = (ovWorkObj ?? selOv).Rot.ToString("0.#",
              System.Globalization.CultureInfo.InvariantCulture) + "°";
            PointF at = Centroid(pts); SizeF m = g.MeasureString(degs, Theme.BodyFontBold);
            g.FillRectangle(Brushes.Black, at.X-m.Width/2-4, at.Y-m.Height/2-2,
              m.Width+8, m.Height+4);
            g.DrawString(degs, Theme.BodyFontBold, Brushes.White, at.X-m.Width/2, at.Y-m.Height/2);
        }
        // The caller's smoothing mode is restored.
        g.SmoothingMode = sm;
    }

    /* Stesso quadrilatero in coordinate del viewer, così la selezione vede
     * (e trascina) l'immagine dov'è davvero ora. */
    PointF[] OvDisplayQuad(OClip o)
    {
        // Computes the same quad as the outline in DrawOverlays, so a hit test matches what is
        // drawn.
        SizeF size = PreviewImageSize();
        int px = ViewOrigin().X, py = ViewOrigin().Y;
        PointF[] pts = ImageWarper.QuadAt(o, Playhead-o.Start,
          (int)size.Width, (int)size.Height);
        for (int k=0;k<4;k++) pts[k] = new PointF(pts[k].X+px, pts[k].Y+py);
        return pts;
    }

    /* Punto dentro un quadrilatero convesso: lo stesso segno su tutti
     * i lati. */
    static bool InQuad(PointF p, PointF[] q)
    {
        // Counts on which side of each edge the point lies, using the sign of the cross product. A
        // zero result, a point on the edge line, counts as neither.
        int dentro=0, fuori=0;
        for (int i=0;i<4;i++) {
            PointF a=q[i], b=q[(i+1)%4];
            double cr = (b.X-a.X)*(p.Y-a.Y) - (b.Y-a.Y)*(p.X-a.X);
            if (cr>0) dentro++; else if (cr<0) fuori++;
        }
        // Inside when no edge has the point on the opposite side, whichever way the corners wind.
        // For a square wound either way, its centre gives four results of one sign.
        return dentro==0 || fuori==0;
    }

    static PointF Centroid(PointF[] q)
    {
        // Plain average of the four corners, used to place the rotation label.
        return new PointF(q.Average(p=>p.X), q.Average(p=>p.Y));
    }

    static double Dist(PointF a, PointF b)
    {
        // Straight-line distance between two points in pixels.
        return Math.Sqrt((a.X-b.X)*(a.X-b.X) + (a.Y-b.Y)*(a.Y-b.Y));
    }
}
