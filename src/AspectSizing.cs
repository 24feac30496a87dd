using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalsaLia {
/// <summary>
/// The Win32 RECT that WM_SIZING points to.
/// </summary>
[StructLayout( LayoutKind.Sequential )]
public struct WindowRect {
	public int Left, Top, Right, Bottom;
	public WindowRect( Rectangle r ) { Left = r.Left; Top = r.Top; Right = r.Right; Bottom = r.Bottom; }
	public Rectangle Rectangle { get { return Rectangle.FromLTRB( Left, Top, Right, Bottom ); } }
}

public static class AspectSizing {
	/// <summary>
	/// Edge is WM_SIZING's: 1 left, 2 right, 3 top, 4 top-left, 5 top-right, 6 bottom, 7
	/// bottom-left, 8 bottom-right. Left and right drags follow the width, top and bottom the
	/// height, corners whichever changed more; the edge opposite the dragged one stays put.
	/// </summary>
	public static Rectangle Constrain( Rectangle proposed, int edge, double ratio, Size minimum, Rectangle workArea, Size start ) {
		int w = proposed.Width, h = proposed.Height;
		bool widthDrives = edge == 1 || edge == 2 || ( edge != 3 && edge != 6 && Math.Abs( w - start.Width ) / ratio >= Math.Abs( h - start.Height ) );
		if( widthDrives ) h = (int) Math.Round( w / ratio ); else w = (int) Math.Round( h * ratio );
		if( w < minimum.Width ) { w = minimum.Width; h = (int) Math.Round( w / ratio ); }
		if( h < minimum.Height ) { h = minimum.Height; w = (int) Math.Round( h * ratio ); }
		if( w > workArea.Width ) { w = workArea.Width; h = (int) Math.Round( w / ratio ); }
		if( h > workArea.Height ) { h = workArea.Height; w = (int) Math.Round( h * ratio ); }
		int x = edge == 1 || edge == 4 || edge == 7 ? proposed.Right - w : proposed.Left, y = edge == 3 || edge == 4 || edge == 5 ? proposed.Bottom - h : proposed.Top;
		return new Rectangle( Math.Max( workArea.Left, Math.Min( x, workArea.Right - w ) ), Math.Max( workArea.Top, Math.Min( y, workArea.Bottom - h ) ), w, h );
	}
}

public static class ApplicationPaths {
	/// <summary>
	/// A portable copy keeps its data beside the program; an installed one (marked by the file
	/// installed.mode) keeps it in the user's data folder.
	/// </summary>
	public static string DataRoot( string appFolder, string userData ) { return File.Exists( Path.Combine( appFolder, "installed.mode" ) ) ? Path.Combine( userData, "LorriLia FX778 Remote" ) : appFolder; }
}
}
