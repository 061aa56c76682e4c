/*
 * Draws one or more measurement series as line charts in a WPF element and reports the value under
 * focus through the display callback and automation status. Set is the single entry point for
 * data: it slices the optional zoom window out of the history, reads and rescales the series
 * values, picks the vertical maximum and restores a pinned point by its timestamp. Mouse, wheel
 * and key handlers only change hover, selection or window state and then call Pin, Zoom or
 * ShowValue, which end in a redraw. A live reading, once supplied, replaces the latest-point text
 * whenever nothing is selected, hovered or zoomed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace VMMonitor {
sealed class Plot : FrameworkElement {
  /// <summary>
  /// Horizontal plot margins in pixels; IndexAt, Zoom and OnRender must all use the same margins so
  /// that a pointer position maps to the point drawn under it.
  /// </summary>
  const double Left = 46, Right = 10;
  readonly Series[] lines;
  readonly string unit;
  readonly Action<string, string, string> display;
  public Action<Dictionary<string, object>> SelectionChanged;
  string displayUnit;
  List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>(), history = new List<Dictionary<string, object>>();
  double[][] values = Array.Empty<double[]>();
  /// <summary>
  /// A hover or selected value of -1 means no point, and a windowCount of 0 means the whole history
  /// is shown.
  /// </summary>
  int windowCount, windowStart, hover = -1, selected = -1;
  /// <summary>
  /// A pinnedTime of NaN means no pin. The pin is kept as a timestamp rather than an index so that
  /// it survives new data shifting the rows.
  /// </summary>
  double pinnedTime = double.NaN, windowTime, max, liveValue = double.NaN;
  bool showLive;
  DateTime liveAt; // неизменный момент снимка, а не текущее время
  internal string LiveCpuKey => lines[0].LiveCpuKey;
  internal void SetLiveReading(double value, DateTime sampledAt) {
    // Equals is used instead of == so that a repeated NaN reading counts as unchanged and causes
    // no redraw.
    if (showLive && liveValue.Equals(value) && liveAt == sampledAt) return;
    showLive = true; liveValue = value; liveAt = sampledAt;
    if (selected < 0 && hover < 0 && windowCount == 0) ShowValue();
  }

  public Plot(string title, string unit, Series[] lines, Action<string, string, string> display) {
    this.lines = lines; this.unit = displayUnit = unit; this.display = display;
    Focusable = true; Cursor = Cursors.Cross; Height = 170;
    AutomationProperties.SetName(this, title);
    AutomationProperties.SetHelpText(this, "Колесо меняет масштаб вокруг указателя. Стрелки выбирают точку. Escape возвращает весь период.");
    PreviewMouseWheel += (s, e) => { if (Zoom(e.GetPosition(this).X, Math.Pow(1.35, e.Delta / 120.0))) e.Handled = true; };
    MouseMove += (s, e) => {
      int n = IndexAt(e.GetPosition(this).X);
      if (n != hover) { hover = n; ShowValue(); }
    };
    MouseLeave += (s, e) => { hover = -1; ShowValue(); };
    MouseLeftButtonDown += (s, e) => {
      Focus();
      int n = IndexAt(e.GetPosition(this).X);
      Pin(selected == n ? -1 : n);
      e.Handled = true;
    };
    KeyDown += (s, e) => {
      if (rows.Count == 0) return;
      int current = selected >= 0 ? selected : Latest();
      switch (e.Key) {
        case Key.Left: Pin(Math.Max(0, current - 1)); break;
        case Key.Right: Pin(Math.Min(rows.Count - 1, current + 1)); break;
        case Key.End: Pin(rows.Count - 1); break;
        case Key.Home: Pin(0); break;
        case Key.Escape: windowCount = 0; pinnedTime = double.NaN; Set(history); break;
        default: return;
      }
      e.Handled = true;
    };
    GotKeyboardFocus += (s, e) => InvalidateVisual();
    LostKeyboardFocus += (s, e) => InvalidateVisual();
  }

  /// <summary>
  /// Maps a pointer x to the nearest row index, clamped to the valid range. For example, with a 456
  /// px width the plot is 400 px, so x = 246 over 101 rows gives round(200 / 400 × 100) = 50.
  /// </summary>
  int IndexAt(double x) => rows.Count == 0 ? -1 : Math.Max(0, Math.Min(rows.Count - 1,
    (int)Math.Round((x - Left) / Math.Max(1.0, ActualWidth - Left - Right) * (rows.Count - 1))));
  /// <summary>
  /// A negative index clears the pin; any other index stores that row's timestamp and notifies
  /// listeners with the row.
  /// </summary>
  void Pin(int index) {
    selected = index;
    pinnedTime = index < 0 ? double.NaN : Data.N(rows[index], "ts", double.NaN);
    SelectionChanged?.Invoke(index < 0 ? null : rows[index]);
    ShowValue();
  }
  /// <summary>
  /// Wheel-up deltas give a factor above 1 and fewer points. For example, 101 points with a factor
  /// of 1.35 give round(1 + 100 / 1.35) = 75, and the new start moves by center × 26 so the area
  /// under the pointer stays roughly in place.
  /// </summary>
  bool Zoom(double x, double factor) {
    if (history.Count <= 3 || rows.Count < 2 || factor == 1.0) return false;
    int count = Math.Max(3, Math.Min(history.Count, (int)Math.Round(1 + (rows.Count - 1) / factor)));
    if (count == rows.Count) return false;
    double center = Math.Max(0.0, Math.Min(1.0, (x - Left) / Math.Max(1.0, ActualWidth - Left - Right)));
    int start = Math.Max(0, Math.Min(history.Count - count, windowStart + (int)Math.Round(center * (rows.Count - count))));
    // Reaching the full history turns the zoom off instead of keeping a window equal to it.
    windowCount = count == history.Count ? 0 : count;
    // The window is stored by the timestamp of its first row, because Set rebuilds it from history
    // and the history may have changed by then.
    windowTime = Data.N(history[start], "ts", double.NaN);
    Set(history);
    return true;
  }

  public void Set(List<Dictionary<string, object>> data) {
    history = data; rows = history; windowStart = 0;
    if (windowCount > 0 && windowCount < history.Count) {
      int start = history.FindIndex(row => Data.N(row, "ts", double.NaN) >= windowTime);
      // If no row is at or after windowTime, the start falls back to the end, and the clamp keeps
      // windowCount rows available.
      windowStart = Math.Min(start < 0 ? history.Count : start, history.Count - windowCount);
      rows = history.GetRange(windowStart, windowCount);
    }
    // Rows whose count reads as zero or less become NaN, which later breaks the drawn line into
    // separate segments.
    values = lines.Select(line => rows.Select(r => Data.N(r, "count", 1) > 0 ? line.Read(r) : double.NaN).ToArray()).ToArray();
    double raw = values.SelectMany(v => v).Where(IsValue).DefaultIfEmpty(0).Max();
    displayUnit = unit;
    // Small throughput is rescaled for readability. For example, a maximum of 0.2 MiB/s becomes
    // 204.8 KiB/s, and a maximum below 1/1024 switches to bytes.
    if (unit == "МиБ/с" && raw < 1) {
      bool bytes = raw < 1.0 / 1024;
      double factor = bytes ? 1048576 : 1024;
      displayUnit = bytes ? "Б/с" : "КиБ/с";
      foreach (double[] scaledLine in values) for (int i = 0; i < scaledLine.Length; i++) scaledLine[i] *= factor;
      raw *= factor;
    }
    if (unit == "%") max = 100;
    else {
      // Rounds the maximum up to the next whole multiple of its power of ten, so 204.8 gives 300
      // and 7 gives 7. An empty or all-zero series gives 1.
      double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw > 0 ? raw : 1)));
      max = Math.Max(magnitude, Math.Ceiling(raw / magnitude) * magnitude);
      if (unit == "°C") max = Math.Max(60, max);
      if (unit == "IOPS") max = Math.Max(1, max);
    }
    selected = -1;
    // The pin is restored only if its time still lies inside the visible rows; the nearest row by
    // timestamp is chosen, and otherwise the pin is dropped.
    if (!double.IsNaN(pinnedTime) && rows.Count > 0 && pinnedTime >= Data.N(rows[0], "ts", double.NaN) && pinnedTime <= Data.N(rows[rows.Count - 1], "ts", double.NaN)) {
      int nearest = 0;
      for (int i = 1; i < rows.Count; i++) if (Math.Abs(Data.N(rows[i], "ts", double.NaN) - pinnedTime) < Math.Abs(Data.N(rows[nearest], "ts", double.NaN) - pinnedTime)) nearest = i;
      selected = nearest;
    }
    if (selected < 0) pinnedTime = double.NaN;
    // Listeners are notified on every Set, even when the selection did not change.
    SelectionChanged?.Invoke(selected < 0 ? null : rows[selected]);
    hover = -1; ShowValue();
  }

  static bool IsValue(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
  /// <summary>
  /// Formatting depends on the base unit, not the scaled display unit; sub-unit millisecond values
  /// keep up to four decimals.
  /// </summary>
  string Number(double v) => v.ToString((unit == "мс" && Math.Abs(v) < 1) ? "0.####" : (Math.Abs(v) >= 10 ? "0.#" : "0.##"));
  /// <summary>
  /// Returns the last row where any series has a usable value, or -1 when there is none.
  /// </summary>
  int Latest() { for (int i = rows.Count - 1; i >= 0; i--) if (values.Any(v => IsValue(v[i]))) return i; return -1; }
  void ShowValue() {
    // Live mode applies only when nothing is selected, hovered or zoomed, and it shows the first
    // series with the base unit.
    if (showLive && selected < 0 && hover < 0 && windowCount == 0) {
      string value = IsValue(liveValue) ? Number(liveValue) + " " + unit : "—";
      string labelText = IsValue(liveValue) ? "Сейчас · " + liveAt.ToLocalTime().ToString("HH:mm:ss") + "     " + lines[0].Name + "  " + value : "Нет текущего измерения";
      display(labelText, unit, value);
      AutomationProperties.SetItemStatus(this, labelText);
      InvalidateVisual();
      return;
    }
    int n = selected >= 0 ? selected : (hover >= 0 ? hover : Latest());
    double stamp = n < 0 ? 0.0 : Data.N(rows[n], "ts", 0);
    // Detailed series report their own detail timestamp when the row has one.
    if (n >= 0 && lines[0].Detailed) stamp = Data.N(rows[n], "details_ts", stamp);
    string label = n < 0 ? "Нет измерений за период" :
      ((selected >= 0 ? "Выбрано · " : "") + Data.LocalTime(stamp).ToString("dd.MM · HH:mm") + "     " +
        string.Join("     ", lines.Select((line, j) => line.Name + "  " + (IsValue(values[j][n]) ? Number(values[j][n]) + " " + displayUnit : "—"))));
    string primary = n >= 0 && IsValue(values[0][n]) ? Number(values[0][n]) + " " + displayUnit : "—";
    display(label, displayUnit, primary);
    AutomationProperties.SetItemStatus(this, label);
    InvalidateVisual();
  }
  /// <summary>
  /// An align value of 0 places the text left of x, 1 centres it on x and 2 makes it end at x.
  /// </summary>
  void Text(DrawingContext dc, string text, double x, double y, int align = 0) {
    var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
      new Typeface(Aureolin.Mono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 11, Look.Brush(Look.Muted), VisualTreeHelper.GetDpi(this).PixelsPerDip);
    dc.DrawText(ft, new Point(x - ft.Width * align / 2, y));
  }
  protected override void OnRender(DrawingContext dc) {
    // Leaves 12 px above the plot and 26 px below it for the time labels.
    double width = Math.Max(1, ActualWidth - Left - Right), height = Math.Max(1, ActualHeight - 38);
    double X(int index) => rows.Count == 1 ? Left + width / 2 : Left + width * index / (rows.Count - 1);
    double Y(double v) => 12 + height * (1 - Math.Max(0, Math.Min(max, v)) / max);
    // The transparent fill makes the whole element hit-testable, so mouse events arrive even
    // between the lines.
    dc.DrawRectangle(Brushes.Transparent, IsKeyboardFocused ? new Pen(Look.Brush(Look.Accent), 1) : null, new Rect(RenderSize));
    var guide = new Pen(Look.Brush("#33352E"), 1);
    var vertical = new Pen(Look.Brush("#2A2B26"), 1);
    for (int i = 0; i <= 4; i++) {
      double y = 12 + height * (4 - i) / 4;
      dc.DrawLine(guide, new Point(Left, y), new Point(Left + width, y));
      double x = Left + width * i / 4;
      dc.DrawLine(vertical, new Point(x, 12), new Point(x, 12 + height));
      Text(dc, Number(max * i / 4), 40, y - 8, 2);
    }
    if (rows.Count == 0) return;
    for (int j = 0; j < lines.Length; j++) {
      var geometry = new StreamGeometry(); var stroke = Look.Brush(lines[j].Color);
      bool open = false;
      using (var context = geometry.Open()) for (int i = 0; i < rows.Count; i++) {
          double value = values[j][i];
          // Each invalid value ends the current figure, so gaps show as breaks rather than lines
          // joined across them.
          if (!IsValue(value)) { open = false; continue; }
          var point = new Point(X(i), Y(value));
          if (!open) {
            context.BeginFigure(point, false, false);
            // A figure that will contain only this point would draw no visible stroke, so it is
            // marked with a dot instead.
            if (i == rows.Count - 1 || !IsValue(values[j][i + 1])) dc.DrawEllipse(stroke, null, point, 2.5, 2.5);
            open = true;
          } else context.LineTo(point, true, true);
        }
      dc.DrawGeometry(null, new Pen(stroke, 2.2) { LineJoin = PenLineJoin.Round }, geometry);
    }
    var start = Data.LocalTime(Data.N(rows[0], "ts", 0)); var end = Data.LocalTime(Data.N(rows[rows.Count - 1], "ts", 0));
    // Spans under two minutes show seconds, spans of up to 26 hours show hours and minutes, and
    // longer spans show dates.
    string format = (end - start).TotalMinutes < 2 ? "HH:mm:ss" : ((end - start).TotalHours <= 26 ? "HH:mm" : "dd MMM");
    int labels = Math.Min(rows.Count - 1, ActualWidth >= 400 ? 4 : 2);
    for (int i = 0; i <= labels; i++) {
      // Spreads the labels evenly over the rows. For example, 101 rows with 4 labels give indices
      // 0, 25, 50, 75 and 100, with the first label left-aligned, the last right-aligned and the
      // rest centred.
      int index = labels == 0 ? 0 : (int)Math.Round(((double)(rows.Count - 1) * i) / labels);
      Text(dc, Data.LocalTime(Data.N(rows[index], "ts", 0)).ToString(format), X(index), 12 + height + 6, i == labels ? 2 : i == 0 ? 0 : 1);
    }
    int focus = selected >= 0 ? selected : hover;
    // Without focus, the latest row's values are marked so the current end of each series stays
    // visible.
    if (focus < 0 && rows.Count > 1) {
      int last = rows.Count - 1;
      for (int i = 0; i < lines.Length; i++) if (IsValue(values[i][last])) dc.DrawEllipse(Look.Brush(lines[i].Color), null, new Point(X(last), Y(values[i][last])), 3, 3);
    }
    if (focus < 0 || focus >= rows.Count) return;
    double focusX = X(focus);
    var focusLine = new Pen(Look.Brush(Look.Muted), 1);
    dc.DrawLine(focusLine, new Point(focusX, 12), new Point(focusX, 12 + height));
    for (int i = 0; i < lines.Length; i++) if (IsValue(values[i][focus])) dc.DrawEllipse(Look.Brush(lines[i].Color), null, new Point(focusX, Y(values[i][focus])), 4, 4);
  }
}
}
