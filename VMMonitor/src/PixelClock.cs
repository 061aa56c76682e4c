/*
 * Draws the power timer's countdown as a dot-matrix clock for the overlay's "pixel" theme. Update
 * takes the FormatRemaining text ("hh:mm:ss" or "N д hh:mm:ss"); each digit and the letter 'д'
 * are 5×7 cells, ':' is one column and a space two, and characters without a glyph are skipped.
 * Lit cells are bright dots and the unlit cells of each glyph faint ones. The element measures
 * itself from the text, so the timer line sizes around it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VMMonitor
{
    internal sealed class PixelClock : FrameworkElement
    {
        /// <summary>
        /// Cell pitch in device-independent units; a dot fills the cell less a small gap.
        /// </summary>
        private const double Cell = 3, Gap = 0.6;
        /// <summary>
        /// Seven rows per glyph, the low 5 bits of each byte from left (bit 4) to right (bit 0).
        /// </summary>
        private static readonly Dictionary<char, byte[]> Glyphs = new Dictionary<char, byte[]>
        {
            ['0'] = new byte[] { 0x0E, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0E },
            ['1'] = new byte[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E },
            ['2'] = new byte[] { 0x0E, 0x11, 0x01, 0x02, 0x04, 0x08, 0x1F },
            ['3'] = new byte[] { 0x1F, 0x02, 0x04, 0x02, 0x01, 0x11, 0x0E },
            ['4'] = new byte[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 },
            ['5'] = new byte[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E },
            ['6'] = new byte[] { 0x06, 0x08, 0x10, 0x1E, 0x11, 0x11, 0x0E },
            ['7'] = new byte[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 },
            ['8'] = new byte[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E },
            ['9'] = new byte[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x02, 0x0C },
            ['д'] = new byte[] { 0x00, 0x06, 0x0A, 0x0A, 0x0A, 0x1F, 0x11 },
            [':'] = new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00 },
            [' '] = new byte[7]
        };
        private static readonly Brush Lit = Frozen(Color.FromRgb(0xEF, 0xF7, 0xF3));
        private static readonly Brush Unlit = Frozen(Color.FromArgb(0x24, 0xEF, 0xF7, 0xF3));
        private string text = "";

        /// <summary>
        /// Redraws for the new text, and remeasures only when its width in cells changes.
        /// </summary>
        internal void Update(string value)
        {
            value = value ?? "";
            if (value == text) return;
            bool resized = Columns(value) != Columns(text);
            text = value;
            if (resized) InvalidateMeasure();
            InvalidateVisual();
        }

        private static int Span(char glyph) { return glyph == ':' ? 1 : glyph == ' ' ? 2 : 5; }

        /// <summary>
        /// Width in cells: the glyphs plus one blank column between neighbours.
        /// </summary>
        private static int Columns(string value)
        {
            int columns = 0;
            foreach (char glyph in value)
                if (Glyphs.ContainsKey(glyph)) columns += (columns > 0 ? 1 : 0) + Span(glyph);
            return columns;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(Columns(text) * Cell, 7 * Cell);
        }

        protected override void OnRender(DrawingContext drawing)
        {
            double x = 0;
            foreach (char glyph in text)
            {
                byte[] rows;
                if (!Glyphs.TryGetValue(glyph, out rows)) continue;
                int width = Span(glyph);
                // Spaces draw nothing, so the gap between day count and 'д' stays dark.
                if (glyph != ' ')
                    for (int row = 0; row < 7; row++)
                        for (int column = 0; column < width; column++)
                        {
                            bool on = (rows[row] >> (width - 1 - column) & 1) != 0;
                            drawing.DrawRoundedRectangle(on ? Lit : Unlit, null,
                                new Rect(x + column * Cell, row * Cell, Cell - Gap, Cell - Gap), 0.6, 0.6);
                        }
                x += (width + 1) * Cell;
            }
        }

        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
