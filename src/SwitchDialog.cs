/*
 * Shows a window for two four-position antenna switches, A and B, each drawn as a row of four
 * buttons. Every 150 ms, and again before each click is acted on, it reads the latest meter
 * reading and the link state through the supplied delegates and decides from them whether the data
 * is live and whether RF is present. Buttons are enabled only when the data is live and no RF is
 * present. A click forwards the button index to the send delegate, and the highlighted position
 * changes only when a later reading reports it. Controls and painting share one 960×600 design
 * canvas, scaled evenly and centred in the client area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZalsaLia {
public sealed class SwitchDialog : Form {
    readonly Func<Reading> latest; readonly Func<bool> opened; readonly Action<int> request;
    /// <summary>
    /// Indexes 0–3 are switch A positions 1–4 and indexes 4–7 are switch B positions 1–4.
    /// </summary>
    readonly SwitchChoice[] choices = new SwitchChoice[8]; readonly Timer refresh; readonly Button back;
    Font backFont; bool valid, rf; readonly bool english; string status = "NESSUN DATO RECENTE";
    /// <summary>
    /// zoom, left and top are set by LayoutSelector and read by BoundsFor and OnPaint, so controls
    /// and painted graphics stay aligned.
    /// </summary>
    float zoom = 1f, left, top;
    /// <summary>
    /// True only when the reading is live and no RF is detected; Request checks it before sending.
    /// </summary>
    public bool CanSwitch { get; private set; }
    public int PositionA { get; private set; }
    public int PositionB { get; private set; }
    public SwitchDialog(string[] labels, Func<Reading> getLatest, Func<bool> isOpen, Action<int> send)
        : this(labels, getLatest, isOpen, send, "it") {}
    public SwitchDialog(string[] labels, Func<Reading> getLatest, Func<bool> isOpen, Action<int> send, string language) {
        // Any language value other than "en", including null, gives the Italian texts.
        english = language == "en";
        status = english ? "NO CURRENT DATA" : "NESSUN DATO RECENTE";
        latest = getLatest; opened = isOpen; request = send;
        Text = "LorriLia FX778 - Switch A / B"; AutoScaleMode = AutoScaleMode.None; DoubleBuffered = true;
        BackColor = Color.FromArgb(10, 18, 30); StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false; MinimumSize = new Size(650, 430); KeyPreview = true;
        for (int i = 0; i < 8; i++) {
            // Each handler needs its own copy of the index; if it captured the shared loop
            // variable i, every button would request index 8.
            int j = i;
            // Takes the caption from labels[i] when there is one, otherwise "POS n"; for example,
            // i=5 with only four labels gives "POS 2".
            choices[i] = new SwitchChoice(i % 4 + 1, labels != null && labels.Length > i ? labels[i] : "POS " + (i % 4 + 1));
            choices[i].AccessibleName = (english ? "Position " : "Posizione ") + (i % 4 + 1) + " " + choices[i].Caption;
            // Clicks go through Request, so the lock state is checked again at the moment of the
            // click.
            choices[i].Click += delegate { Request(j); };
            Controls.Add(choices[i]);
        }
        back = new Button { Text = english ? "←  BACK" : "←  INDIETRO", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(33, 49, 67), ForeColor = Color.White, Cursor = Cursors.Hand };
        back.FlatAppearance.BorderColor = Color.FromArgb(86, 109, 131); back.Click += delegate { Close(); }; Controls.Add(back);
        KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        // Resize is hooked before ClientSize is set, so the size change already runs the layout.
        Resize += delegate { LayoutSelector(); }; ClientSize = new Size(960, 600);
        Rectangle work = Screen.FromControl(this).WorkingArea;
        // If the window would not fit the screen's working area with a margin, it is shrunk to
        // fit.
        if (Height > work.Height - 30 || Width > work.Width - 30) ClientSize = new Size(Math.Min(960, work.Width - 40), Math.Min(600, work.Height - 80));
        refresh = new Timer { Interval = 150 };
        refresh.Tick += delegate { ApplyReading(latest(), opened(), DateTime.UtcNow); };
        // The first reading is applied when the window is shown and only then does polling start;
        // the explicit LayoutSelector call places the controls for the initial size.
        Shown += delegate { ApplyReading(latest(), opened(), DateTime.UtcNow); refresh.Start(); }; LayoutSelector();
    }
    void LayoutSelector() {
        // Uses the smaller of the width and height ratios, with a floor of 0.1; a 1280×600 client
        // area gives zoom 1, left 160 and top 0.
        zoom = Math.Max(0.1f, Math.Min(ClientSize.Width / 960f, ClientSize.Height / 600f));
        left = (ClientSize.Width - 960f * zoom) / 2f; top = (ClientSize.Height - 600f * zoom) / 2f;
        // Four columns 154 units apart and two rows 174 apart; i=5 lands at design position (272,
        // 364).
        for (int i = 0; i < 8; i++) choices[i].Bounds = BoundsFor(118 + i % 4 * 154, 190 + i / 4 * 174, 142, 100);
        back.Bounds = BoundsFor(32, 525, 175, 45);
        // The button font is 15 px scaled, at least 10 px, and is rebuilt only when the size
        // really changes; the old font is disposed after the button has the new one.
        float newBackSize = Math.Max(10, 15 * zoom);
        if (backFont == null || Math.Abs(backFont.Size - newBackSize) > .01f) {
            Font previous = backFont;
            backFont = new Font("Segoe UI", newBackSize, FontStyle.Bold, GraphicsUnit.Pixel);
            back.Font = backFont;
            if (previous != null) previous.Dispose();
        }
        Invalidate();
    }
    Rectangle BoundsFor(float x, float y, float w, float h) { return Rectangle.Round(new RectangleF(left + x * zoom, top + y * zoom, w * zoom, h * zoom)); }
    /// <summary>
    /// Refreshes the state first so the decision uses the current reading, not one up to 150 ms
    /// old; indexes outside 0–7 are ignored.
    /// </summary>
    public void Request(int index) { ApplyReading(latest(), opened(), DateTime.UtcNow); if (index >= 0 && index < 8 && CanSwitch) request(index); }
    public void ApplyReading(Reading r, bool connected, DateTime now) {
        // Data counts as live only when connected, a reading exists and it was received less than
        // 3 seconds before now.
        bool live = connected && r != null && (now - r.Received).TotalSeconds < 3;
        // RF counts as present when either Pep or Avg is above 0.2.
        bool present = live && (r.Pep > .2 || r.Avg > .2);
        // Positions come from Values[7] and Values[8]; when data is not live they are 0, which
        // highlights no button.
        int a = live ? DisplayState.SwitchPosition(r.Values[7]) : 0, b = live ? DisplayState.SwitchPosition(r.Values[8]) : 0;
        // Compared before the fields are overwritten, so the whole form is repainted only when
        // something shown has changed.
        bool changed = live != valid || present != rf || a != PositionA || b != PositionB;
        valid = live; rf = present; PositionA = a; PositionB = b; CanSwitch = valid && !rf;
        status = !valid ? (english ? "NO CURRENT DATA" : "NESSUN DATO RECENTE") : rf ? (english ? "RF PRESENT  /  SWITCHES LOCKED" : "RF PRESENTE  /  SWITCH BLOCCATI") : (english ? "CONNECTED  /  READY" : "CONNESSO  /  PRONTO");
        for (int i = 0; i < 8; i++) {
            // Choices 0–3 compare against PositionA and 4–7 against PositionB; PositionB=3
            // highlights choice 6.
            bool active = (i < 4 ? PositionA : PositionB) == i % 4 + 1;
            if (choices[i].Active != active) { choices[i].Active = active; choices[i].Invalidate(); }
            choices[i].Enabled = CanSwitch;
        }
        if (changed) Invalidate();
    }
    /// <summary>
    /// Creates and disposes a pixel-sized font and a brush on every call; sizes are in design units
    /// because of the paint transform.
    /// </summary>
    static void Label(Graphics g, string text, float x, float y, float size, Color color, bool bold) {
        using (Font f = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (SolidBrush b = new SolidBrush(color)) g.DrawString(text, f, b, x, y, StringFormat.GenericTypographic);
    }
    /// <summary>
    /// Fills and outlines the path that MeterPanel.Round returns for the rectangle with radius 16.
    /// </summary>
    static void Card(Graphics g, float x, float y, float w, float h, Color fill, Color border) {
        using (GraphicsPath p = MeterPanel.Round(new RectangleF(x, y, w, h), 16))
        using (SolidBrush b = new SolidBrush(fill)) using (Pen pen = new Pen(border)) { g.FillPath(b, p); g.DrawPath(pen, p); }
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Applies the same offset and scale as LayoutSelector, so everything below is drawn in
        // 960×600 design coordinates.
        g.TranslateTransform(left, top); g.ScaleTransform(zoom, zoom);
        using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, 960, 600), Color.FromArgb(15, 30, 47), Color.FromArgb(8, 15, 25), 45))
            g.FillRectangle(bg, 0, 0, 960, 600);
        using (Pen grid = new Pen(Color.FromArgb(31, 53, 73))) { g.DrawLine(grid, 570, 0, 960, 240); g.DrawLine(grid, 760, 0, 960, 120); g.DrawLine(grid, 0, 530, 960, 530); }
        Label(g, "LORRILIA", 32, 22, 14, Color.FromArgb(137, 169, 193), true);
        Label(g, english ? "Antenna selector" : "Selettore antenne", 30, 48, 34, Color.White, true);
        Label(g, english ? "Two switches, four positions. Controlled by your FX778." : "Due switch, quattro posizioni. Controllo dal tuo FX778.", 33, 96, 15, Color.FromArgb(146, 169, 188), false);
        Card(g, 704, 32, 224, 45, Color.FromArgb(23, 38, 54), Color.FromArgb(49, 70, 90));
        // The indicator is grey without live data, orange with RF, and teal when ready.
        using (SolidBrush led = new SolidBrush(valid ? (rf ? Color.Orange : Color.FromArgb(47, 224, 192)) : Color.FromArgb(105, 121, 137))) g.FillEllipse(led, 720, 49, 10, 10);
        Label(g, valid ? (rf ? (english ? "RF PRESENT" : "RF PRESENTE") : (english ? "USB / LAN ACTIVE" : "USB / LAN ATTIVA")) : (english ? "DISCONNECTED" : "DISCONNESSO"), 740, 46, 12, Color.Gainsboro, true);
        for (int row = 0; row < 2; row++) {
            // Row cards start at y 142 and 316, which puts each row of buttons (y 190 and 364)
            // inside its card.
            float y = 142 + row * 174; int pos = row == 0 ? PositionA : PositionB;
            Card(g, 32, y, 896, 158, Color.FromArgb(17, 31, 47), Color.FromArgb(39, 60, 79));
            Label(g, "SWITCH " + (row == 0 ? "A" : "B"), 118, y + 14, 14, Color.FromArgb(160, 190, 211), true);
            Label(g, row == 0 ? "A" : "B", 56, y + 66, 34, Color.FromArgb(255, 160, 80), true);
            Card(g, 754, y + 22, 150, 113, Color.FromArgb(11, 23, 36), Color.FromArgb(52, 88, 106));
            Label(g, english ? "CONFIRMED" : "CONFERMATO", 773, y + 35, 11, Color.FromArgb(133, 166, 189), true);
            // Position 0, meaning none reported, is shown as a dash.
            Label(g, pos == 0 ? "—" : pos.ToString(), 801, y + 52, 43, valid ? Color.FromArgb(47, 224, 192) : Color.Gray, true);
            Label(g, english ? "FROM WATTMETER" : "DAL WATTMETRO", 773, y + 107, 10, Color.FromArgb(112, 146, 171), false);
        }
        Label(g, status, 34, 501, 13, rf ? Color.FromArgb(255, 177, 102) : Color.FromArgb(145, 175, 196), true);
        Label(g, english ? "Selection updates after confirmation from the wattmeter." : "La selezione si aggiorna al riscontro dello strumento.", 235, 541, 13, Color.FromArgb(129, 156, 179), false);
    }
    /// <summary>
    /// Saves the whole window to a PNG file at the window's current size.
    /// </summary>
    public void Render(string path) { using (Bitmap bmp = new Bitmap(Width, Height)) { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); } }
    /// <summary>
    /// The back font is disposed only after the base dispose, because the button uses it until
    /// then.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing && refresh != null) refresh.Dispose(); base.Dispose(disposing); if (disposing && backFont != null) { backFont.Dispose(); backFont = null; } }
}
}
