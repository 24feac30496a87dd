/*
 * Loads vector digit glyphs once, in the static constructor, from an embedded resource into a
 * dictionary keyed by character, and fills them as paths to draw instrument values. Supports
 * checks that every character has a glyph, and Draw calls it first. Draw fits the text into a
 * rectangle with one translate and scale transform, then moves across by each glyph's advance.
 * OneTopBarCenter uses the same horizontal scale rule on the fixed text "1.00" to find where the
 * top of the first '1' sits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace ZalsaLia
{
    // Formato risorsa instrument_digits:
    //   uint32 magic, float height, uint16 count
    //   record: uint16 char, float advance, uint16 nPts
    //           nPts * (float x, float y, byte type 0 MoveTo|1 Line|3 Bezier)
    public static class InstrumentDigits
    {
        /// <summary>
        /// Advance is in font units. Path stays null for records with no points, so those
        /// characters only move the pen.
        /// </summary>
        private sealed class Glyph
        {
            public float Advance;
            public GraphicsPath Path;
        }

        private static readonly Dictionary<char, Glyph> glyphs;
        /// <summary>
        /// Glyph height in font units, read from the resource; dividing a pixel height by it gives
        /// the vertical scale.
        /// </summary>
        private static readonly float height;

        static InstrumentDigits()
        {
            glyphs = new Dictionary<char, Glyph>();
            using (Stream s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("instrument_digits"))
            {
                if (s == null) throw new InvalidOperationException(
                    "Risorsa caratteri strumento assente");
                using (BinaryReader r = new BinaryReader(s))
                {
                    // Any stream that does not start with this magic value is rejected before
                    // parsing.
                    if (r.ReadUInt32() != 0x52434631u)
                        throw new InvalidDataException("Caratteri strumento non validi");
                    height = r.ReadSingle();
                    int count = r.ReadUInt16();
                    for (int i = 0; i < count; i++)
                    {
                        char c = (char)r.ReadUInt16();
                        Glyph gl = new Glyph { Advance = r.ReadSingle() };
                        int n = r.ReadUInt16();
                        if (n > 0)
                        {
                            PointF[] pts = new PointF[n];
                            byte[] tys = new byte[n];
                            for (int k = 0; k < n; k++)
                            {
                                pts[k] = new PointF(r.ReadSingle(), r.ReadSingle());
                                tys[k] = r.ReadByte();
                            }
                            gl.Path = new GraphicsPath(pts, tys, FillMode.Winding);
                        }
                        // A character repeated in the resource makes Add throw, which fails type
                        // initialization.
                        glyphs.Add(c, gl);
                    }
                }
            }
        }

        public static bool Supports(string text)
        {
            // Null or empty text returns false, so Draw throws for it.
            if (string.IsNullOrEmpty(text)) return false;
            foreach (char ch in text)
                if (!glyphs.ContainsKey(ch)) return false;
            return true;
        }

        // Posizione x del centro della barra alta dell'1 iniziale.
        internal static float OneTopBarCenter(RectangleF bounds, float maxHeight)
        {
            float total = 0;
            foreach (char c in "1.00") total += glyphs[c].Advance;
            // Mirrors Draw's horizontal scale. For example, bounds height 40, maxHeight 30, height
            // 20 gives 1.275, and width 50 over total 40 gives 1.25, so s is 1.25.
            float s = Math.Min(Math.Min(bounds.Height, maxHeight) / height * 0.85f,
                bounds.Width / total);
            PointF[] pts = glyphs['1'].Path.PathPoints;
            float top = glyphs['1'].Path.GetBounds().Top;
            float minU = float.MaxValue, maxU = float.MinValue;
            // Only points within 12% of the glyph height below the top count as the top bar. The
            // midpoint of their x range, scaled, is offset from the left edge because no centering
            // offset is applied.
            foreach (PointF p in pts)
                if (p.Y <= top + height * 0.12f)
                {
                    minU = Math.Min(minU, p.X);
                    maxU = Math.Max(maxU, p.X);
                }
            return bounds.X + (minU + maxU) * s / 2f;
        }

        // center=true: testo centrato orizzontalmente nel rettangolo.
        public static void Draw(Graphics g, string text, RectangleF bounds,
            Color color, bool center, float maxHeight)
        {
            if (!Supports(text))
                throw new ArgumentException("Valore strumento non supportato: " + text);
            float total = 0;
            foreach (char c in text) total += glyphs[c].Advance;
            // Zero total advance or an empty rectangle draws nothing.
            if (total <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return;

            float scale = Math.Min(bounds.Height, maxHeight) / height;
            // The vertical scale fills the fitted height, while the horizontal scale is narrowed
            // to 85% and shrunk further if the text would overflow the width.
            float scaleX = Math.Min(scale * 0.85f, bounds.Width / total);
            float x = bounds.X + (center
                ? (bounds.Width - total * scaleX) / 2f : 0f);
            float y = bounds.Y + (bounds.Height - height * scale) / 2f;
            // Saving and restoring in finally returns the caller's transform even if filling
            // throws.
            GraphicsState state = g.Save();
            try
            {
                g.TranslateTransform(x, y);
                g.ScaleTransform(scaleX, scale);
                using (SolidBrush br = new SolidBrush(color))
                {
                    foreach (char ch in text)
                    {
                        Glyph gl = glyphs[ch];
                        if (gl.Path != null)
                            g.FillPath(br, gl.Path);
                        // TranslateTransform prepends by default, so the advance is applied in
                        // glyph units before the scale.
                        g.TranslateTransform(gl.Advance, 0f);
                    }
                }
            }
            finally
            {
                g.Restore(state);
            }
        }
    }
}
