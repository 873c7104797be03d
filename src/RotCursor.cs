/*
 * Builds and caches a custom rotation cursor, reads key state, and provides a focusable black
 * picture box and an HSV colour picker control, plus a pixel-patch record and helpers that send
 * vector files to PdfVec or SvgRenderer by file extension. In the picker, the h, sat and val
 * fields are shared by painting, mouse picking and SetColor. The saturation/value square is cached
 * as a bitmap and rebuilt only when the hue or the size changes. Mouse down picks the drag target,
 * which then steers every move until mouse up.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal static class RotCursor {

  /// <summary>
  /// Created on the first successful Get and then reused; while it stays null, each call tries to
  /// build it again.
  /// </summary>
  private static Cursor cur;

  [DllImport("user32.dll")]
  private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);

  [DllImport("user32.dll")]
  private static extern IntPtr CreateIconIndirect(ref ICONINFO info);

  [DllImport("user32.dll")]
  private static extern bool DestroyIcon(IntPtr h);

  [DllImport("gdi32.dll")]
  private static extern bool DeleteObject(IntPtr h);

  // Cursore di rotazione 32x32 disegnato con GDI+, hotspot al centro.
  public static Cursor Get() {
    // A cursor that has already been built is returned, so the GDI+ drawing and Win32 handle work
    // happen only once.
    if (cur != null) return cur;
    try {
      using (Bitmap bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          g.Clear(Color.Transparent);
          // The arc sweeps 260 degrees, from 40 to 300. GDI+ angles run clockwise because y points
          // down. At 300 degrees the arc end on the radius-9 circle centred at (16,16) is about
          // (20.5, 8.2), and the arrowhead sits there.
          double a1 = 40.0, a2 = 300.0;
          double t = a2 * Math.PI / 180.0;
          float cx = 16f + 9f * (float)Math.Cos(t), cy = 16f + 9f * (float)Math.Sin(t);
          // freccia a punta verso il senso della rotazione ((-sin,cos) = tangente senso orario)
          float tx = -(float)Math.Sin(t), ty = (float)Math.Cos(t), nx = -ty, ny = tx;
          // Tip 6 px ahead along the tangent, base corners 5 px to each side along the normal.
          PointF[] tri = new PointF[] { new PointF(cx + tx * 6f, cy + ty * 6f),
                                        new PointF(cx + nx * 5f, cy + ny * 5f),
                                        new PointF(cx - nx * 5f, cy - ny * 5f) };
          // The wide black strokes go first and the thin white arc and filled triangle on top, so
          // the white shape gets a black border that stays visible on any background.
          using (Pen black = new Pen(Color.Black, 5f)) { g.DrawArc(black, 7f, 7f, 18f, 18f, (float)a1, (float)(a2 - a1)); g.DrawPolygon(black, tri); }
          using (Pen white = new Pen(Color.White, 2.2f)) g.DrawArc(white, 7f, 7f, 18f, 18f, (float)a1, (float)(a2 - a1));
          g.FillPolygon(Brushes.White, tri);
        }
        // GetHicon does not let us choose the hotspot. GetIconInfo gives back its mask and colour
        // bitmaps, which are reused with fIcon false and a centred hotspot to make a real cursor.
        IntPtr ha = bmp.GetHicon();
        ICONINFO ii;
        if (GetIconInfo(ha, out ii)) {
          ii.fIcon = false; ii.xHotspot = 16; ii.yHotspot = 16;
          IntPtr hc = CreateIconIndirect(ref ii);
          // GetIconInfo hands these bitmaps to the caller and CreateIconIndirect makes its own
          // copies, so they and the temporary icon are freed here.
          if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
          if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
          DestroyIcon(ha);
          if (hc != IntPtr.Zero) cur = new Cursor(hc);
        }
      }
    } catch { }
    // Any failure leaves cur null and falls back to the standard cross.
    return cur ?? Cursors.Cross;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct ICONINFO { public bool fIcon; public int xHotspot; public int yHotspot; public IntPtr hbmMask; public IntPtr hbmColor; }

}


static class Native {
  // Stato di una chiave: il bit 0x8000 indica che è premuta.                   //
  [DllImport("user32.dll")]
  private static extern short GetKeyState(int vk);
  /// <summary>
  /// GetKeyState returns a short whose high bit, 0x8000, is set while the key is held; the low bit
  /// (toggle state) is ignored.
  /// </summary>
  public static bool KeyDown(int vk) { return (GetKeyState(vk) & 0x8000) != 0; }
}

// PictureBox selezionabile, disegnata da noi, con sfondo nero.                //
class ViewPic : PictureBox {
  /// <summary>
  /// UserPaint with AllPaintingInWmPaint skips the separate background erase, so all drawing
  /// happens in the paint pass on the black background.
  /// </summary>
  public ViewPic() {
    // OptimizedDoubleBuffer = disegno fuori schermo, niente tremolio.        //
    SetStyle(ControlStyles.UserPaint
      | ControlStyles.Selectable
      | ControlStyles.AllPaintingInWmPaint
      | ControlStyles.OptimizedDoubleBuffer, true);
    TabStop = true;      // (*) PictureBox la mette a falso
    BackColor = Color.Black;
  }

  /// <summary>
  /// Returning false for every key leaves arrows and Tab to the form's normal dialog handling
  /// instead of this control's key events.
  /// </summary>
  protected override bool IsInputKey(Keys k) { return false; }
}


// Selettore colore: quadrato saturazione+luminosità a SINISTRA e striscia     //
// della tonalità a DESTRA.                                                     //
class HsvPicker : Control {
  private float h = 0f, sat = 0f, val = 1f;   // tonalità 0..360, sat 0..1, val 0..1
  private Bitmap sq;
  private int drag = 0;                      // 0 niente, 1 quadrato, 2 striscia
  /// <summary>
  /// Raised only from Pick, that is on user clicks and drags; SetColor and the Color setter do not
  /// raise it.
  /// </summary>
  public event EventHandler ColorChanged;
  // Il quadrato si ricalcola solo quando cambia la tonalità o la dimensione;    //
  // -1 è il segno "bisogna ricalcolarlo".                                      //
  private float sqHue = -1f;               // la tonalità con cui è stato disegnato sq

  public HsvPicker() {
    SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
       | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    Cursor = Cursors.Cross;
    // Goes through SetColor: (230,40,40) gives val about 0.902, sat about 0.826 and hue 0.
    Color = Color.FromArgb(230, 40, 40);
  }

  // Colore corrente (alfa sempre 255).                                         //
  public Color Color { get { return FromHsv(h, sat, val); } set { SetColor(value); } }

  /// <summary>
  /// Standard RGB to HSV; alpha is ignored. For greys (d near 0) the hue keeps its earlier value,
  /// so the square does not jump to red when a grey is set.
  /// </summary>
  public void SetColor(Color c) {
    float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
    float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
    float d = mx - mn;
    val = mx;
    sat = mx <= 0f ? 0f : d / mx;
    if (d > 0.0001f) {
      float hh;
      // C# % keeps the sign of the dividend. For r=1, g=0, b=0.5 this gives -0.5, so -30 degrees,
      // which the next check turns into 330.
      if (mx == r) hh = ((g - b) / d) % 6f;
      else if (mx == g) hh = (b - r) / d + 2f;
      else hh = (r - g) / d + 4f;
      h = hh * 60f;
      if (h < 0) h += 360f;
    }
    Invalidate();
  }

  // HSV (h 0..360, s 0..1, v 0..1) -> Color RGB                                 //
  private static Color FromHsv(float h, float s, float v) {
    // Chroma c, second component x and offset m. For h=90, s=1, v=1: c=1, x=0.5, sector 1, result
    // (128,255,0). Math.Round rounds 127.5 to the even 128.
    float c = v * s;
    float x = c * (1 - Math.Abs((h / 60f) % 2 - 1));
    float m = v - c;
    float r1, g1, b1;
    // A hue of exactly 360 wraps to sector 0, which is red again.
    switch ((int)(h / 60f) % 6) {
      case 0: r1 = c; g1 = x; b1 = 0; break;
      case 1: r1 = x; g1 = c; b1 = 0; break;
      case 2: r1 = 0; g1 = c; b1 = x; break;
      case 3: r1 = 0; g1 = x; b1 = c; break;
      case 4: r1 = x; g1 = 0; b1 = c; break;
      default: r1 = c; g1 = 0; b1 = x; break;
    }
    return Color.FromArgb(255, (int)Math.Round((r1 + m) * 255f), (int)Math.Round((g1 + m) * 255f), (int)Math.Round((b1 + m) * 255f));
  }

  // Rettangolo del quadrato saturazione: SINISTRA, occupa tutta la larghezza   //
  // tranne quella della striscia a destra.                                     //
  private Rectangle SqRect { get { return new Rectangle(0, 0, Math.Max(10, Width - 34), Height - 1); } }
  // Striscia della tonalità: DESTRA, larga 22px.                              //
  private Rectangle BarRect { get { return new Rectangle(Width - 24, 0, 22, Height - 1); } }

  /// <summary>
  /// Each pixel mixes white into the full hue colour by saturation along x, then scales by value
  /// along y. The top-left is white, the top-right the pure hue, and the bottom row black.
  /// </summary>
  private void BuildSq() {
    Rectangle r = SqRect;
    // ricalcolo solo se cambia la dimensione o la tonalità
    if (sq != null && sq.Width == r.Width && sq.Height == r.Height && sqHue == h) return;
    if (sq != null) sq.Dispose();
    sq = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    sqHue = h;
    var data = sq.LockBits(new Rectangle(0, 0, r.Width, r.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    int[] px = new int[r.Width * r.Height];
    Color hc = FromHsv(h, 1f, 1f);
    for (int y = 0; y < r.Height; y++) {
      // Math.Max(1, ...) avoids a division by zero when the rectangle is one pixel tall or wide.
      float v = 1f - (float)y / Math.Max(1, r.Height - 1);
      for (int x = 0; x < r.Width; x++) {
        float s = (float)x / Math.Max(1, r.Width - 1);
        float wht = 1f - s;
        int rr = (int)((wht + s * hc.R / 255f) * v * 255f);
        int gg = (int)((wht + s * hc.G / 255f) * v * 255f);
        int bb = (int)((wht + s * hc.B / 255f) * v * 255f);
        // Packed as 0xAARRGGBB; on little-endian Windows this is the byte order Format32bppArgb
        // stores in memory.
        px[y * r.Width + x] = unchecked((int)0xFF000000) | (rr << 16) | (gg << 8) | bb;
      }
    }
    // At 32 bpp the stride is width*4, so a single copy fills all the rows back to back.
    System.Runtime.InteropServices.Marshal.Copy(px, 0, data.Scan0, px.Length);
    sq.UnlockBits(data);
  }

  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.Clear(BackColor);
    BuildSq();
    Rectangle sr = SqRect, br = BarRect;
    g.DrawImageUnscaled(sq, sr.X, sr.Y);
    // Angle 90 runs the gradient from top to bottom. Red at both ends matches hue 0 at the top and
    // 360 at the bottom, the same mapping Pick uses.
    using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(br.X, br.Y, br.Width, br.Height + 1), Color.Red, Color.Red, 90f)) {
      ColorBlend cb = new ColorBlend(7);
      cb.Positions = new float[] { 0f, 1f/6, 2f/6, 3f/6, 4f/6, 5f/6, 1f };
      cb.Colors = new Color[] { Color.FromArgb(255,0,0), Color.FromArgb(255,255,0), Color.FromArgb(0,255,0), Color.FromArgb(0,255,255), Color.FromArgb(0,0,255), Color.FromArgb(255,0,255), Color.FromArgb(255,0,0) };
      lg.InterpolationColors = cb;
      g.FillRectangle(lg, br);
    }
    // indicatori
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // The inverse of Pick's mapping: sat grows to the right and val grows upward.
    float cx = sr.X + sat * (sr.Width - 1), cy = sr.Y + (1f - val) * (sr.Height - 1);
    g.DrawEllipse(Pens.Black, cx - 6, cy - 6, 12, 12);
    g.DrawEllipse(Pens.White, cx - 5, cy - 5, 10, 10);
    float hy = br.Y + h / 360f * br.Height;
    PointF[] m = new PointF[] { new PointF(br.X - 1, hy - 5), new PointF(br.X - 1, hy + 5), new PointF(br.X + 6, hy) };
    g.FillPolygon(Brushes.White, m);
    g.DrawPolygon(Pens.Black, m);
  }

  /// <summary>
  /// Dragging past an edge is clamped to the range. For example, a 100 px tall strip clicked at
  /// y=50 gives hue 180. The hue stops at 359.9 so it never reaches 360.
  /// </summary>
  private void Pick(Point m) {
    Rectangle sr = SqRect, br = BarRect;
    if (drag == 1) {
      sat = Math.Max(0f, Math.Min(1f, (float)(m.X - sr.X) / Math.Max(1, sr.Width - 1)));
      val = 1f - Math.Max(0f, Math.Min(1f, (float)(m.Y - sr.Y) / Math.Max(1, sr.Height - 1)));
    } else if (drag == 2) {
      h = Math.Max(0f, Math.Min(359.9f, (float)(m.Y - br.Y) / Math.Max(1, br.Height) * 360f));
    }
    Invalidate();
    if (ColorChanged != null) ColorChanged(this, EventArgs.Empty);
  }

  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    if (e.Button != MouseButtons.Left) return;
    // Clicks from Width-28 rightward also select the hue strip, which covers part of the gap
    // between the square and the strip. Capture keeps move events coming after the pointer leaves
    // the control.
    drag = BarRect.Contains(e.Location) || e.X >= Width - 28 ? 2 : 1;
    Capture = true;
    Pick(e.Location);
  }
  protected override void OnMouseMove(MouseEventArgs e) {
    base.OnMouseMove(e);
    if (drag != 0) Pick(e.Location);
  }
  protected override void OnMouseUp(MouseEventArgs e) {
    base.OnMouseUp(e);
    // Clearing drag stops OnMouseMove from picking until the next left press.
    drag = 0;
    Capture = false;
  }
}

// Rettangolo di pixel salvati da un file.                                      //
class PaintPatch {
  public string File;
  public Rectangle Bounds;
  public int[] Pixels;
}

internal static class Vec {
  // Estensioni vettoriali per i filtri di importazione.                        //
  public const string FilterExts = "*.svg;*.svgz;*.ai;*.pdf";

  // True se il percorso e' un formato vettoriale gestito qui (svg o pdf/ai).   //
  public static bool IsVector(string f) {
    // Null or empty paths are not vector files.
    if (string.IsNullOrEmpty(f)) return false;
    string e = Path.GetExtension(f).ToLowerInvariant();
    return e == ".svg" || e == ".svgz" || e == ".ai" || e == ".pdf";
  }

  // Dimensione naturale del file vettoriale (almeno 1x1).                       //
  public static Size NaturalSize(string path) {
    string e = Path.GetExtension(path).ToLowerInvariant();
    // .ai files are handled as PDFs and measured from their page size.
    if (e == ".ai" || e == ".pdf") {
      SizeF s = PdfVec.PageSize(path);
      // Each side is rounded and kept at least 1, so a zero or negative size still yields a usable
      // 1x1.
      return new Size((int)Math.Max(1d, Math.Round(s.Width)), (int)Math.Max(1d, Math.Round(s.Height)));
    }
    SvgRenderer r = new SvgRenderer(path);
    return new Size((int)Math.Max(1d, Math.Round(r.Width)), (int)Math.Max(1d, Math.Round(r.Height)));
  }

  // Render: AI/PDF dalla prima pagina, altrimenti SVG.                          //
  public static Bitmap Render(string path, int maxSide) {
    // Cleared first so that a warning left by an earlier render is not reported for this one.
    LastWarning = "";
    string e = Path.GetExtension(path).ToLowerInvariant();
    if (e == ".ai" || e == ".pdf") return PdfVec.Render(path, maxSide, 0);
    return new SvgRenderer(path).Render(maxSide);
  }
  // Numero di pagine del PDF/AI; per SVG una sola pagina.                       //
  public static int PageCount(string path) {
    string e = Path.GetExtension(path).ToLowerInvariant();
    bool pdf = e == ".ai" || e == ".pdf";
    return pdf ? PdfVec.PageCount(path) : 1;
  }
  // Render di una singola pagina.                                               //
  public static Bitmap RenderPage(string path, int page, int maxSide) {
    LastWarning = "";
    // Goes through PdfVec whatever the extension, with page passed as given.
    return PdfVec.Render(path, maxSide, page);
  }

  // Lato suggerito per il render: il lato maggiore naturale, fra minSide e maxSide. //
  public static int SuggestSide(Size nat, int minSide, int maxSide) {
    int side = Math.Max(nat.Width, nat.Height);
    // If the natural side is 300 with min 512 and max 2048, the result is 512; 5000 becomes 2048.
    // If minSide is larger than maxSide, minSide wins.
    return Math.Max(minSide, Math.Min(maxSide, side < minSide ? minSide : side));
  }

  /// <summary>
  /// A single static value shared by every render call; Render and RenderPage reset it at the
  /// start.
  /// </summary>
  public static string LastWarning = "";
}
