/*
 * Shows where a pairing phone appears to be. A small globe in orthographic projection is turned so
 * that the approximate region the relay derived from the phone's public address faces the viewer;
 * it carries a graticule, a marker for the phone and a tilted orbit with the relay linked to the
 * marker. The request row gives the region as "region" (a place name) and "latitude"/"longitude"
 * in degrees; Report is the caption for it. Without coordinates, or when no marker is wanted, the
 * globe is only decoration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace VMMonitor {
    internal sealed class PhoneOrbitMap : FrameworkElement {
        static readonly Brush Sea = Look.Brush("#0E2536"), Accent = Look.Brush(Look.Accent);
        static readonly Pen Graticule = Frozen("#1F4A66", 0.8), Rim = Frozen("#2E6A8C", 1.2), Orbit = Frozen("#66FDEE00", 1.3), Ring = Frozen(Look.Accent, 1.6), Link = Frozen("#99FDEE00", 1, true);
        /// <summary>
        /// Degrees of the phone's position; both are NaN when the row has no valid pair.
        /// </summary>
        readonly double latitude, longitude;
        readonly bool marked;
        /// <summary>
        /// Caption under the map: the region, or the coordinates when only those are known.
        /// </summary>
        internal readonly string Report;

        /// <summary>
        /// marked asks for the phone's marker; it is drawn only when the row has coordinates.
        /// </summary>
        internal PhoneOrbitMap(Dictionary<string, object> request, bool marked) {
            latitude = Data.N(request, "latitude", double.NaN); longitude = Data.N(request, "longitude", double.NaN);
            if (!(Math.Abs(latitude) <= 90 && Math.Abs(longitude) <= 180)) latitude = longitude = double.NaN;
            this.marked = marked && !double.IsNaN(latitude);
            string region = Data.L(request, "region", "");
            Report = region != "" ? "Примерный регион телефона: " + region + ". Реле определяет его по публичному адресу; при VPN это регион сервера VPN."
                : !double.IsNaN(latitude) ? "Примерное положение телефона: " + Degrees(latitude, "с. ш.", "ю. ш.") + ", " + Degrees(longitude, "в. д.", "з. д.") + "."
                : "Регион телефона не определён.";
            SnapsToDevicePixels = true;
        }

        static Pen Frozen(string color, double thickness, bool dashed = false) {
            var pen = new Pen(Look.Brush(color), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            if (dashed) pen.DashStyle = new DashStyle(new double[] { 3, 3 }, 0);
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// For example 55.75 with "с. ш." gives "55,8° с. ш." in the Russian format.
        /// </summary>
        static string Degrees(double value, string positive, string negative) {
            return Math.Abs(value).ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + "° " + (value >= 0 ? positive : negative);
        }

        /// <summary>
        /// Takes the offered width and half of it as height, kept within 150–220, unless Height is
        /// set.
        /// </summary>
        protected override Size MeasureOverride(Size available) {
            double width = double.IsInfinity(available.Width) ? 320 : available.Width;
            return new Size(0, Math.Max(150, Math.Min(220, width * 0.5)));
        }

        protected override void OnRender(DrawingContext dc) {
            double width = ActualWidth, height = ActualHeight;
            if (width < 40 || height < 40) return;
            var center = new Point(width / 2, height / 2);
            double radius = Math.Min(height * 0.4, width * 0.3);
            // The globe faces the phone, tilted so that its latitude sits a little above the
            // centre; the decorative globe shows Europe and Asia.
            double lon0 = (marked ? longitude : 40) * Math.PI / 180, lat0 = (marked ? latitude * 0.6 : 25) * Math.PI / 180;
            // Orthographic projection; a point on the far side returns null.
            Point? Project(double lat, double lon) {
                lat *= Math.PI / 180; lon = lon * Math.PI / 180 - lon0;
                if (Math.Sin(lat0) * Math.Sin(lat) + Math.Cos(lat0) * Math.Cos(lat) * Math.Cos(lon) < 0) return null;
                return new Point(center.X + radius * Math.Cos(lat) * Math.Sin(lon),
                    center.Y - radius * (Math.Cos(lat0) * Math.Sin(lat) - Math.Sin(lat0) * Math.Cos(lat) * Math.Cos(lon)));
            }
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            dc.DrawEllipse(Sea, Rim, center, radius, radius);
            var lines = new StreamGeometry();
            using (StreamGeometryContext context = lines.Open()) {
                // Meridians every 30° and parallels at ±60, ±30 and 0, sampled every 5°; a line
                // breaks where it passes behind the globe.
                void Trace(Func<int, Point?> at) {
                    bool open = false;
                    for (int i = 0; i <= 72; i++) {
                        Point? point = at(i);
                        if (point == null) open = false;
                        else if (open) context.LineTo(point.Value, true, false);
                        else { context.BeginFigure(point.Value, false, false); open = true; }
                    }
                }
                for (int meridian = -180; meridian < 180; meridian += 30) Trace(i => Project(-90 + i * 2.5, meridian));
                for (int parallel = -60; parallel <= 60; parallel += 30) Trace(i => Project(parallel, -180 + i * 5));
            }
            lines.Freeze();
            dc.DrawGeometry(null, Graticule, lines);
            // The orbit is tilted by 14°; the relay rides on it at the upper right.
            double orbitX = Math.Min(radius * 1.45, width / 2 - 6), orbitY = radius * 0.32, angle = -14 * Math.PI / 180, at = -0.7;
            var relay = new Point(center.X + orbitX * Math.Cos(at) * Math.Cos(angle) - orbitY * Math.Sin(at) * Math.Sin(angle),
                center.Y + orbitX * Math.Cos(at) * Math.Sin(angle) + orbitY * Math.Sin(at) * Math.Cos(angle));
            dc.PushTransform(new RotateTransform(-14, center.X, center.Y));
            dc.DrawEllipse(null, Orbit, center, orbitX, orbitY);
            dc.Pop();
            dc.DrawEllipse(Accent, null, relay, 3, 3);
            Point? phone = marked ? Project(latitude, longitude) : null;
            if (phone == null) return;
            dc.DrawLine(Link, relay, phone.Value);
            dc.DrawEllipse(null, Ring, phone.Value, 8, 8);
            dc.DrawEllipse(Accent, null, phone.Value, 3.5, 3.5);
        }
    }
}
