using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZalsaLia {
public sealed class SettingsDialog : Form {
    public readonly ComboBox Ports; public readonly TextBox Host; public readonly NumericUpDown TcpPort;
    public readonly RadioButton UseUsb, UseLan;
    readonly ComboBox language; readonly Label error; readonly string previousPort; readonly bool english;
    readonly List<Font> fonts = new List<Font>();
    static readonly Color Card = Color.FromArgb(17, 31, 47), Field = Color.FromArgb(11, 23, 36);
    public bool SelectedUsb { get { return UseUsb.Checked; } }
    /// <summary>
    /// With LAN chosen an empty or invalid COM field keeps the saved port, so saving a LAN setup
    /// never loses it.
    /// </summary>
    public string SelectedPort { get { string p = Ports.Text.Trim().ToUpperInvariant(); return !SelectedUsb && !Preferences.ValidPort(p) ? previousPort : p; } }
    public string SelectedHost { get { return Host.Text.Trim(); } }
    public int SelectedTcpPort { get { return (int)TcpPort.Value; } }
    public string SelectedLanguage { get { return language.SelectedIndex == 1 ? "en" : "it"; } }
    public bool ConnectRequested { get; private set; }
    public SettingsDialog(Preferences prefs, string[] ports, Func<Link> current) {
        english = prefs.Language == "en"; previousPort = prefs.UsbPort;
        Text = "LorriLia FX778 - SETUP"; AutoScaleMode = AutoScaleMode.None; BackColor = Color.FromArgb(10, 18, 30); ForeColor = Color.White;
        StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        MinimumSize = new Size(760, 560); ClientSize = new Size(880, 620); Font = F(15, false);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 18), ColumnCount = 1 };
        foreach (SizeType s in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize, SizeType.AutoSize, SizeType.AutoSize })
            root.RowStyles.Add(new RowStyle(s, 100));
        root.Controls.Add(Line("LORRILIA FX778", 14, true, Color.FromArgb(137, 169, 193)), 0, 0);
        root.Controls.Add(Line(english ? "Connection settings" : "Impostazioni collegamento", 30, true, Color.White), 0, 1);
        root.Controls.Add(Line(english ? "SETUP stores PC preferences; it does not configure the wattmeter LAN interface." : "SETUP salva le preferenze del PC, non programma la scheda LAN.", 14, false, Color.FromArgb(146, 169, 188)), 0, 2);
        var card = new SettingsCard { Dock = DockStyle.Fill, Margin = new Padding(0, 14, 0, 10) };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Card, ColumnCount = 2, RowCount = 5 };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i < 5; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        var transport = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Card, Anchor = AnchorStyles.Left, Margin = Padding.Empty };
        UseUsb = new RadioButton { Text = "USB (COM)", AutoSize = true, ForeColor = Color.Gainsboro, Margin = new Padding(0, 3, 36, 3) };
        UseLan = new RadioButton { Text = "LAN (TCP/IP)", AutoSize = true, ForeColor = Color.Gainsboro };
        transport.Controls.Add(UseUsb); transport.Controls.Add(UseLan);
        UseUsb.Checked = prefs.LastUsb; UseLan.Checked = !prefs.LastUsb;
        // Mono ignores a later Text when the saved port is already selected in the list, so the
        // text goes in before the items. Height is set after Font so Mono resizes the box for it.
        Font input = F(16, false);
        Ports = new ComboBox { Font = input, DropDownStyle = ComboBoxStyle.DropDown, Width = 220, Height = 30, Anchor = AnchorStyles.Left };
        Ports.Text = prefs.UsbPort; Ports.Items.AddRange(ports ?? new string[0]);
        Host = new TextBox { Font = input, Text = prefs.LanHost ?? "", Anchor = AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.FixedSingle };
        TcpPort = new NumericUpDown { Font = input, Minimum = 1, Maximum = 65535, Width = 140, Anchor = AnchorStyles.Left, BorderStyle = BorderStyle.FixedSingle };
        TcpPort.Value = Math.Max(1, Math.Min(65535, prefs.LanPort));
        language = new ComboBox { Font = input, DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Height = 30, Anchor = AnchorStyles.Left };
        language.Items.AddRange(new object[] { "Italiano", "English" }); language.SelectedIndex = english ? 1 : 0;
        Row(grid, 0, english ? "Connection" : "Collegamento", transport);
        Row(grid, 1, english ? "COM port" : "Porta COM", Ports);
        Row(grid, 2, english ? "Host / IP address" : "Host / indirizzo IP", Host);
        Row(grid, 3, english ? "TCP port" : "Porta TCP", TcpPort);
        Row(grid, 4, english ? "Language" : "Lingua", language);
        foreach (Control c in new Control[] { Ports, Host, TcpPort, language }) { c.BackColor = Field; c.ForeColor = Color.White; }
        card.Controls.Add(grid); root.Controls.Add(card, 0, 3);
        // Without a link source the line stays empty; a source without a link says so.
        Link link = current == null ? null : current();
        root.Controls.Add(Line(current == null ? "" : link == null ? (english ? "No active connection" : "Nessun collegamento attivo")
            : (english ? "Current connection: " : "Collegamento attuale: ") + link.Name + "  -  " + link.GetStatus(prefs.Language), 14, false, Color.FromArgb(145, 175, 196)), 0, 4);
        error = Line("", 14, true, Color.FromArgb(255, 160, 100)); root.Controls.Add(error, 0, 5);
        var buttons = new FlowLayoutPanel { Anchor = AnchorStyles.Right, AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        Button cancel = Command(english ? "Cancel" : "Annulla", 150, Color.FromArgb(33, 49, 67)); cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        Button connect = Command(english ? "Save and connect" : "Salva e connetti", 220, Color.FromArgb(22, 104, 96));
        Button save = Command(english ? "Save" : "Salva", 150, Color.FromArgb(33, 49, 67));
        connect.Click += delegate { if (TryAccept(true)) DialogResult = DialogResult.OK; };
        save.Click += delegate { if (TryAccept(false)) DialogResult = DialogResult.OK; };
        buttons.Controls.Add(save); buttons.Controls.Add(connect); buttons.Controls.Add(cancel);
        root.Controls.Add(buttons, 0, 6); Controls.Add(root);
    }
    /// <summary>
    /// Checks the fields without touching the preferences; a failure is shown in the error line.
    /// The host must be a bare name or IPv4 address: "http://", ":port" or a path are refused.
    /// </summary>
    public bool TryAccept(bool connect) {
        string host = SelectedHost; UriHostNameType kind = host.Length == 0 ? UriHostNameType.Unknown : Uri.CheckHostName(host);
        string message = SelectedUsb && !Preferences.ValidPort(SelectedPort)
                ? (english ? "Enter a valid COM port, e.g. COM16." : "Inserisci una porta COM valida, es. COM16.")
            : host.Length > 0 && kind != UriHostNameType.Dns && kind != UriHostNameType.IPv4
                ? (english ? "Host: enter only a name or IPv4 address, without http:// or :port." : "Host: inserisci solo un nome o un indirizzo IPv4, senza http:// o :porta.")
            : !SelectedUsb && host.Length == 0 ? (english ? "LAN needs a host name or IP address." : "Per la LAN serve un nome host o un indirizzo IP.") : null;
        error.Text = message ?? "";
        if (message != null) return false;
        ConnectRequested = connect; return true;
    }
    Font F(float size, bool bold) { var f = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); fonts.Add(f); return f; }
    Label Line(string text, float size, bool bold, Color color) { return new Label { Text = text, AutoSize = true, Font = F(size, bold), ForeColor = color, Margin = new Padding(0, 2, 0, 2) }; }
    void Row(TableLayoutPanel grid, int row, string caption, Control field) {
        Label l = Line(caption, 15, true, Color.Gainsboro); l.Anchor = AnchorStyles.Left;
        grid.Controls.Add(l, 0, row); grid.Controls.Add(field, 1, row);
    }
    Button Command(string text, int width, Color back) {
        var b = new Button { Text = text, Size = new Size(width, 44), FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White, Font = F(15, true), Cursor = Cursors.Hand, Margin = new Padding(12, 0, 0, 0) };
        b.FlatAppearance.BorderColor = Color.FromArgb(86, 109, 131); return b;
    }
    public void Render(string path) { using (Bitmap bmp = new Bitmap(Width, Height)) { DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height)); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); } }
    /// <summary>
    /// Fonts are released after the base has disposed the controls that still use them.
    /// </summary>
    protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) { foreach (Font f in fonts) f.Dispose(); fonts.Clear(); } }
}
}
