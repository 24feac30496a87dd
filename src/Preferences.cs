/*
 * Persists user settings as XML and repairs out-of-range values on load, parses a tagged text
 * protocol into measurement readings, and runs a serial or TCP link that feeds received text
 * through that parser. Link's worker task owns the connection: it reads text, hands it to a single
 * FrameParser, then copies the parser's latest reading and counters into volatile or interlocked
 * fields that other threads read. The gate lock guards the port handles and the raw-text buffer.
 * SettingsCard is a painted container panel with a rounded border.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ZalsaLia {
/// <summary>
/// Public fields are what XmlSerializer reads and writes; their initializers are the defaults used
/// whenever loading fails.
/// </summary>
public class Preferences {
	public int Theme = 0;
	public int ManualScale = 0;
	/// <summary>
	/// Any exception, such as a missing file or malformed XML, yields a fresh default instance.
	/// Otherwise each field is checked and reset or clamped individually.
	/// </summary>
	public static Preferences Load( string path ) {
		try {
			using( FileStream f = File.OpenRead( path ) ) {
				var p = (Preferences) new XmlSerializer( typeof( Preferences ) ).Deserialize( f );
				// Exactly eight labels are required; any other count restores all eight defaults.
				if ( p.Labels == null || p.Labels.Length != 8 ) p.Labels = new Preferences().Labels;
				if ( !PowerScale.Allowed( p.ManualScale ) ) p.ManualScale = 0;
				p.View = Math.Max( 0, Math.Min( (int)MeterView.Analog, p.View ) );
				p.Theme = Math.Max( 0, Math.Min( 10, p.Theme ) );
				// For example, a stored width of 500 becomes 729 and 2000 becomes 1400.
				p.Width = Math.Max( 729, Math.Min( 1400, p.Width ) );
				if ( p.LanPort < 1 || p.LanPort > 65535 ) p.LanPort = 7120;
				// The comparison is case-sensitive, so "EN" also falls back to "it".
				if ( p.Language != "en" ) p.Language = "it";
				// A missing port is tested as an empty string, which fails the pattern and
				// restores COM16.
				if ( !ValidPort( p.UsbPort ?? "" ) ) p.UsbPort = "COM16";
				return p; }
		} catch { return new Preferences(); }
	}
	/// <summary>
	/// A COMn name with no leading zero, in any case; SETUP accepts the same.
	/// </summary>
	public static bool ValidPort( string port ) { return Regex.IsMatch( port, "^COM[1-9][0-9]*$", RegexOptions.IgnoreCase ); }
	public string UsbPort = "COM16", LanHost = "", Language = "it";
	public bool LastUsb = true;
	public int LanPort = 7120, Width = 900, View = (int)MeterView.Digital;
	public string[] Labels = { "A1", "A2", "A3", "A4", "B1", "B2", "B3", "B4" };
	/// <summary>
	/// Writing to a .tmp file first means a failed serialization leaves the existing file
	/// untouched; the finished file then replaces or becomes the target.
	/// </summary>
	public void Save( string path ) {
		Directory.CreateDirectory( Path.GetDirectoryName( path ) );
		string temp = path + ".tmp";
		using( FileStream f = File.Create( temp ) )
			new XmlSerializer( typeof( Preferences ) ).Serialize( f, this );
		if ( File.Exists( path ) ) File.Replace( temp, path, null );
		else File.Move( temp, path );
	}
}

public sealed class Reading {
	public readonly double[] Values; public readonly DateTime Received;
	/// <summary>
	/// The array is cloned, so the parser can keep reusing its own buffer after publishing a
	/// reading.
	/// </summary>
	public Reading( double[] v ) { Values = (double[]) v.Clone(); Received = DateTime.UtcNow; }
	public double Pep { get { return Values[1]; } }
	public double Swr { get { return Values[2]; } }
	public double SmeterPower { get { return Math.Max( 0.0, Values[ 3 ] ); } }
	public double Avg { get { return Values[11]; } }
	/// <summary>
	/// Returns Avg times the squared reflection coefficient: SWR 3 gives r = 0.5, so Avg 100 yields
	/// 25. SWR below 1 gives NaN.
	/// </summary>
	public double Ref { get { double r = ( Swr - 1 ) / ( Swr + 1 ); return Swr < 1 ? double.NaN : Avg * r * r; } }
	/// <summary>
	/// Values[10] of 1 maps to 1, of 10 maps to 2, and anything else maps to 0.
	/// </summary>
	public int Channel { get { return Values[10] == 1 ? 1 : (Values[10] == 10 ? 2 : 0); } }
}

/// <summary>
/// A frame is twelve fields tagged A through N without J or K. Each field is a signed decimal
/// terminated by V, for example "A1VB2.5V…N40V". Text outside a frame is ignored.
/// </summary>
public sealed class FrameParser {
	private const string Tags = "ABCDEFGHILMN";
	private readonly System.Text.StringBuilder field = new System.Text.StringBuilder();
	private readonly double[] values = new double[12];
	/// <summary>
	/// index is the current field, or -1 when outside a frame. terminated records that the current
	/// field's V has already arrived.
	/// </summary>
	private int index = -1; private bool terminated;
	public long Rejected, Frames;
	public Reading Latest;
	/// <summary>
	/// Rejected counts only abandoned frames. Garbage seen while idle is not counted.
	/// </summary>
	private void Reject() { if( index >= 0 ) Rejected++; index = -1; field.Clear(); terminated = false; }
	public void Feed( string text ) {
		foreach( char c in text ) {
			// An 'A' always restarts a frame and discards any partial one, which lets the parser
			// resynchronise mid-stream.
			if( c == 'A' ) { Reject(); index = 0; continue; }
			if( index < 0 || char.IsWhiteSpace( c ) ) continue;
			if( c == 'V' ) {
				double v;
				// A second V, an empty field, or a value that is non-finite or larger in magnitude
				// than 1e9 rejects the frame.
				if( terminated || !double.TryParse( field.ToString(), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
					System.Globalization.CultureInfo.InvariantCulture, out v ) || double.IsNaN( v ) || double.IsInfinity( v ) || Math.Abs( v ) > 1e9 ) Reject();
				else { values[index] = v; terminated = true; field.Clear();
					// After field N, the reading is published only if PEP ≥ 0, SWR ≥ 1 and average
					// ≥ 0. Otherwise the whole frame is dropped.
					if( index == 11 ) { if( values[1] >= 0 && values[2] >= 1 && values[11] >= 0 ) { Latest = new Reading(values); Frames++; index = -1; terminated = false; } else Reject(); } }
			} else if( index < 11 && c == Tags[index + 1] && terminated ) { index++; terminated = false; }
			else if( !terminated && ( ( c >= '0' && c <= '9') || c == '.' || c == '-' || c == '+' ) && field.Length < 32 ) field.Append( c );
			else Reject();
		}
	}
}

/// <summary>
/// Status holds Italian text or "USB: "/"LAN: " plus an HRESULT in hex, and GetStatus renders it
/// for display.
/// </summary>
public sealed class Link : IDisposable {
	private readonly object gate = new object();
	private readonly System.Threading.CancellationTokenSource stop = new System.Threading.CancellationTokenSource();
	private readonly FrameParser parser = new FrameParser();
	private readonly System.Text.StringBuilder raw = new System.Text.StringBuilder();
	private System.IO.Ports.SerialPort serial; private System.Net.Sockets.TcpClient tcp;
	public volatile string Status = "Apertura..."; public volatile Reading Latest; public volatile bool Opened;
	public long Bytes, Frames, Rejected; public readonly string Name;
	public System.Threading.Tasks.Task Work; private Action<DateTime,string> rawReceived;
	public Link( string name ) { Name = name; }
	/// <summary>
	/// For example, "LAN: 0x80004005" becomes "LAN connection failed: 0x80004005" in English.
	/// Unrecognised text is returned unchanged.
	/// </summary>
	public string GetStatus( string language ) {
		string raw = Status;
		bool english = language=="en";
		if(raw.StartsWith("USB: ")) return (english?"USB connection failed: ":"Connessione USB non riuscita: ")+raw.Substring(5);
		if(raw.StartsWith("LAN: ")) return (english?"LAN connection failed: ":"Connessione LAN non riuscita: ")+raw.Substring(5);
		if(!english) return raw;
		if(raw=="Apertura...") return "Opening...";
		if(raw=="USB aperta - attendo dati") return "USB open - waiting for data";
		if(raw=="LAN aperta - attendo dati") return "LAN open - waiting for data";
		if(raw=="LAN chiusa dal dispositivo") return "LAN closed by the device";
		return raw;
	}
	/// <summary>
	/// Subscriptions are made lock-free. The combined delegate is swapped in with CompareExchange,
	/// retrying if another thread changed it meanwhile.
	/// </summary>
	public event Action<DateTime,string> RawReceived { add { Action<DateTime,string> o=rawReceived,a; do{o=rawReceived;a=(Action<DateTime,string>)Delegate.Combine(o,value);}while(System.Threading.Interlocked.CompareExchange(ref rawReceived,a,o)!=o); }
		remove { Action<DateTime,string> o=rawReceived,a; do{o=rawReceived;a=(Action<DateTime,string>)Delegate.Remove(o,value);}while(System.Threading.Interlocked.CompareExchange(ref rawReceived,a,o)!=o); } }
	public string Raw { get { lock(gate) return raw.ToString(); } }
	private void Receive( string text ) {
		if( text.Length == 0 ) return;
		System.Threading.Interlocked.Add( ref Bytes, text.Length );
		parser.Feed( text );
		Latest = parser.Latest; System.Threading.Interlocked.Exchange( ref Frames, parser.Frames );
		System.Threading.Interlocked.Exchange( ref Rejected, parser.Rejected );
		// Only the newest 12000 characters are kept; a 12500-character buffer loses its first 500.
		lock( gate ) { raw.Append( text ); if( raw.Length > 12000 ) raw.Remove( 0, raw.Length - 12000 ); }
		// The handler is read into a local so a concurrent unsubscribe cannot null it mid-call.
		// Handler exceptions are swallowed so the read loop keeps running.
		var o = rawReceived; if( o != null ) { try { o( DateTime.UtcNow, text ); } catch {} }
	}
	public void StartUsb( string port ) { Work = System.Threading.Tasks.Task.Run( async () => {
		// The cancellation check under the lock stops a port from being opened after Dispose has
		// already closed the handles.
		try { System.IO.Ports.SerialPort device; lock(gate){stop.Token.ThrowIfCancellationRequested(); serial = new System.IO.Ports.SerialPort( port, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One );
			serial.ReadTimeout = 250; serial.WriteTimeout = 1000; serial.DtrEnable=false; serial.RtsEnable=false; serial.Open(); device=serial; Opened=true; Status="USB aperta - attendo dati";}
		// Incoming data is drained for two seconds, polling every 50 ms, before the "A" command is
		// sent.
		DateTime end=DateTime.UtcNow.AddSeconds(2); while(DateTime.UtcNow<end){ stop.Token.ThrowIfCancellationRequested(); Receive(device.ReadExisting()); await System.Threading.Tasks.Task.Delay(50, stop.Token); }
		Send("A"); while( !stop.IsCancellationRequested ) { Receive( device.ReadExisting() ); await System.Threading.Tasks.Task.Delay( 20, stop.Token ); } }
		catch( OperationCanceledException ) { }
		catch( Exception ex ) { if( !stop.IsCancellationRequested ) Status = "USB: 0x" + ex.HResult.ToString( "X8" ); }
		finally { CloseHandles(); }
	} ); }
	public void StartLan( string host, int port ) { Work = System.Threading.Tasks.Task.Run( async () => {
		try { System.Net.Sockets.TcpClient client; lock(gate) { stop.Token.ThrowIfCancellationRequested(); tcp = new System.Net.Sockets.TcpClient(); client = tcp; }
			var connection = client.ConnectAsync( host, port );
			// A four-second delay races the connect. If stop is cancelled, the delay finishes
			// first and the check below turns that into cancellation rather than a timeout.
			var finished = await System.Threading.Tasks.Task.WhenAny( connection, System.Threading.Tasks.Task.Delay( 4000, stop.Token ) );
			if( finished != connection ) { stop.Token.ThrowIfCancellationRequested(); throw new TimeoutException( "Connessione scaduta" ); }
			// Awaiting the completed task rethrows any connect error.
			await connection;
			stop.Token.ThrowIfCancellationRequested(); Opened = true; Status = "LAN aperta - attendo dati"; Send( "<<<<<<<<<<" );
			var buffer = new byte[4096]; var stream = client.GetStream();
			while( !stop.IsCancellationRequested ) { int n = await stream.ReadAsync( buffer, 0, buffer.Length, stop.Token );
				// A zero-byte read means the peer closed the connection. ASCII decoding turns
				// bytes above 127 into '?', which the parser rejects.
				if( n == 0 ) { Status = "LAN chiusa dal dispositivo"; break; } Receive( System.Text.Encoding.ASCII.GetString( buffer, 0, n ) ); }
		} catch( OperationCanceledException ) { }
		catch( Exception ex ) { if( !stop.IsCancellationRequested ) Status = "LAN: 0x" + ex.HResult.ToString( "X8" ); }
		finally { CloseHandles(); }
	} ); }
	/// <summary>
	/// Serial is preferred when open. TCP is used only after connect succeeded. Once disposed, this
	/// throws OperationCanceledException.
	/// </summary>
	public void Send( string command ) { lock(gate) { stop.Token.ThrowIfCancellationRequested(); if( serial != null && serial.IsOpen ) serial.Write( command );
		else if( tcp != null && Opened ) { var b = System.Text.Encoding.ASCII.GetBytes(command); var s=tcp.GetStream(); s.WriteTimeout=1000; s.Write(b,0,b.Length); } else throw new System.IO.IOException("Collegamento non aperto"); } }
	/// <summary>
	/// The handles are nulled after closing, so repeated calls do nothing. Close errors are
	/// ignored.
	/// </summary>
	private void CloseHandles() { lock(gate) { Opened=false;
		if( serial != null ) { try { serial.Dispose(); } catch {} serial = null; }
		if( tcp != null ) { try { tcp.Close(); } catch {} tcp = null; }
	} }
	/// <summary>
	/// Cancelling first makes the worker loops exit and keeps their catch blocks from overwriting
	/// Status with an error.
	/// </summary>
	public void Dispose() { stop.Cancel(); CloseHandles(); }
}
public sealed class SettingsCard : Panel { public SettingsCard() { DoubleBuffered=true; BackColor=Color.FromArgb(17,31,47); Padding=new Padding(22); }
	protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e); e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		// The rectangle is inset by one pixel and shortened by three so the one-pixel outline
		// stays inside the client area.
		using(var path=MeterPanel.Round(new RectangleF(1,1,Width-3,Height-3),13)) using(var pen=new Pen(Color.FromArgb(52,80,101))) e.Graphics.DrawPath(pen,path); } }
}
