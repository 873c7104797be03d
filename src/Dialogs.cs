/*
 * Defines three themed modal windows: an export dialog that turns two drop-down choices into a
 * RenderOpt, a clip speed dialog that returns a clamped multiplier, and a control that hosts a
 * Windows Media Player ActiveX only on Windows. ExportDialog and SpeedDialog put their results in
 * DialogResult and their controls, so callers read Opts() or Value after ShowDialog returns.
 * WmpHost hands out one player object, which is either the ActiveX object or a lazily created
 * StandInPlayer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using System.Media;
using System.Xml.Serialization;
using Microsoft.Win32;



// ==========================================================
//                          DIALOGS
// ==========================================================

class ExportDialog : Form {
    /// <summary>
    /// The selected indexes of res and qual are used directly as positions in the lookup arrays in
    /// Opts, so the order of each list's items must match those arrays.
    /// </summary>
    ComboBox res, qual;
    public ExportDialog() {
        Text = "Esporta video"; if (Res.AppIcon!=null) Icon=Res.AppIcon; ClientSize = new Size(360, 190); FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = Theme.BackgroundDark; ForeColor = Theme.Text; Font = Theme.BodyFont;
        Controls.Add(new Label { Text = "Risoluzione", Left = 20, Top = 24, Width = 110 });
        res = new ComboBox { Left = 140, Top = 20, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text };
        res.Items.AddRange(new object[] { "Originale (del primo clip)", "Massimo 1080p", "Massimo 720p", "Massimo 480p" }); res.SelectedIndex = 0;
        Controls.Add(new Label { Text = "Qualità", Left = 20, Top = 70, Width = 110 });
        qual = new ComboBox { Left = 140, Top = 66, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text };
        qual.Items.AddRange(new object[] { "Alta (file grande)", "Buona (consigliata)", "Compatta (file piccolo)" }); qual.SelectedIndex = 1;
        Button ok = new Button { Text = "Esporta...", Left = 140, Top = 130, Width = 110, Height = 34, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent, ForeColor = Color.White, Font = Theme.BodyFontBold };
        Button cancel = new Button { Text = "Annulla", Left = 258, Top = 130, Width = 82, Height = 34, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text };
        ok.FlatAppearance.BorderSize = 0; cancel.FlatAppearance.BorderSize = 0;
        Controls.AddRange(new Control[] { res, qual, ok, cancel }); AcceptButton = ok; CancelButton = cancel;
    }
    /// <summary>
    /// Reads the height and CRF from parallel tables by selected index. For example, "Massimo 720p"
    /// (index 2) with "Buona" (index 1) gives Height 720 and Crf 21, and the first resolution item
    /// gives Height 0. Adding a list item without a table entry throws IndexOutOfRangeException.
    /// </summary>
    public RenderOpt Opts() {
        int[] hs = { 0, 1080, 720, 480 }; int[] cr = { 17, 21, 26 };
        return new RenderOpt { Height = hs[res.SelectedIndex], Crf = cr[qual.SelectedIndex], Preset = "medium", ABitrate = 192 };
    }
}

class SpeedDialog : Form {
    NumericUpDown num;
    /// <summary>
    /// Reads the control live, so call it after ShowDialog. NumericUpDown keeps the value between
    /// 0.1 and 8.
    /// </summary>
    public double Value { get { return (double)num.Value; } }
    public SpeedDialog(double cur, bool sped) {
        Text = "Velocità del clip"; if (Res.AppIcon!=null) Icon=Res.AppIcon; ClientSize = new Size(380, 200); FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        BackColor = Theme.BackgroundDark; ForeColor = Theme.Text; Font = Theme.BodyFont;
        Controls.Add(new Label { Text = "Velocità (1 = normale, 2 = doppia, 0,5 = metà)", Left = 20, Top = 18, Width = 340 });
        // The object initializer sets Minimum and Maximum before Value. The clamp matters because
        // NumericUpDown throws when Value is outside that range: cur = 10 becomes 8, and cur =
        // 0.05 becomes 0.1.
        num = new NumericUpDown { Left = 20, Top = 44, Width = 90, DecimalPlaces = 2, Minimum = 0.1M, Maximum = 8, Increment = 0.25M,
            Value = (decimal)Math.Max(0.1, Math.Min(8, cur)), BackColor = Theme.BackgroundLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(num);
        double[] presets = { 0.25, 0.5, 0.75, 1.5, 2, 4 };
        // Lays the six presets out in a grid of two rows and three columns: i % 3 picks the column
        // and i / 3 picks the row. For example, i = 4 (×2) lands at Left 204, Top 72. The "0.##"
        // format drops trailing zeros.
        for (int i = 0; i < presets.Length; i++) { var b = new Button { Text = "×" + presets[i].ToString("0.##"), Left = 122 + (i % 3) * 82, Top = 40 + (i / 3) * 32, Width = 76, Height = 28,
            FlatStyle = FlatStyle.Flat, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text }; b.FlatAppearance.BorderSize = 0;
            // Copies the preset into v so each handler captures its own value. The loop variable i
            // is shared across iterations, so after the loop it equals 6, and a handler that
            // captured it would index past the array.
            double v = presets[i]; b.Click += (s, e) => num.Value = (decimal)v; Controls.Add(b); }
        Controls.Add(new Label { Text = "Il tratto viene ricalcolato; l'audio mantiene il tono. Per cambiare solo una parte, dividi prima il clip (S).", Left = 20, Top = 106, Width = 340, Height = 36, ForeColor = Theme.Dim, Font = Theme.CaptionFont });
        Button ok = new Button { Text = "Applica", Left = 150, Top = 152, Width = 110, Height = 34, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent, ForeColor = Color.White, Font = Theme.BodyFontBold };
        Button cancel = new Button { Text = "Annulla", Left = 268, Top = 152, Width = 92, Height = 34, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text };
        ok.FlatAppearance.BorderSize = 0; cancel.FlatAppearance.BorderSize = 0;
        Controls.AddRange(new Control[] { ok, cancel }); AcceptButton = ok; CancelButton = cancel;
        // The reset button appears only when sped is true. Setting DialogResult on a modal form
        // closes it, so one click sets the speed to 1 and returns OK.
        if (sped) { Button reset = new Button { Text = "Originale", Left = 20, Top = 152, Width = 100, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = Theme.BackgroundLight, ForeColor = Theme.Text }; reset.FlatAppearance.BorderSize = 0;
            reset.Click += (s, e) => { num.Value = 1; DialogResult = DialogResult.OK; }; Controls.Add(reset); }
    }
}

/// <summary>AxHost per WMP (Windows Media Player).</summary>
class WmpHost : Control {
    // Mono's AxHost can't create a handle or change visibility off Windows, so the ActiveX sits
    // inside a plain control and exists on Windows only.
    class Ocx : AxHost {
        public Ocx() : base("{6BF52A52-394A-11D3-B153-00C04F79FAA6}") { }
        /// <summary>
        /// Makes the protected GetOcx callable from WmpHost.
        /// </summary>
        public object Get() { return GetOcx(); }
    }
    /// <summary>
    /// Decided once, at field initialization: off Win32NT ocx stays null and nothing is added to
    /// Controls.
    /// </summary>
    readonly Ocx ocx = Environment.OSVersion.Platform == PlatformID.Win32NT ? new Ocx { Dock = DockStyle.Fill } : null;
    public WmpHost() { if (ocx != null) Controls.Add(ocx); }
    /// <summary>
    /// Uses the ActiveX object whenever it yields one. Otherwise it creates a StandInPlayer on
    /// first use and caches it, so later calls return the same instance.
    /// </summary>
    public object Player { get { return (ocx != null ? ocx.Get() : null) ?? (standIn ?? (standIn = new StandInPlayer())); } }
    object standIn;   // plain stand-in (stubs/StandInPlayer.cs) when the ActiveX is not there (Mono)
}
