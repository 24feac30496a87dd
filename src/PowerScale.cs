using System;
using System.Drawing;
using System.Globalization;

namespace ZalsaLia {
public enum MeterView { Bar = 0, Digital = 1, Analog = 2 }

public sealed class PowerScale {
	public static readonly int[] Ranges = { 5, 10, 25, 50, 100, 200, 500, 1000, 2000, 3000, 5000 };
	public int Current = 5;
	DateTime? lowerSince;
	/// <summary>
	/// 0 stands for AUTO; any other value must be one of the fixed ranges.
	/// </summary>
	public static bool Allowed( int v ) { return v == 0 || Array.IndexOf( Ranges, v ) >= 0; }
	/// <summary>
	/// The smallest range that holds the power; above 5000 W the largest, and 5 W for no power.
	/// </summary>
	public static int Select( double watts ) {
		if( !( watts > 0 ) ) return Ranges[0];
		foreach( int range in Ranges ) if( watts <= range ) return range;
		return Ranges[Ranges.Length - 1];
	}
	public static double Fraction( double value, double max ) { return double.IsNaN( value ) || !( max > 0 ) ? 0 : Math.Max( 0, Math.Min( 1, value / max ) ); }
	/// <summary>
	/// A manual scale applies at once. In AUTO a higher range is taken at once, a lower one only
	/// after the power has stayed under 95 % of it for 300 ms; an RF pause (no power) keeps the
	/// scale and restarts that wait.
	/// </summary>
	public void Update( double watts, int manual, DateTime now ) {
		if( manual != 0 ) { Current = manual; lowerSince = null; return; }
		if( double.IsNaN( watts ) || watts <= 0 ) { lowerSince = null; return; }
		int wanted = Select( watts );
		if( wanted > Current ) { Current = wanted; lowerSince = null; }
		else if( wanted < Current && watts < wanted * .95 ) {
			if( lowerSince == null ) lowerSince = now;
			if( now - lowerSince.Value >= TimeSpan.FromMilliseconds( 300 ) ) { Current = wanted; lowerSince = null; } }
		else lowerSince = null;
	}
}

public static class AnalogScale {
	public static readonly double[] PowerRatios = { 0, .05, .15, .3, .5, .75, 1 }, PowerPositions = { 0, .16, .34, .5, .66, .84, 1 };
	public static readonly double[] SwrValues = { 1, 1.5, 2, 3, 4, 5 }, SwrPositions = { 0, .125, .25, .5, .8, 1 };
	static readonly double[] SwrAnchors = { 1, 3, 4, 5 }, SwrAnchorPositions = { 0, .5, .8, 1 };
	/// <summary>
	/// Piecewise linear from the lower anchor of the segment, so an anchor value returns its
	/// position exactly.
	/// </summary>
	static double Interpolate( double value, double[] from, double[] to ) {
		if( value <= from[0] ) return to[0];
		for( int i = 0; i < from.Length - 1; i++ )
			if( value < from[i + 1] ) return to[i] + ( value - from[i] ) / ( from[i + 1] - from[i] ) * ( to[i + 1] - to[i] );
		return to[to.Length - 1];
	}
	public static double PowerPosition( double watts, double scale ) { return Interpolate( PowerScale.Fraction( watts, scale ), PowerRatios, PowerPositions ); }
	public static double SwrPosition( double swr ) { return Interpolate( double.IsNaN( swr ) ? 1 : swr, SwrAnchors, SwrAnchorPositions ); }
	public static string PowerLabel( double watts ) { return watts >= 1000 ? ( watts / 1000 ).ToString( "0.##", CultureInfo.InvariantCulture ) + "K" : watts.ToString( "0.##", CultureInfo.InvariantCulture ); }
	/// <summary>
	/// The arc is a parabola across the gauge, 18 px in from each side; offsets run along its
	/// normal, positive downwards into the dial.
	/// </summary>
	public static PointF ArcPoint( RectangleF r, double pos, double offset ) {
		double x = r.X + 18 + pos * ( r.Width - 36 ), y = r.Y + .40 * r.Height - .64 * r.Height * pos * ( 1 - pos );
		double slope = -( .64 * r.Height ) * ( 1 - 2 * pos ) / ( r.Width - 36 ), length = Math.Sqrt( 1 + slope * slope );
		return new PointF( (float) ( x + offset * -slope / length ), (float) ( y + offset / length ) );
	}
	public static PointF TickEnd( RectangleF r, double pos, double offset, double length ) { return ArcPoint( r, pos, offset - length ); }
}

/// <summary>
/// Time-based approach: "T" is the time needed to cover 95 % of the way to the target, whatever
/// the frame rate; within 0.001 of the target the value snaps onto it.
/// </summary>
public static class NeedleMotion {
	static double Approach( double current, double target, double dt, double t ) {
		if( dt <= 0 ) return current;
		double next = target + ( current - target ) * Math.Pow( .05, dt / t );
		return Math.Abs( next - target ) < .001 ? target : next;
	}
	public static double Step( double current, double target, double dt, bool pep = false ) { return Approach( current, target, dt, !pep ? .12 : target > current ? .24 : .20 ); }
	public static double StepDigitalBar( double current, double target, double dt, bool pepBar ) { return target >= current ? target : Approach( current, target, dt, pepBar ? .24 : .40 ); }
}
}
