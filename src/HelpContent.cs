/*
 * Loads the embedded help for one language, splits it into topics at "## " headings, turns the
 * Markdown into plain text, and shows the topics in a dialog with a topic tree beside a read-only
 * rich text body. HelpContent loads each language's list on its first request and keeps it in a
 * static field. HelpDialog fills the tree from GetTopics and stores each HelpTopic in its node's
 * Tag. Selecting a node calls ShowTopic, which styles the body. OnLoad sizes and places the window
 * once its owner is known, and Render saves the dialog as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZalsaLia {
    // Help topics extracted from the Italian/English documents include Markdown styling markers and table rules.
    // HelpContent displays user text, never those markers or table-formatting characters.
    public sealed class HelpTopic {
        public readonly string Title;
        public readonly string Body;
        public HelpTopic(string title, string body) { Title = title; Body = body; }
    }
    public static class HelpContent {
        static List<HelpTopic> topicsIt, topicsEn;
        /// <summary>
        /// Always the Italian list, whatever language the dialog uses.
        /// </summary>
        public static List<HelpTopic> Topics { get { return GetTopics("it"); } }
        public static List<HelpTopic> GetTopics(string language) {
            // Any language other than "en" falls back to Italian. If Load throws, nothing is
            // stored, so the next call tries to load again.
            if (language == "en") return topicsEn ?? (topicsEn = Load("help_en"));
            return topicsIt ?? (topicsIt = Load("help_it"));
        }
        static List<HelpTopic> Load(string resource) {
            List<HelpTopic> result = new List<HelpTopic>(); string raw;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)) {
                if (s == null) throw new InvalidOperationException("Guida incorporata non disponibile");
                using (StreamReader reader = new StreamReader(s, Encoding.UTF8)) raw = reader.ReadToEnd();
            }
            string title = null; StringBuilder body = new StringBuilder();
            // Removing every '\r' lets one split on '\n' handle both CRLF and LF resources.
            string normalized = raw.Replace("\r", "");
            foreach (string line in normalized.Split('\n')) {
                // "### " does not match "## " because its third character is '#', so sub-headings
                // stay in the body for ShowTopic to style. Lines before the first "## " are
                // dropped. For example, "## A\nx\n## B\ny" gives topics A and B.
                if (line.StartsWith("## ")) { if (title != null) result.Add(new HelpTopic(title, Plain(body.ToString()))); title = line.Substring(3); body.Clear(); }
                else if (title != null) body.AppendLine(line);
            }
            // Adds the last topic. A resource with no "## " line gives an empty list.
            if (title != null) result.Add(new HelpTopic(title, Plain(body.ToString())));
            return result;
        }
        /// <summary>
        /// Table rows become their trimmed cells joined by " - ", so "| a | b |" gives "a - b". Any
        /// row containing "---" is dropped as a separator rule. Other lines lose "**" and
        /// backticks, but a single '*' and '#' are kept.
        /// </summary>
        static string Plain(string text) {
            StringBuilder sb = new StringBuilder();
            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line.StartsWith("|")) {
                    if (line.Contains("---")) continue;
                    string[] cells = line.Trim('|').Split('|');
                    for (int i = 0; i < cells.Length; i++) cells[i] = cells[i].Trim();
                    // The blank line after each row stops the paragraph join below, because that
                    // join needs a non-space character after the line break.
                    sb.AppendLine(string.Join(" - ", cells)); sb.AppendLine(); continue;
                }
                sb.AppendLine(line.Replace("**", "").Replace("`", ""));
            }
            // Soft-wrapped lines are joined into one paragraph; list items, headings and links keep their own lines.
            string paragraphs = Regex.Replace(sb.ToString(), @"(?<=\S)\r?\n(?=[^\s])(?!(?:[-*] |\d+\. |#|https?://))", " ");
            // Runs after the join, so "[Guide](url)" becomes "Guide - url" wherever it ends up.
            // Trim removes the blank lines at the start and end.
            return Regex.Replace(paragraphs, @"\[([^\]]+)\]\(([^)]+)\)", "$1 - $2").Trim();
        }
    }
    public sealed class HelpDialog : Form {
        internal readonly System.Windows.Forms.TreeView Contents;
        internal readonly RichTextBox Body;
        /// <summary>
        /// Created on the first ShowTopic call and released together in Dispose.
        /// </summary>
        Font headingFont, lead;
        public HelpDialog(string topic) : this(topic, "it") { }
        public HelpDialog(string topic, string language) {
            Text = "LorriLia FX778 - " + (language == "en" ? "Help" : "Guida"); Font = SystemFonts.MessageBoxFont;
            BackColor = SystemColors.Control; StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(680, 440); ClientSize = new Size(980, 680);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(9) };
            // Together with CancelButton below, both Esc and this button close a modal dialog with
            // Cancel.
            Button close = new Button { Text = language == "en" ? "Close" : "Chiudi", DialogResult = System.Windows.Forms.DialogResult.Cancel, AutoSize = true, Margin = new Padding(3, 2, 3, 8) };
            buttons.Controls.Add(close);
            // With RightToLeft flow, Close (added first) sits at the far right, then CHANGELOG,
            // then README.
            foreach (string name in new[] { "CHANGELOG.txt", "README.txt" }) {
                Button b = new Button { Text = Path.GetFileNameWithoutExtension(name), AutoSize = true, Margin = new Padding(3, 2, 3, 8) };
                // Each iteration has its own foreach variable, so each button opens its own file.
                b.Click += (_, __) => OpenDocument(name, language); buttons.Controls.Add(b);
            }
            Controls.Add(buttons); CancelButton = close;
            SplitContainer split = new SplitContainer { Size = new Size(980, 630), Dock = DockStyle.Fill, SplitterDistance = 260,
                FixedPanel = FixedPanel.Panel1, Panel1MinSize = 180, Panel2MinSize = 350 };
            // Docked controls are laid out in reverse z-order. Bringing the Fill split to the
            // front makes it take only the space left above the bottom button panel.
            Controls.Add(split); split.BringToFront();
            Contents = new System.Windows.Forms.TreeView { Dock = DockStyle.Fill, HideSelection = false, Font = SystemFonts.MessageBoxFont };
            split.Panel1.Controls.Add(Contents);
            Body = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText, Font = SystemFonts.MessageBoxFont, DetectUrls = true, WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.Vertical };
            split.Panel2.Controls.Add(Body);
            foreach (HelpTopic entry in HelpContent.GetTopics(language)) Contents.Nodes.Add(new System.Windows.Forms.TreeNode(entry.Title) { Tag = entry });
            Contents.AfterSelect += (_, __) => {
                HelpTopic selected = Contents.SelectedNode == null ? null : Contents.SelectedNode.Tag as HelpTopic;
                if (selected != null) ShowTopic(selected);
            };
            Body.LinkClicked += delegate(object sender, LinkClickedEventArgs e) {
                if (e.LinkText.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.LinkText) { UseShellExecute = true }); } catch { }
                }
            };
            System.Windows.Forms.TreeNode selectedNode = null;
            // The comparison is exact and case-sensitive, and the last matching title wins.
            // Setting SelectedNode raises AfterSelect, so the chosen topic shows at once. With no
            // match the first topic shows, and with no topics the body stays empty.
            foreach (System.Windows.Forms.TreeNode entry in Contents.Nodes) if (entry.Text == topic) selectedNode = entry;
            if (Contents.Nodes.Count > 0) Contents.SelectedNode = selectedNode ?? Contents.Nodes[0];
        }
        /// <summary>
        /// Looks for the file next to the executable. If it is missing, an information box appears.
        /// If it cannot be started, the exception's HResult is shown as eight hex digits.
        /// </summary>
        void OpenDocument(string name, string language) {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            if (!File.Exists(path)) {
                MessageBox.Show(this, language == "en" ? "Document not found: " + name : "Documento non trovato: " + name, "LorriLia FX778", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, (language == "en" ? "Cannot open document. Error " : "Impossibile aprire il documento. Errore ") + "0x" + ex.HResult.ToString("X8"), "LorriLia FX778", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        /// <summary>
        /// Size is capped at 1326x680, or at the working area less 16 pixels on each axis.
        /// MinimumSize is lowered to fit within that size, so on a small screen the minimum cannot
        /// push the window past it.
        /// </summary>
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            Rectangle area = (Owner == null ? Screen.FromControl(this) : Screen.FromControl(Owner)).WorkingArea, parent = (Owner == null ? area : Owner.Bounds);
            Size size = new Size(Math.Min(1326, area.Width - 16), Math.Min(680, area.Height - 16));
            MinimumSize = new Size(Math.Min(680, size.Width), Math.Min(440, size.Height)); Size = size;
            // Contents sits in Panel1, whose parent is the split container.
            SplitContainer split = (SplitContainer)Contents.Parent.Parent;
            // Aims for 485 while leaving Panel2 its 350 minimum and Panel1 at least 180. For
            // example, a 700-wide split with a 4-pixel splitter gives min(485, 346) = 346.
            split.SplitterDistance = Math.Max(split.Panel1MinSize, Math.Min(485, split.Width - split.SplitterWidth - split.Panel2MinSize));
            // Centres over the owner, or over the working area when there is no owner, then clamps
            // inside the working area. For example, an 800-wide owner at x=0 with a 1000-wide
            // dialog gives -100, which is clamped to the area's left edge.
            Location = new Point(Math.Max(area.Left, Math.Min(parent.Left + (parent.Width - Width) / 2, area.Right - Width)),
                                 Math.Max(area.Top, Math.Min(parent.Top + (parent.Height - Height) / 2, area.Bottom - Height)));
        }
        /// <summary>
        /// First resets all text to the base font, left alignment and 14-pixel side indents, so no
        /// styling from the previous topic is left. Then it styles the title, the "### " lines and
        /// the list items.
        /// </summary>
        void ShowTopic(HelpTopic topic) {
            Body.Text = topic.Title + "\r\n\r\n" + topic.Body; Body.SelectAll(); Body.SelectionFont = Body.Font;
            Body.SelectionHangingIndent = 0; Body.SelectionAlignment = HorizontalAlignment.Left;
            Body.SelectionIndent = 14; Body.SelectionRightIndent = 14;
            // Both fonts are made once and kept for the dialog's lifetime, since a RichTextBox may
            // go on using them after styling; Dispose releases them.
            if (headingFont == null) { headingFont = new Font(Body.Font.FontFamily, Body.Font.Size + 4f, FontStyle.Bold); lead = new Font(Body.Font, FontStyle.Bold); } {
                Body.Select(0, topic.Title.Length); Body.SelectionFont = headingFont;
                // at holds the offset of the current line in Body.Text. Adding raw.Length + 1 also
                // counts the '\n' used to split it.
                int at = 0;
                foreach (string raw in Body.Text.Split('\n')) {
                    string line = raw.TrimEnd('\r');
                    if (line.StartsWith("### ")) { Body.Select(at, line.Length); Body.SelectionFont = lead; }
                    else {
                        // Matches list markers such as "- ", "* " or "12. ".
                        Match marker = Regex.Match(line, @"^(?:[-*] |\d+\. )");
                        if (marker.Success) {
                            // Measuring the marker followed by "x", then subtracting the width of
                            // "x", counts the marker's trailing space. The hanging indent of
                            // markerWidth then lines wrapped lines up under the text after the
                            // marker.
                            Size indent = TextRenderer.MeasureText(marker.Value + "x", Body.Font, Size.Empty, TextFormatFlags.NoPadding);
                            int markerWidth = indent.Width - TextRenderer.MeasureText("x", Body.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                            Body.Select(at, line.Length); Body.SelectionIndent = 24; Body.SelectionHangingIndent = markerWidth;
                        }
                    }
                    at += raw.Length + 1;
                }
            }
            // Puts the caret at the start so the body shows from the top.
            Body.Select(0, 0);
            Body.ScrollToCaret();
        }
        /// <summary>
        /// Both fonts are created together, so checking one covers both.
        /// </summary>
        protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing && headingFont != null) { headingFont.Dispose(); lead.Dispose(); } }
        public void Render(string path) {
            // .NET does not reliably paint some RichTextBox text into bitmaps on every Windows version.
            // The help body is plain text, so the resulting PNG renders its text via GDI only.
            using (Bitmap bmp = new Bitmap(Width, Height)) {
                DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                using (Graphics g = Graphics.FromImage(bmp)) {
                    foreach (RichTextBox box in new[] { Body }) {
                        Point p = box.PointToScreen(Point.Empty);
                        // Converts Body's screen position to offsets from the window's top-left
                        // corner, the same origin DrawToBitmap uses for the whole window. Only the
                        // text is redrawn; the heading fonts and indents are not.
                        Rectangle bounds = new Rectangle(p.X - Left, p.Y - Top, box.Width, box.Height);
                        using (SolidBrush back = new SolidBrush(box.BackColor)) g.FillRectangle(back, bounds);
                        // NoPrefix keeps '&' characters literal.
                        TextRenderer.DrawText(g, box.Text, box.Font, bounds, box.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    }
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
