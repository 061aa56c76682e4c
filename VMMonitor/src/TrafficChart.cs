/*
 * Draws a 300 by 68 mirrored line chart of traffic samples: a grey centre line, with d values
 * plotted upward in blue and u values downward in yellow.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace VMMonitor {
    internal sealed class TrafficChart : FrameworkElement {
        private readonly List<Dictionary<string, object>> points;
        internal TrafficChart(List<Dictionary<string, object>> values) {
            points = values;
            Width = 300;
            Height = 68;
        }
        protected override void OnRender(DrawingContext dc) {
            double mid = Height / 2;
            dc.DrawLine(new Pen(Brushes.SlateGray, 1), new Point(0, mid), new Point(Width, mid));
            if (points.Count < 2) return;
            // Both series share one scale, the largest u or d value but at least 1. Example: with
            // 5 samples and a peak of 100, a d of 50 at index 2 plots at x 150, y 34 − 0.5 × 32 =
            // 18.
            double scale = Math.Max(1, points.Max(v => Math.Max(Data.N(v, "u", 0), Data.N(v, "d", 0))));
            foreach (var key in new[] { "d", "u" }) {
                Point At(int i) => new Point(i * Width / (points.Count - 1), mid + ((key == "d" ? -1 : 1) * Data.N(points[i], key, 0) / scale * (mid - 2)));
                var p = new Pen(Look.Brush(key == "d" ? "#55AAFF" : "#FFD045"), 1.8);
                for (int i = 1; i < points.Count; i++) dc.DrawLine(p, At(i - 1), At(i));
            }
        }
    }
}
