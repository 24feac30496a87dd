/*
 * A user control that runs a set of diagnostic checks against the configured LAN host or the
 * owner's active panel link, and appends each result to a read-only text box. Each button wraps a
 * function that returns a string. A click runs that function on a thread-pool task, and a shared
 * busy flag and disabled buttons keep two tests from running at once. Host and link come from
 * delegates supplied by the owner, so every test sees the settings current at click time. A
 * language value of "en" selects English text; any other value selects Italian.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Drawing; using System.IO; using System.Net; using System.Net.NetworkInformation; using System.Net.Sockets; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms;
namespace ZalsaLia {
public sealed class NetworkDiagnostics : UserControl {
    private readonly Func<string> host; private readonly Func<int> port; private readonly Func<Link> link; private readonly bool en; private readonly RichTextBox output; private readonly FlowLayoutPanel actions; private bool busy;
    public NetworkDiagnostics(Func<string> currentHost, Func<int> currentPort, Func<Link> currentLink, string language) { host = currentHost; port = currentPort; link = currentLink; en = language == "en"; Dock = DockStyle.Fill; BackColor = Color.FromArgb(17, 31, 47); Padding = new Padding(10); var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 }; main.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); main.RowStyles.Add(new RowStyle(SizeType.Absolute, 92)); main.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        Controls.Add(main); main.Controls.Add(new Label { Text = en?"NETWORK · Read-only tests":"RETE · Prove di sola lettura", Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI",15,FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft },0,0);
        actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents=true }; main.Controls.Add(actions,0,1);
        Add(en?"Find FX778":"Cerca FX778", Discover); Add(en?"Module information":"Informazioni modulo", ReadModule); Add("DNS", Resolve); Add("Ping", Ping); Add(en?"TCP port":"Porta TCP", Tcp); Add(en?"Received data":"Dati ricevuti", Readings);
        output = new RichTextBox { Dock=DockStyle.Fill, ReadOnly=true, BackColor=Color.FromArgb(17,31,47), ForeColor=Color.FromArgb(220,235,245), BorderStyle=BorderStyle.FixedSingle, Font=new Font("Consolas",12), WordWrap=true };
        main.Controls.Add(output,0,2); output.Text = en ? "Select a test. No wattmeter commands are sent." : "Scegli una prova. Nessun comando viene inviato al wattmetro.";
    }
    private void Add(string title, Func<string> work) { var b = new Button { Text=title, AutoSize=true, MinimumSize=new Size(125,36), FlatStyle=FlatStyle.Flat, BackColor=Color.FromArgb(34,50,67), ForeColor=Color.White, Margin=new Padding(4) }; actions.Controls.Add(b);
        b.Click += async delegate {
            // The click handler runs on the UI thread, so checking and setting busy here cannot
            // race; the flag also drops clicks that arrive before the buttons are disabled.
            if (busy) return; busy=true; foreach (Control c in actions.Controls) c.Enabled=false; DateTime start=DateTime.Now; output.AppendText("\r\n"+start.ToString("HH:mm:ss")+"  "+title+" ...\r\n");
            // The test runs on a pool thread, so the host and link delegates are invoked off the
            // UI thread. The IsDisposed checks cover the control being closed during the await.
            // Elapsed time is wall-clock, e.g. a start at 10:00:00.000 and a finish at
            // 10:00:00.350 appends "(350 ms)".
            try { var r = await Task.Run(work); if (!IsDisposed) output.AppendText(r+"  ("+(int)(DateTime.Now-start).TotalMilliseconds+" ms)\r\n"); }
            catch (Exception ex) { if (!IsDisposed) output.AppendText((en?"Failed: ":"Non riuscito: ")+ex.Message+"\r\n"); }
            finally { busy=false; if (!IsDisposed) { foreach (Control c in actions.Controls) c.Enabled=true; output.SelectionStart=output.TextLength; output.ScrollToCaret(); } }
        };
    }
    /// <summary>
    /// The exception is not handled here: it reaches the click handler's catch and is shown as a
    /// "Failed:" line.
    /// </summary>
    private string Target() { string h = host()==null ? "" : host().Trim(); if (h.Length==0) throw new InvalidOperationException(en?"Enter a LAN host in SETUP.":"Indica un host LAN nel SETUP."); return h; }
    /// <summary>
    /// A literal IP skips DNS entirely. The lookup runs on its own task so it can be abandoned
    /// after 2000 ms; on timeout that task keeps running in the background and its result is
    /// ignored.
    /// </summary>
    private string Resolve() { string h=Target(); IPAddress ip; if (IPAddress.TryParse(h, out ip)) return en?"IP address; DNS is not needed.":"Indirizzo IP; il DNS non serve."; Task<IPAddress[]> t=Task.Run(() => Dns.GetHostAddresses(h)); if (!t.Wait(2000)) return en?"DNS timeout.":"Timeout DNS."; return h + " → " + string.Join(", ", Array.ConvertAll<IPAddress,string>(t.Result, x => x.ToString())); }
    /// <summary>
    /// The Send call waits at most 1500 ms. Round-trip time is appended only on Success, because
    /// other statuses carry no meaningful timing.
    /// </summary>
    private string Ping() { using (var p = new Ping()) { PingReply r=p.Send(Target(), 1500); return "ICMP: " + r.Status + (r.Status==IPStatus.Success ? "  " + r.RoundtripTime + " ms" : ""); } }
    /// <summary>
    /// This test never opens a socket. It only reports whether the owner's link is open and its
    /// name starts with "LAN ".
    /// </summary>
    private string Tcp() { Link l=link==null ? null : link(); if (l!=null && l.Opened && l.Name.StartsWith("LAN ", StringComparison.OrdinalIgnoreCase)) return en?"Panel connected by LAN: TCP data port is available. No extra connection opened.":"Pannello collegato via LAN: porta dati TCP disponibile. Nessuna connessione aggiuntiva aperta."; return en?"TCP probe skipped: a new connection could disconnect another client. Use the module status and panel connection instead.":"Prova TCP omessa: una nuova connessione potrebbe scollegare un altro client. Usa lo stato del modulo e il collegamento del pannello."; }
    /// <summary>
    /// The counters are read with Interlocked.Read because the link updates them on another thread.
    /// Sample age is UTC now minus the last reading's Received time.
    /// </summary>
    private string Readings() { Link l=link==null ? null : link(); if (l==null || !l.Opened) return en?"No active panel connection.":"Nessun collegamento attivo del pannello."; Reading r=l.Latest; return (en?"Packets: ":"Pacchetti: ") + Interlocked.Read(ref l.Frames) + ", " + (en?"rejected: ":"scartati: ") + Interlocked.Read(ref l.Rejected) + ", " + (en?"last sample: ":"ultimo campione: ") + (r==null ? "--" : (int)(DateTime.UtcNow-r.Received).TotalMilliseconds + " ms"); }
    private string ReadModule() {
        // The request goes straight to port 80 with no proxy. GetResponse throws on error
        // statuses, and the click handler reports that as a failure.
        string t=Target(); HttpWebRequest q=(HttpWebRequest)WebRequest.Create("http://"+t+"/initialen.shtml"); q.Method="GET"; q.Timeout=2000; q.ReadWriteTimeout=2000; q.Proxy=null;
        using (HttpWebResponse r=(HttpWebResponse)q.GetResponse()) using (StreamReader s=new StreamReader(r.GetResponseStream())) {
            // Script and style blocks are removed before the other tags so their contents do not
            // survive as text. Collapsing whitespace leaves single spaces between labels and
            // values for the patterns below.
            string html=s.ReadToEnd(); string text=Regex.Replace(html, "<script\\b[^>]*>.*?</script>|<style\\b[^>]*>.*?</style>", " ", RegexOptions.IgnoreCase|RegexOptions.Singleline); text=Regex.Replace(text, "<[^>]+>", " "); text=WebUtility.HtmlDecode(text); text=Regex.Replace(text, "\\s+", " ");
            // The MAC pattern accepts six hex pairs with optional '-' or ':' separators. Both
            // patterns allow an ASCII or full-width colon after the label.
            Match model=Regex.Match(text, "FX778N", RegexOptions.IgnoreCase), mac=Regex.Match(text, "(?:MAC Address|MAC)\\s*[:：]?\\s*([0-9A-Fa-f]{2}(?:[-:]?[0-9A-Fa-f]{2}){5})", RegexOptions.IgnoreCase), ip=Regex.Match(text, "(?:Current IP Address|IP Address)\\s*[:：]?\\s*(\\d{1,3}(?:\\.\\d{1,3}){3})", RegexOptions.IgnoreCase);
            // Each part is added only when its pattern matched, so a page without a MAC still
            // yields "HTTP 200 · host:80".
            return "HTTP "+(int)r.StatusCode+" · "+(model.Success?"FX778N · ":"")+t+":80"+(ip.Success?" · IP "+ip.Groups[1].Value:"")+(mac.Success?" · MAC "+mac.Groups[1].Value:"");
        }
    }
    private string Discover() {
        // Keying found by MAC collapses duplicate replies that arrive through more than one
        // broadcast target.
        Dictionary<string,string> found=new Dictionary<string,string>(); HashSet<string> targets=new HashSet<string>(StringComparer.OrdinalIgnoreCase); targets.Add("255.255.255.255");
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) if (ni.OperationalStatus==OperationalStatus.Up) foreach (UnicastIPAddressInformation u in ni.GetIPProperties().UnicastAddresses) if (u.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork && u.IPv4Mask!=null) { byte[] ip=u.Address.GetAddressBytes(), m=u.IPv4Mask.GetAddressBytes(), b=new byte[4]; for (int i=0;i<4;i++) b[i]=(byte)(ip[i]|~m[i]); targets.Add(new IPAddress(b).ToString()); }
        using (UdpClient udp=new UdpClient(new IPEndPoint(IPAddress.Any,0))) {
            // Send errors are swallowed so that one unreachable target does not stop the probes to
            // the others.
            udp.EnableBroadcast=true; udp.Client.ReceiveTimeout=1200; byte[] probe={0xff,0x01,0x01,0x02}; foreach (string ip in targets) try { udp.Send(probe,probe.Length,new IPEndPoint(IPAddress.Parse(ip),1500)); } catch (SocketException) {}
            // The loop listens for about 1600 ms. Each Receive times out after 1200 ms, and that
            // TimedOut error is swallowed so the deadline is checked again; other socket errors
            // propagate. A reply is kept only if it is 36 bytes long, has the expected header and
            // passes the checksum. The checksum rule is that byte 35 must equal 256 minus the low
            // byte of the sum of bytes 0–34, e.g. a sum of 0x37 requires 0xC9. The name comes from
            // bytes 19–34, the IP from bytes 5–8, and the MAC from bytes 9–14 written with
            // hyphens.
            DateTime stop=DateTime.UtcNow.AddMilliseconds(1600); while (DateTime.UtcNow<stop) try { IPEndPoint rem=new IPEndPoint(IPAddress.Any,0); byte[] r=udp.Receive(ref rem); if (r.Length!=36 || r[0]!=0xff || r[1]!=0x24 || r[2]!=1) continue; int sum=0; for (int i=0;i<35;i++) sum=(sum+r[i])&0xff; if (((256-sum)&0xff)!=r[35]) continue; string name=System.Text.Encoding.ASCII.GetString(r,19,16).TrimEnd('\0',' '); if (name.IndexOf("FX778",StringComparison.OrdinalIgnoreCase)<0) continue; string ip=new IPAddress(new byte[]{r[5],r[6],r[7],r[8]}).ToString(); string mac=BitConverter.ToString(r,9,6); found[mac]=name+" · "+ip+" · "+mac; } catch (SocketException e) { if (e.SocketErrorCode!=SocketError.TimedOut) throw; }
        }
        // The result has one line per distinct MAC, in dictionary enumeration order.
        return found.Count==0 ? (en?"No FX778 found on the local broadcast domain.":"Nessun FX778 trovato nella rete broadcast locale.") : string.Join("\r\n", new List<string>(found.Values).ToArray());
    }
}}
