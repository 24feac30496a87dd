/*
 * Hosts the main window of a wattmeter remote: a toolbar, three interchangeable meter views and a
 * status line, driven by a 30 ms timer. Each tick takes the active Link's latest Reading, judges
 * it fresh when the link is open and the reading is under 3 seconds old, feeds DisplayState and
 * redraws every view. Hold, scale, view and cycle commands change DisplayState or Prefs and then
 * redraw through RefreshCommand. With OfflinePreview set, the timer does nothing and a fixed
 * sample reading is redrawn instead. The window keeps its aspect ratio while being resized, and
 * the toolbar and status fonts scale with its width.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace ZalsaLia {
public sealed class MainForm : Form {
    /// <summary>
    /// Prefs is loaded from config/impostazioni.xml under root, and Save writes it back to that
    /// file. Current is null whenever no connection exists.
    /// </summary>
    public readonly Preferences Prefs; public Link Current; readonly string root, config; public readonly MeterPanel Meter; readonly Label status; readonly System.Windows.Forms.Timer timer;
    /// <summary>
    /// previewSample is the reading redrawn in offline preview. heldReading is frozen by a hold.
    /// lastPresented is the last reading shown while fresh, or null.
    /// </summary>
    public bool OfflinePreview; Reading previewSample, heldReading, lastPresented;
    public readonly DisplayState Display = new DisplayState(); public readonly ActivityPulse Activity = new ActivityPulse();
    public readonly FrontPanel Digital, Analog; readonly Panel viewHost; readonly ToolStrip toolbar;
    readonly ToolStripButton connectionChoice; internal readonly ToolStripButton TransportChoice; internal readonly ToolStripDropDownButton HelpMenu;
    /// <summary>
    /// Recorded at ResizeBegin so that WndProc keeps the ratio and start size the drag began with,
    /// instead of drifting with each corrected rectangle.
    /// </summary>
    double sizingRatio; Size sizingStart;
    readonly ToolStripDropDownButton scaleChoice;
    /// <summary>
    /// The fonts are owned by this form, replaced whenever the chrome scale changes, and disposed
    /// in Dispose.
    /// </summary>
    Font chromeFont, chromeMenuFont, chromeStatusFont; float chromeScale;
    /// <summary>
    /// A hold counts only while a held reading exists; if DisplayState is holding but heldReading
    /// is null, live readings still flow.
    /// </summary>
    internal bool MeasurementsHeld { get { return Display.Hold && heldReading != null; } }
    /// <summary>
    /// Progress through the Ctrl+K, Ctrl+W, Ctrl+N sequence (0 means idle) and the moment the next
    /// key must arrive by.
    /// </summary>
    int authorShortcutStep; DateTime authorShortcutUntil;
    /// <summary>
    /// Set by a failed Save and cleared by a successful one; UpdateReading puts it in front of the
    /// status text.
    /// </summary>
    string saveError;
    public MainForm(string folder, bool connectOnOpen = true) {
        root = folder; config = System.IO.Path.Combine(root, "config", "impostazioni.xml"); Prefs = Preferences.Load(config);
        var initialLanguage = System.IO.Path.Combine(root, "config", "initial_language.txt");
        // A one-time first-run file: "en" selects English and any other content Italian. The view
        // is forced to Digital, and the file is deleted so this runs only once.
        if (File.Exists(initialLanguage)) { Prefs.Language = File.ReadAllText(initialLanguage).Trim()=="en" ? "en" : "it"; Prefs.View=(int)MeterView.Digital; Prefs.Save(config); File.Delete(initialLanguage); }
        // The bar view is never restored at startup; it can be reached only through Ctrl+Z.
        if (Prefs.View == (int)MeterView.Bar) Prefs.View = (int)MeterView.Digital;
        Text="LorriLia FX778 - Windows Remote 1.78"; AutoScaleMode=AutoScaleMode.None;
        using (var iconResource = typeof(MainForm).Assembly.GetManifestResourceStream("app_icon"))
        using (var icon = new Icon(iconResource)) Icon = (Icon)icon.Clone();
        StartPosition=FormStartPosition.CenterScreen; KeyPreview=true; MinimumSize=new Size(745,535); BackColor=Color.Black;
        status = new Label { Dock=DockStyle.Bottom, Height=18, ForeColor=Color.Gainsboro, BackColor=Color.FromArgb(24,24,24), TextAlign=ContentAlignment.MiddleLeft, Padding=new Padding(8,0,0,0), AutoEllipsis=true };
        Meter=new MeterPanel(this); Digital=new FrontPanel(this,false); Analog=new FrontPanel(this,true);
        viewHost=new Panel{Dock=DockStyle.Fill}; viewHost.Controls.Add(Meter); viewHost.Controls.Add(Digital); viewHost.Controls.Add(Analog);
        toolbar=new ToolStrip{Dock=DockStyle.Top,GripStyle=ToolStripGripStyle.Hidden,BackColor=Color.FromArgb(26,39,55),ForeColor=Color.White,AutoSize=false,MinimumSize=new Size(0,18),Font=new Font("Segoe UI",11.0f,FontStyle.Regular,GraphicsUnit.Pixel),Height=18};
        toolbar.Items.Add(new ToolStripLabel(Prefs.Language=="en"?"Power scale":"Fondo scala"));
        scaleChoice=new ToolStripDropDownButton{ForeColor=Color.White,AutoSize=true,Width=86,Text=Prefs.ManualScale==0?"AUTO":Prefs.ManualScale+" W"};
        BuildScaleMenu(); toolbar.Items.Add(scaleChoice);
        TransportChoice = new ToolStripButton(); TransportChoice.MouseUp += (sender, e) => ChooseTransport(e.Button); toolbar.Items.Add(TransportChoice);
        connectionChoice=new ToolStripButton("ON"); connectionChoice.Click+=delegate{ToggleConnection();}; toolbar.Items.Add(connectionChoice);
        var btnSettings=new ToolStripButton("SETUP"); btnSettings.Click+=delegate{Settings(false);}; toolbar.Items.Add(btnSettings);
        var btnDiag=new ToolStripButton("INFO"); btnDiag.Click+=delegate{Diagnostics();}; toolbar.Items.Add(btnDiag);
        HelpMenu=new ToolStripDropDownButton("HELP"){Font=SystemFonts.MenuFont,ForeColor=Color.White};
        HelpMenu.DropDown.Font = SystemFonts.MenuFont;
        HelpMenu.DropDown.Renderer = new ToolStripSystemRenderer();
        BuildHelpMenu(); toolbar.Items.Add(HelpMenu);
        Controls.Add(viewHost); Controls.Add(status); Controls.Add(toolbar);
        // The first height guesses 18+18 pixels of chrome. UpdateChromeScale then sizes the
        // toolbar and status from the real width, and the height is set again from their actual
        // heights.
        SetView(Prefs.View,false); ClientSize=new Size(Prefs.Width,(int)Math.Round(Prefs.Width*436f/729f)+36);
        UpdateChromeScale(true);
        ClientSize=new Size(Prefs.Width,TargetClientHeight(Prefs.Width));
        ClientSizeChanged += delegate { UpdateChromeScale(false); };
        // Closing stops the timer before disconnecting so no tick runs against a disposed link.
        // The window width is persisted only outside offline preview.
        timer=new System.Windows.Forms.Timer{Interval=30}; timer.Tick+=delegate{ if(!OfflinePreview) UpdateReading(); }; timer.Start(); FormClosing+=delegate{timer.Stop(); Disconnect(); if(!OfflinePreview){Prefs.Width=ClientSize.Width;Save();}};
        // The credit sequence is checked first so that its Ctrl keys are never read as other
        // shortcuts. Ctrl+Z goes to the bar view and suppresses the key press.
        KeyDown+=(sender,e)=>{ if (HandleAuthorShortcut(e)) return; if(e.Control&&e.KeyCode==Keys.Z){SetView((int)MeterView.Bar);e.Handled=true;e.SuppressKeyPress=true;} else if(e.KeyCode==Keys.Escape)Disconnect(); else if(e.Alt&&e.KeyCode==Keys.U)Connect(true); else if(e.Alt&&e.KeyCode==Keys.L)Connect(false); else if(e.Alt&&e.KeyCode==Keys.S)Settings(false); else if(e.KeyCode==Keys.F1)ShowHelp(null); };
        // Releasing Ctrl cancels the credit sequence, so Ctrl must stay held through all three
        // keys.
        KeyUp+=(sender,e)=>{ if (e.KeyCode==Keys.ControlKey) authorShortcutStep=0; };
        // The connect is deferred with BeginInvoke until the window has been shown. It is skipped
        // if the form is closing, is in preview, or already has a link.
        if (connectOnOpen) Shown += delegate { BeginInvoke((Action)delegate { if (!IsDisposed && !Disposing && !OfflinePreview && Current == null) Connect(Prefs.LastUsb); }); };
        ResizeBegin += delegate { sizingRatio = (double)Width/Math.Max(1,Height); sizingStart = Size; }; UpdateReading();
    }
    /// <summary>
    /// Keeps the meter area at 729:436 and adds the chrome. Example: width 1000 gives
    /// round(598.08)=598, and at scale 1.372 the toolbar and status are 25 each, so the height is
    /// 648.
    /// </summary>
    int TargetClientHeight(int width) { return (int)Math.Round(width*436f/729f) + toolbar.Height + status.Height; }
    void UpdateChromeScale(bool force) {
        if (toolbar == null || status == null || ClientSize.Width <= 0) return;
        // The scale follows width relative to 729 pixels, with a floor of 0.8. A 500 pixel width
        // gives 0.686, which is raised to 0.8.
        float scale = Math.Max(0.8f, ClientSize.Width / 729f);
        // Changes smaller than 0.02 are ignored unless forced, so small drags do not rebuild the
        // fonts.
        if (!force && Math.Abs(scale - chromeScale) < 0.02f) return;
        chromeScale = scale;
        Font oldFont = chromeFont, oldMenu = chromeMenuFont, oldStatus = chromeStatusFont;
        chromeFont = new Font("Segoe UI", 11.0f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        chromeMenuFont = (Font)SystemFonts.MenuFont.Clone();
        chromeStatusFont = new Font("Segoe UI", 10.0f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        toolbar.SuspendLayout();
        toolbar.MinimumSize = Size.Empty;
        toolbar.Padding = new Padding((int)Math.Round(2f*scale), 0, (int)Math.Round(2f*scale), 0);
        toolbar.Font = chromeFont;
        foreach (ToolStripItem item in toolbar.Items) { item.Font = chromeFont; item.Margin = Padding.Empty; }
        foreach (ToolStripItem item in scaleChoice.DropDownItems) item.Font = chromeMenuFont;
        HelpMenu.DropDown.Font = chromeMenuFont;
        foreach (ToolStripItem item in HelpMenu.DropDownItems) item.Font = chromeMenuFont;
        scaleChoice.DropDown.Font = chromeMenuFont;
        toolbar.Height = (int)Math.Round(18f*scale);
        toolbar.ResumeLayout(true);
        status.Font = chromeStatusFont; status.Height = toolbar.Height;
        status.Padding = new Padding((int)Math.Round(8f*scale), 0, 0, 0);
        // The old fonts are disposed only after every control has been given the new ones, so no
        // control is left holding a disposed font.
        if (oldFont != null) oldFont.Dispose();
        if (oldMenu != null) oldMenu.Dispose();
        if (oldStatus != null) oldStatus.Dispose();
    }
    /// <summary>
    /// Ctrl+K starts the sequence, and Ctrl+W then Ctrl+N, each within 4 seconds of the previous
    /// key and without Alt, complete it. Any other key resets it and returns false, so normal
    /// shortcut handling continues.
    /// </summary>
    bool HandleAuthorShortcut(KeyEventArgs e) {
        if (e.Control && e.KeyCode == Keys.K) {
            authorShortcutStep = 1; authorShortcutUntil = DateTime.UtcNow.AddSeconds(4);
            e.Handled = true; e.SuppressKeyPress = true; return true;
        }
        if (authorShortcutStep != 0 && e.Control && DateTime.UtcNow <= authorShortcutUntil && !e.Alt &&
            ((authorShortcutStep == 1 && e.KeyCode == Keys.W) || (authorShortcutStep == 2 && e.KeyCode == Keys.N))) {
            authorShortcutStep++; authorShortcutUntil = DateTime.UtcNow.AddSeconds(4);
            e.Handled = true; e.SuppressKeyPress = true;
            if (authorShortcutStep == 3) { authorShortcutStep = 0; ShowAuthorCredit(); }
            return true;
        }
        authorShortcutStep = 0; return false;
    }
    void ShowAuthorCredit() {
        using (var dlg = new Form {
            Text = "LorriLia FX778", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, TopMost = true,
            AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(620, 230), Font = new Font("Segoe UI", 12)
        }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(20,16,20,16) };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            var credit = new Label { Text = "Questo programma è stato sviluppato da BELSALIN.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            var close = new Button { Text = "Chiudi", Size = new Size(140,42), Anchor = AnchorStyles.None, DialogResult = DialogResult.OK };
            layout.Controls.Add(credit, 0, 0); layout.Controls.Add(close, 0, 1);
            dlg.Controls.Add(layout); dlg.AcceptButton = close; dlg.CancelButton = close;
            dlg.ShowDialog(this);
        }
    }
    /// <summary>
    /// On failure the HResult is shown as eight hex digits, for example 0x80070005, and kept in
    /// saveError so later status updates still show it.
    /// </summary>
    public void Save() {
        try { Prefs.Save(config); saveError = null; }
        catch (Exception ex) { status.Text = saveError = (Prefs.Language=="en"?"Settings could not be saved: ":"Impostazioni non salvate: ") + "0x" + ex.HResult.ToString("X8"); }
    }
    /// <summary>
    /// LAN with no host configured opens Settings instead. Otherwise the old link is disposed
    /// first, the transport choice is saved, and a Link named for example "LAN host:port" is
    /// started.
    /// </summary>
    public void Connect(bool usb) { if (!usb && string.IsNullOrWhiteSpace(Prefs.LanHost)) { Settings(); return; } Disconnect(); Prefs.LastUsb=usb; Save(); Current=new Link(usb ? "USB "+Prefs.UsbPort : "LAN "+Prefs.LanHost+":"+Prefs.LanPort); if(usb)Current.StartUsb(Prefs.UsbPort); else Current.StartLan(Prefs.LanHost,Prefs.LanPort); UpdateReading(); }
    /// <summary>
    /// A link counts as running while it is open or while its Work task is still unfinished, which
    /// covers a connection attempt still in progress.
    /// </summary>
    public bool ConnectionRunning { get { return Current != null && (Current.Opened || (Current.Work != null && !Current.Work.IsCompleted)); } }
    /// <summary>
    /// Left click connects over USB and right click over LAN; other buttons do nothing.
    /// </summary>
    internal void ChooseTransport(MouseButtons button) { if (button == MouseButtons.Left) Connect(true); else if (button == MouseButtons.Right) Connect(false); }
    public void ToggleConnection() { if (ConnectionRunning) Disconnect(); else Connect(Prefs.LastUsb); }
    /// <summary>
    /// Dropping the link also clears the hold and DisplayState, so no held or stale values survive
    /// a disconnect.
    /// </summary>
    public void Disconnect() { heldReading = null; Display.Reset(); if(Current!=null){Current.Dispose();Current=null;} UpdateReading(); }
    void UpdateReading() {
        // The button is labelled with the transport other than the one last used.
        TransportChoice.Text = Prefs.LastUsb ? "LAN ON" : "USB ON";
        TransportChoice.ToolTipText = Prefs.Language=="en"
            ? "Left click: USB; right click: LAN. Configure the connection in SETUP first."
            : "Clic sinistro: USB ON; clic destro: LAN ON. Configurare prima in SETUP";
        connectionChoice.Text = Prefs.Language=="en" ? (ConnectionRunning ? "Disconnect" : "Connect") : (ConnectionRunning ? "Disconnetti" : "Connetti");
        connectionChoice.ToolTipText = Prefs.Language=="en"
            ? (ConnectionRunning ? "Disconnect from the wattmeter" : "Reconnect using the last USB/LAN connection")
            : (ConnectionRunning ? "Disconnetti dal wattmetro" : "Riconnetti con l ultimo collegamento USB/LAN");
        var link=Current; var latest=link==null?null:link.Latest;
        bool fresh=link!=null&&link.Opened&&latest!=null&&(DateTime.UtcNow-latest.Received).TotalSeconds<3;
        // The frame counter is read with Interlocked.Read, which gives an untorn 64-bit value.
        Activity.Update(link == null ? 0 : System.Threading.Interlocked.Read(ref link.Frames), fresh, DateTime.UtcNow);
        // While a hold is active DisplayState is not updated, so the frozen values stay on screen.
        if (!MeasurementsHeld)
            Display.Update(latest,fresh,Prefs.ManualScale,DateTime.UtcNow);
        RefreshViews(latest,fresh);
        // The status line has four cases: no link; fresh data with the channel; link not open,
        // with the Link's own status; or open but without any valid readings or with stale ones.
        if(link==null) status.Text = (Prefs.Language=="en"?"DISCONNECTED | ":"DISCONNESSO | ") + (Prefs.LastUsb?"USB "+Prefs.UsbPort:"LAN "+Prefs.LanHost+":"+Prefs.LanPort) + (Prefs.Language=="en"?" | SETUP to choose a connection | F1 help":" | SETUP per scegliere il collegamento | F1 guida");
        else if(fresh) status.Text=link.Name + (Prefs.Language=="en"?" | CONNECTED | CH":" | CONNESSO | CH")+latest.Channel;
        else status.Text=link.Name + " | " + (!link.Opened ? link.GetStatus(Prefs.Language) : latest==null ? (Prefs.Language=="en"?"Port open, no valid readings: check REMOTE USB/LAN on the wattmeter":"Porta aperta, nessun dato valido: verificare REMOTE USB/LAN sul wattmetro") : (Prefs.Language=="en"?"Readings are stale: check the connection":"Dati scaduti: verificare il collegamento"));
        // A failed save stays in front of the status line until a later save succeeds.
        if (saveError != null) status.Text = saveError + " | " + status.Text;
    }
    /// <summary>
    /// Cycles through preset widths: below 850 goes to 1000, from 850 to 1099 goes to 1200, and
    /// 1100 or more goes back to 729. The chrome is rescaled between the two size changes so the
    /// final height uses the new toolbar height.
    /// </summary>
    public void ChangeSize() { int width=ClientSize.Width>=850? (ClientSize.Width<1100 ? 1200 : 729):1000; ClientSize=new Size(width,ClientSize.Height); UpdateChromeScale(true); ClientSize=new Size(width,TargetClientHeight(width)); Prefs.Width=width; Save(); }
    public void Command(char command,bool antenna) {
        var link=Current; var latest=link==null?null:link.Latest;
        // Commands are dropped silently unless the link is open and its latest reading is under 3
        // seconds old.
        if(link==null||!link.Opened||latest==null||(DateTime.UtcNow-latest.Received).TotalSeconds>=3) return;
        // Antenna commands are refused while either Pep or Avg exceeds 0.2.
        if(antenna&&(latest.Pep>0.2||latest.Avg>0.2)) return;
        // The command character is sent four times, for example 'q' becomes "qqqq".
        try { link.Send(new string(command,4)); }
        catch (Exception ex) { MessageBox.Show(this, (Prefs.Language=="en"?"The command could not be sent. Error ":"Impossibile inviare il comando. Errore ") + "0x" + ex.HResult.ToString("X8"), Prefs.Language=="en"?"Command not sent":"Comando non inviato", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    public void Settings(bool preview = false) {
        using (var f=new SettingsDialog(Prefs,SerialPort.GetPortNames(),()=>Current)) {
            // In preview mode the dialog renders itself to verifiche/anteprima_impostazioni.png
            // and closes once shown, and its values are never applied.
            if (preview) f.Shown += (sender,e)=>f.BeginInvoke((Action)delegate{ f.Render(Path.Combine(root,"verifiche","anteprima_impostazioni.png")); f.Close(); });
            f.TopMost=TopMost;
            if(f.ShowDialog(this)==DialogResult.OK && !preview) ApplySettings(f);
            // The views are redrawn even after Cancel.
            RefreshCommand();
        }
    }
    internal void ApplySettings(SettingsDialog f) {
        var previousLanguage=Prefs.Language;
        // Every connection field and the language are taken from the dialog before one Save.
        Prefs.UsbPort=f.SelectedPort; Prefs.LanHost=f.SelectedHost; Prefs.LanPort=f.SelectedTcpPort; Prefs.LastUsb=f.SelectedUsb; Prefs.Language=f.SelectedLanguage;
        Save();
        // Menus and views are relabelled only when the language actually changed.
        if (previousLanguage != Prefs.Language) RefreshLanguage();
        if (f.ConnectRequested) Connect(Prefs.LastUsb);
    }
    void BuildScaleMenu() {
        // The menu is rebuilt from scratch. The DropDownOpening handler below is attached once per
        // call, and the constructor makes the only call here.
        scaleChoice.DropDownItems.Clear(); scaleChoice.DropDown.BackColor=Color.White; scaleChoice.DropDown.Renderer=new ToolStripProfessionalRenderer(); scaleChoice.DropDown.MinimumSize=new Size(170,0);
        var header=new ToolStripMenuItem(Prefs.Language=="en"?"POWER SCALE":"FONDO SCALA"){Enabled=false,ForeColor=Color.FromArgb(45,70,95)}; scaleChoice.DropDownItems.Add(header);
        scaleChoice.DropDownItems.Add(new ToolStripSeparator()); AddScaleItem("AUTO",0); scaleChoice.DropDownItems.Add(new ToolStripSeparator());
        // Separators are placed before the 200 W and 1000 W ranges to group the list.
        foreach (int range in PowerScale.Ranges) { if (range == 200 || range == 1000) scaleChoice.DropDownItems.Add(new ToolStripSeparator()); AddScaleItem(range+" W",range); }
        scaleChoice.DropDownOpening+=delegate{
            // Check marks are recomputed on each opening, so the item whose int Tag equals
            // ManualScale is checked, with 0 matching AUTO.
            foreach (ToolStripItem item in scaleChoice.DropDownItems) { var option=item as ToolStripMenuItem; if (option != null && option.Tag is int) option.Checked=(int)option.Tag==Prefs.ManualScale; }
        };
    }
    void AddScaleItem(string label,int value) {
        var item=new ToolStripMenuItem(label){Tag=value,CheckOnClick=false,ForeColor=Color.FromArgb(28,42,58),BackColor=Color.White,Padding=new Padding(8,3,18,3)};
        item.Click+=delegate{SetScale(value);}; scaleChoice.DropDownItems.Add(item);
    }
    void BuildHelpMenu() {
        HelpMenu.DropDownItems.Clear();
        HelpMenu.DropDown.BackColor = SystemColors.Menu;
        HelpMenu.DropDown.Renderer = new ToolStripSystemRenderer();
        HelpMenu.DropDownItems.Add(new ToolStripMenuItem(Prefs.Language=="en"?"Open guide":"Apri la guida", null, delegate { ShowHelp(null); }) { ShortcutKeyDisplayString = "F1", Font = SystemFonts.MenuFont });
        HelpMenu.DropDownItems.Add(new ToolStripSeparator());
        foreach (var topic in HelpContent.GetTopics(Prefs.Language)) {
            string title = topic.Title;
            // title is copied inside the loop so each item's handler opens its own topic.
            HelpMenu.DropDownItems.Add(new ToolStripMenuItem(title, null, delegate { ShowHelp(title); }) { Tag = topic, Font = SystemFonts.MenuFont });
        }
        HelpMenu.DropDownItems.Add(new ToolStripSeparator());
        HelpMenu.DropDownItems.Add(new ToolStripMenuItem("README", null, delegate { OpenDocument("README.txt"); }));
        HelpMenu.DropDownItems.Add(new ToolStripMenuItem("CHANGELOG", null, delegate { OpenDocument("CHANGELOG.txt"); }));
    }
    void RefreshLanguage() {
        // This relies on the power scale label being toolbar item 0 and the disabled header being
        // drop-down item 0, as the constructor and BuildScaleMenu add them.
        toolbar.Items[0].Text=Prefs.Language=="en"?"Power scale":"Fondo scala";
        BuildHelpMenu();
        ((ToolStripMenuItem)scaleChoice.DropDownItems[0]).Text=Prefs.Language=="en"?"POWER SCALE":"FONDO SCALA";
        UpdateChromeScale(true);
        Meter.RefreshLanguage(); Digital.RefreshLanguage(); Analog.RefreshLanguage(); UpdateReading();
    }
    void OpenDocument(string name) {
        // Documents are looked up beside the executable, not under root.
        string path=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,name);
        if (!File.Exists(path)) { MessageBox.Show(this, Prefs.Language=="en"?"Document not found: "+name:"Documento non trovato: "+name, "LorriLia FX778", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=true}); }
        catch (Exception ex) { MessageBox.Show(this, (Prefs.Language=="en"?"Cannot open document. Error ":"Impossibile aprire il documento. Errore ") + "0x"+ex.HResult.ToString("X8"), "LorriLia FX778", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    /// <summary>
    /// The dialog is passed delegates, not values, so it reads the current link, settings and
    /// snapshot each time it asks.
    /// </summary>
    public void Diagnostics() { using(var f=new InfoDialog(root,()=>InfoSnapshot.Capture(Current,Prefs,Display),Prefs.Language,()=>Current,()=>Prefs.LanHost,()=>Prefs.LanPort)) f.ShowDialog(this); }
    public void ShowHelp(string topic) {
        using (var help = new HelpDialog(topic, Prefs.Language)) help.ShowDialog(this);
    }
    protected override void WndProc(ref Message m) {
        // Handles the Win32 WM_SIZING message only in the normal window state. LParam points at
        // the proposed drag rectangle and WParam names the edge being dragged.
        if (m.Msg == 0x0214 && m.LParam != IntPtr.Zero && WindowState == FormWindowState.Normal) {
            var rect = (WindowRect)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(WindowRect));
            var r = rect.Rectangle;
            // The ratio recorded at ResizeBegin is preferred; the current ratio is the fallback.
            double ratio = sizingRatio > 0 ? sizingRatio : (double)Width / Math.Max(1, Height);
            var corrected = AspectSizing.Constrain(r,m.WParam.ToInt32(),ratio,MinimumSize,Screen.FromRectangle(r).WorkingArea,sizingStart.IsEmpty ? Size : sizingStart);
            System.Runtime.InteropServices.Marshal.StructureToPtr(new WindowRect(corrected), m.LParam, false);
            // The corrected rectangle is written back in place, and returning 1 without calling
            // base tells Windows it was changed.
            m.Result = new IntPtr(1); return;
        }
        base.WndProc(ref m);
    }
    public static void EnlargeDialog(Form form) {
        form.AutoScaleMode=AutoScaleMode.None;
        // Only the form's direct child controls are enlarged, with their fonts doubled and their
        // bounds doubled from the origin.
        foreach (Control c in form.Controls) { var b=c.Bounds; var f=c.Font; c.Font=new Font(f.FontFamily,f.Size*2f,f.Style,f.Unit); c.Bounds=new Rectangle(b.X*2,b.Y*2,b.Width*2,b.Height*2); }
        // The client size is doubled but capped at the working area minus margins, with a cap of
        // no less than 600 by 400. Example: 400x300 on a 1920x1040 area becomes 800x600.
        var wa=Screen.FromControl(form).WorkingArea; form.ClientSize=new Size(Math.Min(form.ClientSize.Width*2,Math.Max(600,wa.Width-70)),Math.Min(form.ClientSize.Height*2,Math.Max(400,wa.Height-90)));
    }
    /// <summary>
    /// Entering preview stops the timer's live updates for good, and the sample counts as fresh
    /// whenever it is not null.
    /// </summary>
    public void Preview(Reading reading) { previewSample = reading; OfflinePreview = true; status.Text = Prefs.Language=="en"?"OFFLINE PREVIEW - sample data, no device connected":"ANTEPRIMA OFFLINE - dati di prova, nessun dispositivo collegato"; if(!MeasurementsHeld)Display.Update(reading,reading!=null,Prefs.ManualScale,DateTime.UtcNow); RefreshViews(reading,reading!=null); }
    /// <summary>
    /// lastPresented remembers only fresh readings, so a later hold freezes what was actually
    /// shown. A held reading overrides the input and is always drawn as fresh.
    /// </summary>
    void RefreshViews(Reading r,bool fresh) { lastPresented=fresh?r:null; if (MeasurementsHeld) { r=heldReading; fresh=true; } Meter.RefreshReading(r,fresh); Digital.RefreshReading(r,fresh); Analog.RefreshReading(r,fresh); }
    public void SetView(int index, bool save = true) {
        // Out-of-range indexes are clamped between 0 and Analog, and exactly one view is made
        // visible.
        index=Math.Max(0,Math.Min((int)MeterView.Analog,index)); Prefs.View=index;
        Meter.Visible=index == (int)MeterView.Bar; Digital.Visible=index == (int)MeterView.Digital; Analog.Visible=index == (int)MeterView.Analog;
        if(save&&!OfflinePreview) Save();
    }
    /// <summary>
    /// Redraws from the preview sample in preview mode and from the live link otherwise.
    /// </summary>
    void RefreshCommand() { if (OfflinePreview) Preview(previewSample); else UpdateReading(); }
    public void CycleSmeter(bool analog) {
        if (analog) Display.CycleSecondary();
        else
            Display.CycleBar();
        RefreshCommand();
    }
    public void CycleMode() { Display.CycleMode(); RefreshCommand(); }
    public void CycleSecondary() { Display.CycleSecondary(); RefreshCommand(); }
    /// <summary>
    /// From the bar view this goes to Digital.
    /// </summary>
    public void SwitchFront() { SetView(Prefs.View == (int)MeterView.Digital ? (int)MeterView.Analog : (int)MeterView.Digital); }
    public void SetScale(int value) {
        // Values that PowerScale rejects throw; 0 means AUTO, as the menu uses it.
        if (!PowerScale.Allowed(value)) throw new ArgumentException("Scala non valida");
        Prefs.ManualScale = value;
        // The scale is re-evaluated right away from the larger of the latest bar power and bar
        // value, or from 0 with no reading.
        Display.Scale.Update(Current == null || Current.Latest == null ? 0.0 : Math.Max(Display.BarPower(Current.Latest), Display.BarValue(Current.Latest)), value, DateTime.UtcNow);
        scaleChoice.Text = value == 0 ? "AUTO" : value + " W";
        // In preview the choice is not saved. Live, freshness uses the same 3 second rule as
        // UpdateReading.
        if (OfflinePreview) Preview(previewSample); else { Save(); RefreshViews(Current == null ? null : Current.Latest, Current != null && Current.Opened && Current.Latest != null && (DateTime.UtcNow - Current.Latest.Received).TotalSeconds < 3); }
    }
    public void SetAverage(bool value) { Display.Average = value; RefreshCommand(); }
    public void HandleHold(MouseButtons button,int clicks) {
        // Right click always releases the hold, whatever the data state.
        if (button == MouseButtons.Right) { Display.ReleaseHold(); heldReading=null; RefreshCommand(); return; }
        var latest=OfflinePreview ? previewSample : (Current==null?null:Current.Latest);
        bool fresh = OfflinePreview ? latest!=null : Current!=null&&Current.Opened&&latest!=null&&(DateTime.UtcNow-latest.Received).TotalSeconds<3;
        // A left click starts a hold only on fresh data and only if none is active, freezing the
        // reading last shown, or the latest if none was shown.
        if (button == MouseButtons.Left && fresh && !Display.Hold) { heldReading=lastPresented ?? latest; Display.StartHold(heldReading,true,DateTime.UtcNow); }
        RefreshCommand();
    }
    public void ToggleHold() { HandleHold(MouseButtons.Left,1); }
    public void Switches() {
        Func<Reading> reading = delegate { return Current == null ? null : Current.Latest; };
        Func<bool> connected = delegate { return Current != null && Current.Opened; };
        // Switch indexes select a character from this string, and they go through Command with
        // antenna set so its power check applies.
        Action<int> activate = delegate(int index) { Command("qwjkgtrz"[index],true); };
        using (var dlg=new SwitchDialog(Prefs.Labels,reading,connected,activate,Prefs.Language)) dlg.ShowDialog(this);
    }
    public void Render(string path) { using (var bmp=new Bitmap(Width,Height)) { DrawToBitmap(bmp,new Rectangle(0,0,Width,Height)); bmp.Save(path,System.Drawing.Imaging.ImageFormat.Png); } }
    /// <summary>
    /// The timer and link are disposed before base disposal and the chrome fonts after it, once the
    /// controls that use them are gone.
    /// </summary>
    protected override void Dispose(bool disposing) { if(disposing){ if (timer!=null) timer.Dispose(); if (Current!=null) Current.Dispose(); } base.Dispose(disposing); if(disposing){ if (chromeFont!=null) chromeFont.Dispose(); if (chromeMenuFont!=null) chromeMenuFont.Dispose(); if (chromeStatusFont!=null) chromeStatusFont.Dispose(); } }
}
}
