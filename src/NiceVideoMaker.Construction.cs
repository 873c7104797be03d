/*
 * Holds the editor window's state: the main clips, which play back to back, plus audio and overlay
 * clips with their own selection indices, undo and redo lists of strings, caches, and references
 * to every control. The constructor builds the window from a header, a status bar and a horizontal
 * split container. The upper half holds the viewer, a splitter and a right-hand inspector host;
 * the lower half holds the timeline, pool and timeline bar. It then wires a 33 ms playback timer,
 * a 70 ms polling timer, file drag and drop and closing, and calls UpdateAll once every control
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

partial class NiceVideoMaker : Form
{
    const double RotZone = 52;
    public const string PipeName = "NiceVideoMaker_pipe_v1";
    /// <summary>
    /// Length of one frame at 30 frames per second, about 0.0333 seconds.
    /// </summary>
    const double FrameDur = 1.0 / 30.0;

    // ---------------------------------------------------------------- data
    public List<Clip> Clips = new List<Clip>();
    public List<AClip> AClips = new List<AClip>();
    public int AudioSel = -1;
    public List<OClip> OClips = new List<OClip>();
    public int OverlaySel = -1;
    int sel = -1;
    /// <summary>
    /// Selecting a main clip (any value of 0 or more) clears the audio and overlay selections, so
    /// only one kind of clip is selected at a time; assigning -1 leaves those selections as they
    /// were.
    /// </summary>
    public int Sel
    {
        get { return sel; }
        set { sel = value; if (value >= 0) { AudioSel = -1; OverlaySel = -1; } }
    }
    public double Playhead = 0;                      // absolute timeline time
    public bool Busy;
    string projectPath;
    bool dirty;
    bool startupImport;
    readonly List<string> undo = new List<string>(), redo = new List<string>();
    readonly object cacheLock = new object();
    /// <summary>
    /// Keys compare without regard to letter case, so two paths that differ only in case share one
    /// entry.
    /// </summary>
    readonly Dictionary<string, Wave> waves = new Dictionary<string, Wave>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Strip> strips = new Dictionary<string, Strip>(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> loading = new HashSet<string>();
    /// <summary>
    /// Windows shell comparison that treats runs of digits as numbers, so "clip2" sorts before
    /// "clip10".
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int StrCmpLogicalW(string a, string b);

    /// <summary>
    /// Main clips sit end to end, so the sequence length is the sum of their durations; an empty
    /// list gives 0.
    /// </summary>
    public double Total
    {
        get { double t = 0; foreach (var c in Clips) t += c.Dur; return t; }
    }
    /// <summary>
    /// Audio and overlay clips can run past the last main clip. For example, with Total 10 and an
    /// audio clip ending at 12.5, the result is 12.5.
    /// </summary>
    public double ContentEnd
    {
        get
        {
            double t = Total;
            foreach (var a in AClips) t = Math.Max(t, a.End);
            foreach (var o in OClips) t = Math.Max(t, o.End);
            return t;
        }
    }
    /// <summary>
    /// Sums the durations of the clips before index i. With durations 4, 3 and 5, ClipStart(2) is
    /// 7. An index of 0 or less gives 0, and an index past the end gives Total, because the loop
    /// also stops at Clips.Count.
    /// </summary>
    public double ClipStart(int i)
    {
        double t = 0;
        for (int k = 0; k < i && k < Clips.Count; k++) t += Clips[k].Dur;
        return t;
    }

    // ---------------------------------------------------------------- UI refs
    TimelineView timeline;
    PictureBox preview;
    WmpHost media;
    Panel viewerHost;
    Label hint, timeLbl, statusLbl, statusRight, clipName, durationLabel, volClipLbl, volMusicLbl, musicName, titleLbl;
    Slim seekBar, volClip;
    Slim zoomBar, zoomClip;
    Label zoomClipLbl;
    NumericUpDown numPX, numPY;
    Button bCenter;
    NumericUpDown numFrom, numTo, numVideoFadeIn, numVideoFadeOut, numAFi, numAFo, numTrans;
    Button playBtn, cancelBtn, exportBtn, bDetach, bFrame, bLib, bImg;
    ProgressBar progress;
    Panel inspector, pool, tlBar, header, transport;
    Panel inspectorHost, inspectorOv;
    Action layoutTransportHook;
    bool timeCompact;

    // viewer interaction
    float viewZoom = 1f, viewPanX, viewPanY;
    bool viewPanning;
    Point vpStart;
    float viewPanStartX, viewPanStartY;
    Bitmap viewBmp;
    Button viewZoomBtn;
    Button brightReset;
    bool paintMode;

    Control[] clipCtrls;
    ListView poolList;
    ImageList poolImgs;
    ToolTip tips = new ToolTip();
    bool uiSet;
    string sliderBefore;
    /// <summary>
    /// Read once when the form is created, defaulting to 0 when no setting is stored.
    /// </summary>
    int pvBright = Settings.GetInt("PreviewBrightness", 0);
    Bitmap lastFrame;

    // ---------------------------------------------------------------- brightness

    Slim brightBar;
    Label brightLbl;

    // ---------------------------------------------------------------- playback

    bool playing, sawPlaying, proxyLoaded;
    double pendingSeek = -1;
    string proxyFile, proxyKey;
    Timer timer;
    bool frameBusy, framePending;

    // ---------------------------------------------------------------- overlay inspector

    Label oName, oScaleLbl, oOpLbl, oTrackLbl;
    NumericUpDown numOStart, numODur, numOX, numOY, numORot;
    Slim oScale, oOp;
    NumericUpDown numOFi, numOFo;
    ComboBox cmbOMode;
    Button bOCenter, bOFollow, bOUnfollow, bODel, bOUnwarp;
    readonly Dictionary<string, Bitmap> ovThumbs = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
    int ovMode;
    int ovCorner;
    Point ovStart;
    double overlayStartX, overlayStartY, overlayStartScale, ovDist0, ovRot0, overlayStartAngle;
    string ovBefore;

    Bitmap baseCache, baseCacheSrc;
    RectangleF baseCacheRect;
    Size baseCacheSize;
    bool panning;
    int panIdx;
    Point panStart;
    double panPX0, panPY0;
    string panBefore;
    Bitmap panThumb;
    bool zoomShow;
    int zoomIdx;
    Button bSpeed;
    AClip aClipboard;
    bool noSnap;

    readonly List<string> pendingOpen = new List<string>();
    Timer openTimer;
    static System.Threading.Mutex singleInstanceMutex;

    // ---------------------------------------------------------------- paint

    int pTool;
    float pSize = 40f;
    float pHard = 0.6f;
    int pOpac = 100;
    Color pColor = Color.FromArgb(230, 40, 40);
    Panel paintPanel;
    Slim pSizeBar, pHardBar, pOpBar;
    Label pSizeLbl, pHardLbl, pOpLbl;
    Button[] pToolBtns, pSelBtns, pApplyBtns;
    int pApplyTop;
    bool pApplyShown;
    Button pColorBtn, bOPaint, pDropBtn;
    HsvPicker pPicker;
    TextBox pHexBox;
    NumericUpDown[] pRgb;
    bool pSyncing;
    Color pHover = Color.Black;
    bool pHoverOk;
    OClip pEditO;
    string pCurFile;
    bool painting, pAdjust;
    Point pAdjStart;
    float pAdjSize0, pAdjHard0;
    Point pAdjAnchor;
    Point pMouse;
    bool pMouseIn;
    int[] pBase;
    byte[] strokeCoverage;
    Rectangle pDirty;
    PointF pLast;
    OvImage pCur;
    readonly List<PaintPatch> pUndoL = new List<PaintPatch>(), pRedoL = new List<PaintPatch>();
    readonly HashSet<string> pDirtyFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    Timer pTimer;
    Cursor pBlankCur;
    static int paintSeq;
    bool pSelPoly;
    readonly List<PointF> pPoly = new List<PointF>();
    int selMode;
    PointF selA, selB, selM0, selC0;
    PointF[] selQ0;
    double selDist0, selAng0;
    int selCorner;
    Point selMouse;
    bool fActive, fMoved;
    OvImage fImg;
    PointF[] fQuad;
    int[] fBase;
    int[] liftBefore;
    Rectangle fDirty, fHole;
    string fFile;

    // ---------------------------------------------------------------- keyframes

    Panel keyPanel;
    ListBox keyList;
    Button bKeyDel, bKeyReset;
    Label keyHint;
    bool keySync;
    readonly List<OKey> keyItems = new List<OKey>();
    OClip ovWorkObj;

    // ---------------------------------------------------------------- construction

    public NiceVideoMaker()
    {
        // The constructor's event handlers share the form and the split container through this
        // scope object instead of through fields.
        var scope = new MainLayoutScope();
        scope.editor = this;
        Text = "Nice Video Maker";
        if (Res.AppIcon != null) Icon = Res.AppIcon;
        ClientSize = new Size(1320, 800);
        MinimumSize = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.BackgroundDarkest;
        ForeColor = Theme.Text;
        Font = Theme.BodyFont;
        KeyPreview = false;
        tips.InitialDelay = 400;

        // Horizontal orientation puts Panel1 above Panel2. FixedPanel.Panel2 keeps the lower
        // half's height when the window resizes, so the upper half takes the change.
        scope.main = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal,
            BackColor = Theme.BackgroundDarkest, SplitterWidth = 5, FixedPanel = FixedPanel.Panel2 };
        scope.main.Panel1.BackColor = Theme.BackgroundDark;
        scope.main.Panel2.BackColor = Theme.BackgroundDark;
        // WinForms docks the controls added last first, so the header and status bar claim the top
        // and bottom edges before the Fill split container takes the space left over.
        Panel status = BuildStatus();
        header = BuildHeader();
        Controls.Add(scope.main);
        Controls.Add(status);
        Controls.Add(header);

        Panel viewer = BuildViewer();
        pool = BuildPool();
        inspector = BuildInspector();
        inspectorOv = BuildOverlayInspector();
        paintPanel = BuildPaintPanel();
        // The clip inspector, the overlay inspector and the paint panel all fill this host and
        // take turns through Visible; here only the clip inspector starts visible.
        inspectorHost = new Panel { Dock = DockStyle.Right, Width = 280, BackColor = Theme.BackgroundDark };
        inspector.Dock = DockStyle.Fill;
        inspectorOv.Dock = DockStyle.Fill;
        inspectorHost.Controls.Add(inspector);
        inspectorHost.Controls.Add(inspectorOv);
        inspectorOv.Visible = false;
        paintPanel.Dock = DockStyle.Fill;
        inspectorHost.Controls.Add(paintPanel);
        paintPanel.Visible = false;
        keyPanel = BuildKeyPanel();
        inspectorHost.Controls.Add(keyPanel);
        // Stored paint settings replace the field defaults before PaintPanelSync runs. Hardness is
        // stored as a percentage, so the default 60 becomes 0.6.
        pSize = Settings.GetInt("PaintSize", 40);
        pHard = Settings.GetInt("PaintHard", 60) / 100f;
        PaintPanelSync();

        scope.main.Panel1.Controls.Add(viewer);
        // The splitter is added after the viewer and before the inspector host, so under reverse
        // docking it sits just left of the host. MinSize keeps the inspector at least 280 px wide
        // and MinExtra keeps at least 420 px for the viewer.
        var splitter = new Splitter { Dock = DockStyle.Right, Width = 7, BackColor = Theme.BackgroundDarkest,
            MinSize = 280, MinExtra = 420, Cursor = Cursors.VSplit };
        scope.main.Panel1.Controls.Add(splitter);
        scope.main.Panel1.Controls.Add(inspectorHost);
        // Clamps the stored width to 280–760, so a stored 900 becomes 760 and 100 becomes 280;
        // each splitter move writes the new width back.
        inspectorHost.Width = Math.Max(280, Math.Min(760, Settings.GetInt("InspectorWidth", 280)));
        splitter.SplitterMoved += (s, e) => Settings.Set("InspectorWidth", inspectorHost.Width);

        // The timeline gets a reference to the form. Because it is added first, the timeline bar
        // and pool dock before it and it fills what remains.
        timeline = new TimelineView(this) { Dock = DockStyle.Fill };
        tlBar = BuildTlBar();
        scope.main.Panel2.Controls.Add(timeline);
        scope.main.Panel2.Controls.Add(pool);
        scope.main.Panel2.Controls.Add(tlBar);
        // The layout handler runs once the split container's window handle exists.
        scope.main.HandleCreated += scope.OnMainResize;

        // 33 ms gives about 30 ticks per second, close to FrameDur. This timer is only created
        // here, not started.
        timer = new Timer { Interval = 33 };
        timer.Tick += (s, e) => PlayTick();
        // This timer starts at once and polls every 70 ms for the whole life of the form; the
        // previous state it compares against starts at false.
        var ctrlTimer = new Timer { Interval = 70 };
        scope.lastCtrl = false;
        ctrlTimer.Tick += scope.OnCtrlStateCheck;
        ctrlTimer.Start();

        AllowDrop = true;
        // Offers a copy only when the data is a file list, so any other drag is refused before it
        // can reach DragDrop.
        DragEnter += (s, e) =>
        {
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        };
        DragDrop += (s, e) => HandleFileDrop((string[])e.Data.GetData(DataFormats.FileDrop), -1);
        FormClosing += new FormClosingEventHandler(HandleFormClosing);
        UpdateAll();
    }

    /// <summary>
    /// Wraps the click action in a scope object, so each button keeps its own action. A null tip
    /// adds no tooltip and a null font falls back to the body font.
    /// </summary>
    Button Btn(string text, int x, int y, int w, int h, Color back, Action click, string tip, Font font = null)
    {
        var scope = new ButtonClickScope();
        scope.click = click;
        // TabStop is off, so these buttons never take keyboard focus through Tab.
        var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = h, FlatStyle = FlatStyle.Flat,
            BackColor = back, ForeColor = Theme.Text, Font = font ?? Theme.BodyFont, Cursor = Cursors.Hand,
            TabStop = false, UseVisualStyleBackColor = false };
        b.FlatAppearance.BorderSize = 0;
        // Hover lightens the base colour by 22, and pressing uses Lighten with 0.
        b.FlatAppearance.MouseOverBackColor = Theme.Lighten(back, 22);
        b.FlatAppearance.MouseDownBackColor = Theme.Lighten(back, 0);
        b.Click += scope.OnClick;
        if (tip != null) tips.SetToolTip(b, tip);
        return b;
    }

    Label Lbl(string text, int x, int y, int w, Color col, Font f = null)
    {
        // Height is fixed at 20 px, and AutoEllipsis cuts text that is too long for the width with
        // an ellipsis instead of wrapping it.
        return new Label { Text = text, Left = x, Top = y, Width = w, Height = 20, ForeColor = col,
            Font = f ?? Theme.BodyFont, AutoEllipsis = true };
    }

    Panel BuildHeader()
    {
        var scope = new HeaderScope();
        scope.owner = this;
        scope.titlePanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Theme.BackgroundMid };
        // When the logo image cannot be loaded, a text title in the accent colour takes its place
        // at roughly the same spot.
        Bitmap logo = Res.Image("logo_scritta.png");
        if (logo != null)
            scope.titlePanel.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent, Left = 12, Top = 4, Width = 200, Height = 40 });
        else
            scope.titlePanel.Controls.Add(new Label { Text = "Nice Video Maker", Left = 16, Top = 8, Width = 215, Height = 32,
                Font = Theme.TitleFont, ForeColor = Theme.Accent });

        Button bNew = Btn("Nuovo progetto", 228, 9, 114, 30, Theme.BackgroundLight, () => NewProject(),
            "Svuota la timeline e la libreria e riparte da un progetto vuoto (Ctrl+N)");
        Button bImport = Btn("＋  Importa", 350, 9, 104, 30, Theme.BackgroundLight, () => PickVideos(),
            "Importa video o audio (Ctrl+I)");
        Button bOpen = Btn("Apri progetto", 462, 9, 106, 30, Theme.BackgroundLight, () => OpenProject(null),
            "Apri un progetto .evp (Ctrl+O)");
        Button bSave = Btn("Salva", 576, 9, 70, 30, Theme.BackgroundLight, () => SaveProject(false),
            "Salva il progetto (Ctrl+S)");
        Button bHelp = Btn("?", 654, 9, 32, 30, Theme.BackgroundLight, () => ShowHelp(),
            "Scorciatoie da tastiera");
        titleLbl = new Label { AutoEllipsis = true, Left = 700, Top = 14, Width = 400, Height = 22,
            ForeColor = Theme.Dim, Font = Theme.BodyFont };
        // Created at x 0 and then moved to 1154 with a right anchor, so it keeps its distance from
        // the right edge as the header widens; LayoutTitle also runs on every resize.
        exportBtn = Btn("Esporta MP4  ▸", 0, 8, 150, 32, Theme.Accent, () => DoExport(),
            "Esporta il montaggio in MP4 (Ctrl+E)", Theme.BodyFontBold);
        exportBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        exportBtn.Left = 1154;
        scope.titlePanel.Controls.AddRange(new Control[] { bNew, bImport, bOpen, bSave, bHelp, titleLbl, exportBtn });
        scope.titlePanel.Resize += scope.LayoutTitle;
        return scope.titlePanel;
    }

    Panel BuildStatus()
    {
        var scope = new StatusLayout();
        scope.owner = this;
        // Progress bar, cancel button and right-hand label are created with placeholder positions;
        // LayoutStatus places them whenever the panel resizes.
        scope.statusPanel = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Theme.BackgroundMid };
        statusLbl = new Label { Left = 12, Top = 5, Width = 520, Height = 18, ForeColor = Theme.Dim,
            Font = Theme.CaptionFont, Text = "Pronto." };
        // A range of 0–1000 lets progress move in steps of a tenth of a percent.
        progress = new ProgressBar { Left = 0, Top = 7, Width = 220, Height = 14, Minimum = 0, Maximum = 1000,
            Visible = false, Style = ProgressBarStyle.Continuous };
        // The cancel button calls FfmpegRunner.Cancel directly; like the progress bar, it starts
        // hidden.
        cancelBtn = Btn("Annulla", 0, 3, 70, 22, Theme.Red, () => FfmpegRunner.Cancel(),
            "Interrompe l'operazione in corso", Theme.CaptionFont);
        cancelBtn.Visible = false;
        statusRight = new Label { Top = 5, Width = 300, Height = 18, TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Theme.Dim, Font = Theme.CaptionFont };
        scope.statusPanel.Controls.AddRange(new Control[] { statusLbl, progress, cancelBtn, statusRight });
        scope.statusPanel.Resize += scope.LayoutStatus;
        return scope.statusPanel;
    }
}
