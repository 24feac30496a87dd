using System;

namespace ZalsaLia {
/// <summary>
/// What the views show of a reading: the selections, the PC-side idle, TX time, peak and band
/// inferences, the hold and the power scale. Readings themselves are never changed.
/// </summary>
public sealed class DisplayState {
	static readonly int[] Bands = { 160, 80, 60, 40, 30, 20, 17, 15, 12, 10, 6 };
	static readonly string[] BarTitles = { "AVG", "PEP", "REF" }, SecondaryTitles = { "SWR", "dBm", "REF" };
	public readonly PowerScale Scale = new PowerScale();
	public bool Average, Idle, Hold, HoldLatched;
	public int BarMode, Secondary, BandMeters;
	public double Peak, HoldValue, TxSeconds;
	Reading previous; DateTime? zeroSince, txStart, lastRf; DateTime holdStart; int bandCandidate, bandCount;
	public string BarTitle { get { return BarTitles[BarMode]; } }
	public string SecondaryTitle { get { return SecondaryTitles[Secondary]; } }
	public void CycleBar() { BarMode = ( BarMode + 1 ) % 3; }
	public void CycleSecondary() { Secondary = ( Secondary + 1 ) % 3; }
	public void CycleMode() { CycleBar(); CycleSecondary(); }
	public double Power( Reading r ) { return r == null || Idle ? 0 : Average ? r.Avg : r.Pep; }
	public double Pep( Reading r ) { return r == null || Idle ? 0 : r.Pep; }
	public double Swr( Reading r ) { return r == null || Idle ? 1 : r.Swr; }
	/// <summary>
	/// The bars follow the S-meter field D, also while idle, unless both PEP and AVG are 0.
	/// </summary>
	public double BarPower( Reading r ) { return r == null || ( r.Pep == 0 && r.Avg == 0 ) ? 0 : r.SmeterPower; }
	public double AnalogPower( Reading r ) { return r != null && r.Avg > 0 ? r.SmeterPower : 0; }
	public double BarValue( Reading r ) { return r == null ? 0 : BarMode == 0 ? r.Avg : BarMode == 1 ? BarPower( r ) : r.Ref; }
	public double SecondaryValue( Reading r ) {
		if( Secondary == 0 ) return Swr( r );
		if( Secondary == 1 ) { double p = Power( r ); return p > 0 ? 10 * Math.Log10( p * 1000 ) : double.NaN; }
		return r == null ? double.NaN : r.Ref;
	}
	/// <summary>
	/// Switch codes from fields H and I: 100, 110, 101 and 111 are positions 1 to 4.
	/// </summary>
	public static int SwitchPosition( double code ) { return code == 100 ? 1 : code == 110 ? 2 : code == 101 ? 3 : code == 111 ? 4 : 0; }
	public void Update( Reading r, bool fresh, int manualScale, DateTime now ) {
		bool rf = fresh && r != null && r.Avg > 0, newFrame = r != null && !ReferenceEquals( r, previous );
		previous = r;
		// Idle is inferred from AVG at 0 on new frames for 200 ms; the same frame repeated does
		// not count.
		if( !fresh || r == null || r.Avg > 0 ) { Idle = false; zeroSince = null; }
		else if( newFrame ) { if( zeroSince == null ) zeroSince = now; if( now - zeroSince.Value >= TimeSpan.FromMilliseconds( 200 ) ) Idle = true; }
		if( rf ) {
			// A TX run survives RF gaps of up to 3 s.
			if( txStart == null || now - lastRf.Value > TimeSpan.FromSeconds( 3 ) ) txStart = now;
			lastRf = now; TxSeconds = ( now - txStart.Value ).TotalSeconds; Peak = Math.Max( Peak, r.Pep );
			int band = (int) r.Values[0];
			// A band in metres is confirmed by three new TX frames in a row; other values such as
			// kHz are not bands.
			if( newFrame && band == r.Values[0] && Array.IndexOf( Bands, band ) >= 0 ) {
				bandCount = band == bandCandidate ? bandCount + 1 : 1; bandCandidate = band;
				if( bandCount >= 3 ) BandMeters = band; }
		}
		else if( fresh && r != null && txStart != null && now - lastRf.Value >= TimeSpan.FromSeconds( 3 ) ) { TxSeconds = 0; txStart = null; }
		Scale.Update( rf ? Math.Max( BarPower( r ), BarValue( r ) ) : 0, manualScale, now );
		TickHold( now );
	}
	/// <summary>
	/// Latched holds stay until released; a new hold is ignored while one is latched.
	/// </summary>
	public void StartHold( Reading r, bool latched, DateTime now ) { if( HoldLatched ) return; Hold = true; HoldLatched = latched; HoldValue = r.Pep; holdStart = now; }
	public void ReleaseHold() { Hold = HoldLatched = false; HoldValue = 0; }
	/// <summary>
	/// The automatic peak lasts 5 s from the last RF sample; a hold that is not latched lasts 5 s.
	/// </summary>
	public void TickHold( DateTime now ) {
		if( lastRf != null && now - lastRf.Value >= TimeSpan.FromSeconds( 5 ) ) Peak = 0;
		if( Hold && !HoldLatched && now - holdStart >= TimeSpan.FromSeconds( 5 ) ) ReleaseHold();
	}
	public void Reset() { Idle = false; zeroSince = txStart = lastRf = null; TxSeconds = Peak = 0; BandMeters = bandCandidate = bandCount = 0; ReleaseHold(); previous = null; }
}

/// <summary>
/// The ACT LED: a 180 ms pulse when the frame count grows, at most one every 360 ms so a steady
/// stream still blinks.
/// </summary>
public sealed class ActivityPulse {
	long lastFrames; DateTime started = DateTime.MinValue;
	public bool Lit;
	public void Reset() { Lit = false; lastFrames = 0; started = DateTime.MinValue; }
	public void Update( long frames, bool fresh, DateTime now ) {
		if( fresh && frames > lastFrames && now - started >= TimeSpan.FromMilliseconds( 360 ) ) started = now;
		lastFrames = frames;
		Lit = fresh && now - started < TimeSpan.FromMilliseconds( 180 );
	}
}
}
