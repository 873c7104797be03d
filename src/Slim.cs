using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Flat slider: a thin track with a round thumb. A press or drag along the track sets the value,
/// a double-click returns it to Default. DragStart and DragEnd bracket every press, so a whole
/// drag can be one undo step.
/// </summary>
class Slim : Control {
    const int Pad = 6;                       // thumb radius, also the track inset at both ends
    int min = 0, max = 100, val = 0, def = -1;
    bool dragging;

    public event EventHandler ValueChanged, DragStart, DragEnd;

    public Slim() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        Cursor = Cursors.Hand;
    }

    protected override Size DefaultSize => new Size(200, 24);

    public int Min { get { return min; } set { min = value; if (max < min) max = min; SetSilently(val); } }
    public int Max { get { return max; } set { max = value; if (min > max) min = max; SetSilently(val); } }

    // Value a double-click restores; outside Min..Max (e.g. -1) means none. Setting it inside the
    // range also moves the slider there, so a new bar starts at its default.
    public int Default { get { return def; } set { def = value; if (HasDefault) SetSilently(def); } }
    bool HasDefault => def >= min && def <= max;

    public int Value {
        get { return val; }
        set {
            int v = Clamp(value);
            if (v == val) return;
            val = v; Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // Sets the value (clamped) without raising ValueChanged.
    public void SetSilently(int v) {
        v = Clamp(v);
        if (v == val) return;
        val = v; Invalidate();
    }

    int Clamp(int v) { return Math.Max(min, Math.Min(max, v)); }

    int TrackW => Math.Max(1, Width - 2 * Pad);
    float ThumbX => Pad + (max == min ? 0f : (float)(val - min) / (max - min) * TrackW);
    int ValueAt(int x) {
        double f = Math.Max(0.0, Math.Min(1.0, (x - Pad) / (double)TrackW));
        return min + (int)Math.Round(f * (max - min));
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        dragging = true;
        DragStart?.Invoke(this, EventArgs.Empty);
        // The second press of a double-click does not jump; OnMouseDoubleClick resets instead.
        if (e.Clicks < 2 || !HasDefault) Value = ValueAt(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (dragging) Value = ValueAt(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) EndDrag();
    }

    protected override void OnMouseCaptureChanged(EventArgs e) {
        // Losing the capture mid-drag still closes the drag, so DragStart is always paired.
        base.OnMouseCaptureChanged(e);
        if (!Capture) EndDrag();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e) {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && HasDefault) Value = def;
    }

    void EndDrag() {
        if (!dragging) return;
        dragging = false;
        DragEnd?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        int cy = Height / 2;
        float tx = ThumbX;
        using (var track = new SolidBrush(Theme.BackgroundLight))
            g.FillRectangle(track, Pad, cy - 2, TrackW, 4);
        using (var fill = new SolidBrush(Enabled ? Theme.Accent : Theme.Line))
            g.FillRectangle(fill, Pad, cy - 2, tx - Pad, 4);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color thumb = !Enabled ? Theme.Dim : dragging ? Theme.Lighten(Theme.Accent, 60) : Theme.Text;
        using (var b = new SolidBrush(thumb))
            g.FillEllipse(b, tx - Pad, cy - Pad, 2 * Pad, 2 * Pad);
    }
}
