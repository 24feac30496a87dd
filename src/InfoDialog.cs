/*
 * Shows a resizable window of device status and diagnostics that polls a snapshot delegate twice a
 * second and fills three summary cards and three read-only text tabs. It can also run a timed
 * 28-second guided transmit test through a capture object, and saves text reports under the
 * project root's DOC\LOG folder. A single timer drives both the automatic refresh and the advance
 * of the test's cues, so both run on the UI thread. All sizes are laid out for a 1000×700 client
 * area and scaled together by one factor as the window grows. Every font the dialog creates is
 * tracked in a list and disposed when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ZalsaLia
{
    /// <summary>
    /// Builds the whole control tree in the constructor, and later methods reach controls only
    /// through readonly fields. Because of this, the layout's fixed row and column sizes must match
    /// the base values that ScaleLayout multiplies.
    /// </summary>
    public sealed class InfoDialog : Form
    {
        /// <summary>
        /// Creates a Segoe UI font in pixel units and records it in the fonts list, so Dispose can
        /// release it even after ScaleLayout has replaced it on its control.
        /// </summary>
        Font F(float size, bool bold)
        {
            Font f = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            fonts.Add(f);
            return f;
        }

        /// <summary>
        /// Builds a filling, left-aligned label that cuts overflow with an ellipsis. Its font comes
        /// from F, so the font is tracked for disposal.
        /// </summary>
        Label L(string text, float size, bool bold)
        {
            return new Label()
            {
                Text = text,
                Font = F(size, bold),
                ForeColor = Color.FromArgb(213, 230, 241),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            };
        }

        /// <summary>
        /// language is always either "en" or "it", because the constructor maps every other input
        /// to "it".
        /// </summary>
        readonly string root, language;
        /// <summary>
        /// Delegate that produces a fresh snapshot. RefreshInfo, SaveReport and FinishTimedCapture
        /// each call it, so it is read once per timer tick while automatic refresh is on.
        /// </summary>
        readonly Func<InfoSnapshot> read;
        readonly Func<Link> linkSource;
        /// <summary>
        /// Fonts created at construction, owned here and disposed only in Dispose.
        /// </summary>
        readonly List<Font> fonts = new List<Font>();
        /// <summary>
        /// Maps each scalable control to its unscaled pixel font size. ScaleLayout always
        /// multiplies from these values, so repeated resizes do not compound rounding.
        /// </summary>
        readonly Dictionary<Control, float> baseFonts = new Dictionary<Control, float>();
        /// <summary>
        /// Fonts from the most recent ScaleLayout pass, disposed at the next pass once every
        /// control points at its replacement.
        /// </summary>
        readonly List<Font> scaledFonts = new List<Font>();
        /// <summary>
        /// Card body tables whose 25-pixel title row ScaleLayout resizes.
        /// </summary>
        readonly List<TableLayoutPanel> cardBodies = new List<TableLayoutPanel>();
        readonly Timer timer;
        readonly TableLayoutPanel layout, footer, captureBar;
        readonly TabControl tabs;
        readonly Label connection, state, counters, result, capturePrompt;
        readonly RichTextBox measures, notes, raw;
        readonly CheckBox automatic;
        internal readonly CheckBox diagnosticMode;
        internal readonly Button saveButton;
        readonly Button openFolder, startCapture;
        readonly ToolTip pathHint;
        InfoSnapshot snapshot;
        /// <summary>
        /// Non-null only while a timed test is running. Several handlers use this field as the
        /// "test in progress" flag.
        /// </summary>
        TimedDiagnosticCapture timed;
        /// <summary>
        /// Full path of the last saved report. Null until the first save, and then used by the
        /// folder button and by the click-to-copy status label.
        /// </summary>
        string lastReport;
        /// <summary>
        /// Scale applied at the last full relayout. It starts at 0, so the first ScaleLayout call
        /// always rescales.
        /// </summary>
        float lastScale;
        /// <summary>
        /// Index of the cue last marked in the capture. -1 means no cue has been announced yet, so
        /// the first advance always marks phase 0.
        /// </summary>
        int cueIndex = -1;

        /// <summary>
        /// Opens in Italian with no link, host or port sources.
        /// </summary>
        public InfoDialog(string projectRoot, Func<InfoSnapshot> capture)
            : this(projectRoot, capture, "it", null, null, null)
        {
        }

        public InfoDialog(string projectRoot, Func<InfoSnapshot> capture, string selectedLanguage)
            : this(projectRoot, capture, selectedLanguage, null, null, null)
        {
        }

        /// <summary>
        /// currentLink may be null. In that case the timed test always refuses to start, with the
        /// message asking for a connection.
        /// </summary>
        public InfoDialog(
            string projectRoot,
            Func<InfoSnapshot> capture,
            string selectedLanguage,
            Func<Link> currentLink,
            Func<string> currentHost = null,
            Func<int> currentPort = null)
        {
            root = projectRoot;
            read = capture;
            linkSource = currentLink;
            // Any value other than exactly "en", including null, selects Italian.
            language = selectedLanguage == "en" ? "en" : "it";
            bool en = language == "en";
            Text = "LorriLia FX778 - " + (en ? "Information and diagnostics" : "Informazioni e diagnostica");
            // Automatic scaling is off because ScaleLayout does all resizing itself from the
            // 1000×700 base. Framework scaling on top of it would enlarge everything twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(10, 20, 32);
            ForeColor = Color.White;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(790, 570);
            ClientSize = new Size(1000, 700);

            // Five stacked rows: title, cards, tabs, capture bar and footer. Only the tabs row is
            // proportional, so it takes all the space the fixed rows leave.
            layout = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 1,
                RowCount = 5,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));     // title
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 114));    // cards
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));     // tabs
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));     // guided TX capture
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));     // 44 primary actions + 30 status/path
            Controls.Add(layout);

            layout.Controls.Add(L(en ? "Information and diagnostics" : "Informazioni e diagnostica", 31, true), 0, 0);

            TableLayoutPanel cards = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
            };
            // Columns take 35%, 35% and 30%, with the narrowest one for the traffic card.
            for (int i = 0; i < 3; ++i)
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, i == 2 ? 30 : 35));
            layout.Controls.Add(cards, 0, 1);
            connection = MakeCard(cards, 0, en ? "CONNECTION" : "COLLEGAMENTO");
            state = MakeCard(cards, 1, en ? "READINGS" : "STATO LETTURE");
            counters = MakeCard(cards, 2, en ? "TRAFFIC" : "TRAFFICO");

            // Owner drawing with fixed-size tabs lets DrawTab paint every header. UpdateTabSize
            // then sets ItemSize so the headers share the control's width.
            tabs = new TabControl()
            {
                Dock = DockStyle.Fill,
                Font = F(17, true),
                Margin = new Padding(0, 14, 0, 8),
                DrawMode = TabDrawMode.OwnerDrawFixed,
                SizeMode = TabSizeMode.Fixed,
            };
            tabs.DrawItem += DrawTab;
            layout.Controls.Add(tabs, 0, 2);
            measures = Page(tabs, en ? "Status and readings" : "Stato e misure", false);
            notes = Page(tabs, en ? "Features and limits" : "Funzioni e limiti", false);
            raw = Page(tabs, en ? "Received packets" : "Pacchetti ricevuti", true);
            bool diagnosticPageVisible = false;
            TabPage diagnosticPage = new TabPage(en ? "Diagnostic tests" : "Test diagnostici")
            {
                BackColor = Color.FromArgb(17, 31, 47),
                Padding = new Padding(10),
            };
            if (diagnosticPageVisible)
                tabs.TabPages.Add(diagnosticPage);
            TabControl debugTabs = new TabControl()
            {
                Dock = DockStyle.Fill,
                Font = F(15, true),
            };
            diagnosticPage.Controls.Add(debugTabs);
            TabPage txTimePage = new TabPage("TX TIME")
            {
                BackColor = Color.FromArgb(17, 31, 47),
            };
            debugTabs.TabPages.Add(txTimePage);
            TableLayoutPanel txBody = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14),
            };
            txBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));
            txBody.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            txBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            txTimePage.Controls.Add(txBody);

            TabPage networkPage = new TabPage(en ? "Network" : "Rete")
            {
                BackColor = Color.FromArgb(17, 31, 47),
            };
            debugTabs.TabPages.Add(networkPage);
            // When no host or port source is given, these fall back to an empty host and port
            // 7120.
            networkPage.Controls.Add(new NetworkDiagnostics(
                currentHost ?? new Func<string>(() => ""),
                currentPort ?? new Func<int>(() => 7120),
                linkSource,
                language));
            // The capture bar has a stretching first column and two fixed columns of 190 and 150
            // pixels. The folder button sits in the 150-pixel column.
            captureBar = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
            };
            captureBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            captureBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            captureBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            layout.Controls.Add(captureBar, 0, 3);

            capturePrompt = L(
                en ? "One start records the complete TX TIME test. You operate the PTT."
                   : "Un solo avvio registra l'intera prova TX TIME. Il PTT lo azioni tu.",
                15,
                false);
            capturePrompt.AutoEllipsis = false;
            txBody.Controls.Add(capturePrompt, 0, 0);
            startCapture = new Button()
            {
                Text = en ? "Start TX TIME test" : "Avvia prova TX TIME",
                Dock = DockStyle.Left,
                Width = 220,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 50, 67),
                ForeColor = Color.White,
                Font = F(14, true),
            };
            txBody.Controls.Add(startCapture, 0, 1);
            startCapture.Click += delegate { ToggleTimedCapture(); };
            if (!diagnosticPageVisible)
                diagnosticPage.Dispose();

            openFolder = new Button()
            {
                Text = en ? "Open folder" : "Apri cartella",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 50, 67),
                ForeColor = Color.White,
                Font = F(14, true),
            };
            captureBar.Controls.Add(openFolder, 2, 0);
            // Creates the log folder first, so the plain folder view always has a target. When the
            // last report still exists, Explorer opens with that file selected.
            openFolder.Click += delegate
            {
                try
                {
                    // Same folder that SaveReport writes into.
                    string dir = Path.Combine(root, "DOC", "LOG");
                    Directory.CreateDirectory(dir);
                    if (lastReport != null && File.Exists(lastReport))
                        Process.Start("explorer.exe", "/select,\"" + lastReport + "\"");
                    else
                        Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                catch
                {
                    result.Text = en
                        ? "Cannot open the report folder"
                        : "Impossibile aprire la cartella del rapporto";
                }
            };

            // The footer's first row holds the 44-pixel action row. Its second row gives the full
            // width to the status label.
            footer = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(footer, 0, 4);

            FlowLayoutPanel controls = new FlowLayoutPanel()
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
            };
            footer.Controls.Add(controls, 0, 0);
            automatic = new CheckBox()
            {
                Text = en ? "Automatic refresh" : "Aggiornamento automatico",
                Checked = true,
                AutoSize = true,
                Font = F(15, false),
                ForeColor = Color.Gainsboro,
            };
            controls.Controls.Add(automatic);
            diagnosticMode = new CheckBox()
            {
                Text = en ? "Enable diagnostics" : "Abilita diagnostica",
                Checked = false,
                AutoSize = true,
                Font = F(15, false),
                ForeColor = Color.Gainsboro,
            };
            controls.Controls.Add(diagnosticMode);
            saveButton = new Button()
            {
                Text = en ? "Save diagnostics" : "Salva diagnostica",
                Enabled = false,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(28, 105, 119),
                ForeColor = Color.White,
                Font = F(16, true),
            };
            footer.Controls.Add(saveButton, 1, 0);
            // Saving stays disabled while a timed test runs, even if diagnostics is checked. This
            // keeps a manual save from competing with the automatic one.
            diagnosticMode.CheckedChanged += delegate
            {
                saveButton.Enabled = diagnosticMode.Checked && timed == null;
            };
            Button close = new Button()
            {
                Text = en ? "Close" : "Chiudi",
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 50, 67),
                ForeColor = Color.White,
                Font = F(16, true),
                DialogResult = DialogResult.Cancel,
            };
            footer.Controls.Add(close, 2, 0);
            // Esc triggers Close, and its DialogResult of Cancel closes the dialog.
            CancelButton = close;
            result = L("", 14, false);
            result.Cursor = Cursors.Hand;
            footer.SetColumnSpan(result, 3);
            footer.Controls.Add(result, 0, 1);
            pathHint = new ToolTip();

            // Clicking the status line copies the last report path. Clipboard errors are caught
            // and turned into a message instead of reaching the UI thread.
            result.Click += delegate
            {
                if (lastReport != null)
                {
                    try
                    {
                        Clipboard.SetText(lastReport);
                        result.Text = en
                            ? "Report path copied"
                            : "Percorso del rapporto copiato";
                    }
                    catch
                    {
                        result.Text = en
                            ? "Clipboard unavailable; use Open folder"
                            : "Appunti non disponibili; usa Apri cartella";
                    }
                }
            };
            // SaveReport throws when diagnostics is off. The catch shows any failure as its
            // HRESULT in eight hex digits, for example 0x80070005.
            saveButton.Click += delegate
            {
                try
                {
                    ShowSaved(SaveReport());
                }
                catch (Exception ex)
                {
                    result.Text = (en
                        ? "Save failed. Error "
                        : "Salvataggio non riuscito. Errore ") +
                        "0x" + ex.HResult.ToString("X8");
                }
            };

            // One 500 ms timer serves both duties. The test therefore advances even when automatic
            // refresh is unchecked, and cue timing has about half a second of resolution.
            timer = new Timer() { Interval = 500 };
            timer.Tick += delegate
            {
                if (automatic.Checked)
                    RefreshInfo();
                AdvanceTimedCapture();
            };
            // The first refresh runs before the timer starts, so the cards are filled as soon as
            // the window appears.
            Shown += delegate
            {
                RefreshInfo();
                timer.Start();
            };
            // Stops a running test on close, so the capture is disposed without writing a report.
            FormClosing += delegate
            {
                if (timed != null)
                {
                    timed.Dispose();
                    timed = null;
                }
            };
            // Must run after every control has been added. Controls added later would have no base
            // size and would never scale.
            RegisterFonts(this);
            // Both handlers end in ScaleLayout. The Shown one covers a window that opens already
            // larger than its base size.
            Resize += delegate { ScaleLayout(); };
            Shown += delegate { ScaleLayout(); };
        }

        /// <summary>
        /// Adds a bordered card to the given column with a bold title row and a larger value label.
        /// Only the value label is returned, because RefreshInfo writes into it alone.
        /// </summary>
        Label MakeCard(TableLayoutPanel table, int col, string title)
        {
            SettingsCard card = new SettingsCard()
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                Margin = new Padding(col == 0 ? 0 : 8, 0, 0, 6),
            };
            table.Controls.Add(card, col, 0);
            TableLayoutPanel body = new TableLayoutPanel()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
            };
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            cardBodies.Add(body);
            card.Controls.Add(body);
            body.Controls.Add(L(title, 13, true), 0, 0);
            Label value = L("", 16, false);
            body.Controls.Add(value, 0, 1);
            return value;
        }

        /// <summary>
        /// Adds a tab holding a read-only text box and returns the box. Monospaced boxes use
        /// Consolas without word wrap so packet columns stay aligned.
        /// </summary>
        RichTextBox Page(TabControl tabs, string title, bool mono)
        {
            TabPage tab = new TabPage(title)
            {
                BackColor = Color.FromArgb(17, 31, 47),
                Padding = new Padding(14),
            };
            RichTextBox box = new RichTextBox()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = tab.BackColor,
                ForeColor = Color.FromArgb(220, 235, 245),
                Font = mono ? new Font("Consolas", 14, FontStyle.Regular, GraphicsUnit.Pixel)
                            : F(18, false),
                WordWrap = !mono,
                DetectUrls = false,
            };
            // The Consolas font is not made through F, so it is added to the disposal list here.
            if (mono) fonts.Add(box.Font);
            tab.Controls.Add(box);
            tabs.TabPages.Add(tab);
            return box;
        }

        /// <summary>
        /// Pulls one snapshot and copies its fields into the cards and tabs. The snapshot is also
        /// kept in a field, where SaveReport uses it to build the report text.
        /// </summary>
        public void RefreshInfo()
        {
            snapshot = read();
            connection.Text = snapshot.Connection;
            state.Text = snapshot.Status;
            counters.Text = snapshot.Counters;
            Set(measures, snapshot.Measures);
            Set(notes, snapshot.Notes);
            // The packet box is left alone while it has focus, so a user selecting or scrolling
            // raw data does not lose their place every 500 ms.
            if (!raw.Focused) Set(raw, snapshot.Raw);
        }

        /// <summary>
        /// Assigning Text on a RichTextBox resets its caret and scroll position, so the text is
        /// replaced only when it has actually changed.
        /// </summary>
        static void Set(RichTextBox c, string text)
        {
            if (c.Text != text) c.Text = text;
        }

        /// <summary>
        /// Shows only the file name, and puts the full path in the tooltip and in lastReport for
        /// click-to-copy.
        /// </summary>
        void ShowSaved(string path)
        {
            lastReport = path;
            result.Text = (language == "en" ? "Saved: " : "Salvato: ") +
                Path.GetFileName(path) +
                (language == "en" ? "  (click to copy path)" : "  (clicca per copiare il percorso)");
            pathHint.SetToolTip(result, path);
            openFolder.Enabled = true;
        }

        /// <summary>
        /// Cancels the test if one is running, otherwise starts one. Cancelling discards the
        /// capture without writing a file and restores the diagnostics and save controls.
        /// </summary>
        void ToggleTimedCapture()
        {
            if (timed != null)
            {
                timed.Dispose();
                timed = null;
                cueIndex = -1;
                diagnosticMode.Enabled = true;
                // Restores the same rule as the checkbox handler, now that timed is null.
                saveButton.Enabled = diagnosticMode.Checked;
                startCapture.Text = language == "en" ? "Start TX TIME test" : "Avvia prova TX TIME";
                capturePrompt.Text = language == "en"
                    ? "Test cancelled. Release PTT manually if transmitting."
                    : "Prova annullata. Rilascia il PTT manualmente se trasmetti.";
                result.Text = language == "en"
                    ? "No capture file was created."
                    : "Nessun file di cattura creato.";
                return;
            }

            // Both a missing link delegate and a null or closed link stop the start, and nothing
            // is created.
            Link link = linkSource == null ? null : linkSource();
            if (link == null || !link.Opened)
            {
                result.Text = language == "en"
                    ? "Connect to the FX778 before starting the test."
                    : "Collega il FX778 prima di avviare la prova.";
                return;
            }
            try
            {
                // The fields change only after the constructor succeeds. If it throws, timed stays
                // null and the UI stays in its idle state.
                timed = new TimedDiagnosticCapture(link);
                cueIndex = -1;
                // Diagnostics is forced on and locked while the test runs, which keeps the save
                // button disabled.
                diagnosticMode.Checked = true;
                diagnosticMode.Enabled = false;
                saveButton.Enabled = false;
                startCapture.Text = language == "en" ? "Cancel test" : "Annulla prova";
                // Called at once so phase 0 is marked and announced without waiting up to 500 ms
                // for the next tick.
                AdvanceTimedCapture();
            }
            catch (Exception ex)
            {
                result.Text = (language == "en"
                    ? "Capture could not start. Error "
                    : "Impossibile avviare la cattura. Errore ") +
                    "0x" + ex.HResult.ToString("X8");
            }
        }

        /// <summary>
        /// Maps the capture's elapsed time onto five phases and marks each phase change once. It
        /// refreshes the countdown prompt on every call and hands off to FinishTimedCapture at 28
        /// seconds.
        /// </summary>
        void AdvanceTimedCapture()
        {
            if (timed == null) return;
            // A dropped link cancels the test through ToggleTimedCapture. Its "no file" message is
            // then replaced with the connection-lost warning.
            if (!timed.ConnectionOpen)
            {
                ToggleTimedCapture();
                result.Text = language == "en"
                    ? "Connection lost. Capture cancelled; release PTT manually if transmitting."
                    : "Collegamento perso. Cattura annullata; rilascia il PTT manualmente se trasmetti.";
                return;
            }
            double elapsed = timed.ElapsedSeconds;
            // Phase ends are 5, 10, 16, 22 and 28 seconds. For example, 12.3 s elapsed is phase 2
            // (transmit with voice), and 28 s or more is 5, which means finished.
            int next = elapsed < 5 ? 0
                : elapsed < 10 ? 1
                : elapsed < 16 ? 2
                : elapsed < 22 ? 3
                : elapsed < 28 ? 4
                : 5;
            if (next == 5)
            {
                FinishTimedCapture();
                return;
            }
            string[] labels = {
                "PREPARE_RX",
                "RX_BASELINE",
                "TX_VOICE_CUE",
                "TX_SILENCE_CUE",
                "RX_RELEASE_CUE"
            };
            string[] itMessages = {
                "Preparazione: lascia la radio in RX.",
                "RX: resta in ricezione.",
                "TX: premi PTT e parla.",
                "TX MUTA: tieni premuto PTT e smetti di parlare.",
                "RX: rilascia PTT e resta in ricezione."
            };
            string[] enMessages = {
                "Prepare: keep the radio in RX.",
                "RX: keep receiving.",
                "TX: press PTT and speak.",
                "TX SILENCE: keep PTT pressed; stop speaking.",
                "RX: release PTT and keep receiving."
            };
            // Must match the thresholds above. The prompt counts down to these ends.
            int[] ends = { 5, 10, 16, 22, 28 };
            // Marks the capture and beeps only on the first tick of each phase, so every label is
            // written once per phase.
            if (next != cueIndex)
            {
                cueIndex = next;
                timed.Mark(labels[next]);
                System.Media.SystemSounds.Asterisk.Play();
            }
            string[] messages = language == "en" ? enMessages : itMessages;
            // Worked example: at 12.3 s the prompt reads the phase 2 message followed by ceil(16 -
            // 12.3) = 4 s. The Max keeps the countdown from going below 0.
            capturePrompt.Text = messages[next] + "  " +
                Math.Max(0, (int)Math.Ceiling(ends[next] - elapsed)) + " s";
        }

        /// <summary>
        /// Writes the timed report and then releases the capture, whether or not the write
        /// succeeded.
        /// </summary>
        void FinishTimedCapture()
        {
            TimedDiagnosticCapture finished = timed;
            // Clears the field before the write, so a timer tick during Finish finds no test and
            // returns early. The button also goes back to starting a new test.
            timed = null;
            diagnosticMode.Enabled = true;
            saveButton.Enabled = diagnosticMode.Checked;
            startCapture.Text = language == "en" ? "Start TX TIME test" : "Avvia prova TX TIME";
            try
            {
                // Passes a fresh snapshot so the report ends with the state at completion.
                string report = finished.Finish(root, read());
                ShowSaved(report);
                capturePrompt.Text = language == "en"
                    ? "Capture complete. The full timed report was saved automatically."
                    : "Cattura completa. Il rapporto temporizzato e stato salvato automaticamente.";
                System.Media.SystemSounds.Exclamation.Play();
            }
            catch (Exception ex)
            {
                result.Text = (language == "en"
                    ? "Capture save failed. Error "
                    : "Salvataggio della cattura non riuscito. Errore ") +
                    "0x" + ex.HResult.ToString("X8");
                capturePrompt.Text = language == "en"
                    ? "Capture ended. Release PTT manually if transmitting."
                    : "Cattura terminata. Rilascia il PTT manualmente se trasmetti.";
            }
            finally
            {
                // Disposes in finally, so a failed write still releases the capture. cueIndex is
                // reset for the next run.
                finished.Dispose();
                cueIndex = -1;
            }
        }

        /// <summary>
        /// Returns the written path and throws when diagnostics is unchecked. It refreshes first,
        /// so the file reflects the moment of saving and not the last timer tick.
        /// </summary>
        internal string SaveReport()
        {
            if (!diagnosticMode.Checked)
                throw new InvalidOperationException(
                    language == "en" ? "Enable diagnostics first." : "Abilita prima la diagnostica.");
            RefreshInfo();
            string dir = Path.Combine(root, "DOC", "LOG");
            Directory.CreateDirectory(dir);
            // The millisecond timestamp keeps saves made within the same second from overwriting
            // each other.
            string path = Path.Combine(dir, "diagnostica_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt");
            File.WriteAllText(path, snapshot.Report(), Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Paints each tab header as a filled block, white for the selected tab and light grey for
        /// the rest, with black centred text.
        /// </summary>
        void DrawTab(object sender, DrawItemEventArgs e)
        {
            // About 2 mm in device pixels, and at least 4. At 96 DPI this is round(96 × 2 / 25.4)
            // = 8.
            int overlap = Math.Max(4, (int)Math.Round(e.Graphics.DpiX * 2 / 25.4));
            Rectangle bounds = e.Bounds;
            using (SolidBrush back = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(back, bounds);
            // The block is inset by half the overlap on each side. With 8 px, 4 px of background
            // shows at each edge and separates neighbouring tabs.
            Rectangle fill = new Rectangle(
                bounds.Left + overlap / 2,
                bounds.Top,
                bounds.Width - overlap,
                bounds.Height);
            if (fill.Width < 1)
                return;
            // Selection is read from the TabControl itself, so the colour follows the current tab
            // on every repaint.
            using (SolidBrush b = new SolidBrush(e.Index == tabs.SelectedIndex
                ? Color.White : Color.FromArgb(230, 234, 238)))
                e.Graphics.FillRectangle(b, fill);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text,
                tabs.Font, fill, Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Spreads the tab headers across the control's width and sets their height from the
        /// current font plus padding that scales.
        /// </summary>
        void UpdateTabSize(float scale)
        {
            int overlap;
            using (Graphics g = tabs.CreateGraphics())
                overlap = Math.Max(4, (int)Math.Round(g.DpiX * 2 / 25.4));
            // Example: a client width of 952 with 3 pages gives (952 - 8) / 3 = 314 px per tab.
            // The floor of 120 applies to narrow windows.
            int width = Math.Max(120, (tabs.ClientSize.Width - 8) / Math.Max(1, tabs.TabPages.Count));
            // Height is the font height plus 12 px times the scale, for example 18 px of padding
            // at scale 1.5.
            tabs.ItemSize = new Size(width, tabs.Font.Height + (int)(12 * scale));
            tabs.Invalidate();
        }

        /// <summary>
        /// Walks the control tree depth-first and records each text-bearing control's current font
        /// size as its unscaled base.
        /// </summary>
        void RegisterFonts(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Label || child is Button || child is CheckBox ||
                    child is RichTextBox || child is TabControl)
                    baseFonts[child] = child.Font.Size;
                RegisterFonts(child);
            }
        }

        /// <summary>
        /// Scales fonts and fixed layout sizes by one factor taken from the client area against the
        /// 1000×700 base. It returns early on a zero-sized client, such as a minimized window.
        /// </summary>
        void ScaleLayout()
        {
            if (layout == null || ClientSize.Width == 0 || ClientSize.Height == 0)
                return;
            // Uses the tighter of the two ratios, limited to 1.0–2.25. Example: 1500×900 gives
            // min(1.5, 1.286) = 1.286, so a 16 px base font becomes about 20.6 px.
            float scale = Math.Min(2.25f, Math.Max(
                1.0f, Math.Min(ClientSize.Width / 1000f, ClientSize.Height / 700f)));
            // Changes under 0.04 skip rebuilding the fonts to avoid churn during a drag. Tab
            // widths still follow the new width.
            if (Math.Abs(scale - lastScale) < 0.04f)
            {
                UpdateTabSize(scale);
                return;
            }
            lastScale = scale;
            SuspendLayout();
            layout.SuspendLayout();
            // The previous pass's fonts are disposed only after every control has been given its
            // replacement, so no control ever holds a disposed font.
            List<Font> old = new List<Font>(scaledFonts);
            scaledFonts.Clear();
            foreach (KeyValuePair<Control, float> fontPair in baseFonts)
            {
                Font source = fontPair.Key.Font;
                // Always scales from the recorded base size, keeping the family and style of the
                // control's current font.
                Font f = new Font(source.FontFamily, fontPair.Value * scale, source.Style, GraphicsUnit.Pixel);
                fontPair.Key.Font = f;
                scaledFonts.Add(f);
            }
            // Fonts from F are in the fonts list, not in scaledFonts, so they survive until
            // Dispose.
            foreach (Font f in old)
                f.Dispose();
            // These base numbers must stay equal to the constructor's fixed sizes. The
            // proportional tabs row and the 100% columns are not touched.
            layout.Padding = new Padding((int)(24 * scale));
            layout.RowStyles[0].Height = 70 * scale;
            layout.RowStyles[1].Height = 114 * scale;
            layout.RowStyles[3].Height = 54 * scale;
            layout.RowStyles[4].Height = 74 * scale;
            captureBar.ColumnStyles[1].Width = 190 * scale;
            captureBar.ColumnStyles[2].Width = 150 * scale;
            foreach (TableLayoutPanel card in cardBodies)
                card.RowStyles[0].Height = 25 * scale;
            footer.ColumnStyles[1].Width = 220 * scale;
            footer.ColumnStyles[2].Width = 150 * scale;
            footer.RowStyles[0].Height = 44 * scale;
            tabs.Margin = new Padding(0, (int)(14 * scale), 0, (int)(8 * scale));
            foreach (TabPage page in tabs.TabPages)
                page.Padding = new Padding((int)(14 * scale));
            UpdateTabSize(scale);
            layout.ResumeLayout(true);
            ResumeLayout(true);
        }

        /// <summary>
        /// Writes a PNG snapshot of the whole window after refreshing the data. The measures text
        /// is painted over the captured image directly.
        /// </summary>
        public void Render(string path)
        {
            RefreshInfo();
            using (Bitmap image = new Bitmap(Width, Height))
            {
                DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
                using (Graphics g = Graphics.FromImage(image))
                {
                    // The box text is redrawn over its area with TextRenderer, using the box's own
                    // font, colours and wrapping.
                    foreach (RichTextBox box in new[] { measures })
                    {
                        Point p = box.PointToScreen(Point.Empty);
                        // Converts the box's screen position into bitmap coordinates relative to
                        // the window's outer corner, because the bitmap covers the full window
                        // size.
                        Rectangle r = new Rectangle(p.X - Left, p.Y - Top, box.Width, box.Height);
                        using (SolidBrush b = new SolidBrush(box.BackColor))
                            g.FillRectangle(b, r);
                        TextRenderer.DrawText(g, box.Text, box.Font, r, box.ForeColor,
                            TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak |
                            TextFormatFlags.NoPrefix);
                    }
                }
                image.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Stops the test, the timer and the tooltip first. Base disposal then tears down the
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timed != null)
                {
                    timed.Dispose();
                    timed = null;
                }
                if (timer != null)
                    timer.Dispose();
                if (pathHint != null)
                    pathHint.Dispose();
            }
            // Fonts are released only after base disposal, so no live control still refers to one
            // of them.
            base.Dispose(disposing);
            if (disposing)
            {
                foreach (Font f in scaledFonts)
                    f.Dispose();
                foreach (Font f in fonts)
                    f.Dispose();
                scaledFonts.Clear();
                fonts.Clear();
            }
        }
    }
}
