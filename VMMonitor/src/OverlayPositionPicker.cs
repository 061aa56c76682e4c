/*
 * Builds the overlay settings panel. A preview canvas holds a marker standing for the overlay on
 * the chosen screen's working area, and sliders hold its position as 0–100 percentages. The panel
 * also has an opacity slider, theme and screen pickers, and a reorderable list of metric rows.
 * Every user change goes through Edited, which repaints and sends interim values to the edit
 * callback; Complete sends the final values once a gesture ends or a 320 ms quiet timer fires.
 * Sync writes incoming values back under the loading flag and refuses while a change is pending.
 * OverlaySettings parses and carries the values, and OverlayTrend draws a frozen sparkline of
 * recent percentages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VMMonitor
{
    /// <summary>
    /// Keeps its controls in step with one OverlaySettings; the edit callback gets a flag that is
    /// false while a change is in progress and true when it is committed.
    /// </summary>
    internal sealed class OverlayPositionPicker : StackPanel
    {
        /// <summary>
        /// Invoked by Edited with false for interim values and by Complete with true for the
        /// committed values.
        /// </summary>
        private readonly Action<OverlaySettings, bool> edit;
        private readonly CheckBox enabled = Toggle("Показывать оверлей");
        private readonly ComboBox monitor = new ComboBox { MinWidth = 180 };
        private readonly ComboBox theme = new ComboBox { MinWidth = 150 };
        private readonly Canvas preview = new Canvas
        {
            ClipToBounds = true,
            Background = Look.Brush(Look.Base),
            Cursor = Cursors.Cross
        };
        private readonly Border marker = new Border
        {
            Width = 236,
            Height = 66,
            Background = Look.Brush("#21382F"),
            CornerRadius = new CornerRadius(3),
            IsHitTestVisible = false
        };
        private readonly Slider horizontal = Axis("Положение по горизонтали", 0);
        private readonly Slider vertical = Axis("Положение по вертикали", 0);
        private readonly Slider opacity = Axis("Непрозрачность таймера", 15);
        private readonly TextBlock coordinates = Look.Label("", 13, Look.Paper);
        private readonly TextBlock opacityLabel = Look.Label("", 12, Look.Muted);
        /// <summary>
        /// Commits a change 320 ms after the last edit made without the pointer held, so keyboard
        /// steps coalesce into one final report; Edited restarts it and Complete stops it.
        /// </summary>
        private readonly DispatcherTimer finishInput = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        private readonly CheckBox leftTemp = Toggle("Температура слева");
        private readonly CheckBox graphs = Toggle("Мини-графики при высокой нагрузке");
        private readonly StackPanel rows = new StackPanel();
        /// <summary>
        /// Display order of all metric keys; shown is the ticked subset, and Profile lists only
        /// shown keys, in this order.
        /// </summary>
        private readonly List<string> order = OverlaySettings.Labels.Keys.ToList();
        private readonly HashSet<string> shown = new HashSet<string>(OverlaySettings.Labels.Keys);
        /// <summary>
        /// Set while code writes control values, so the ValueChanged and SelectionChanged handlers
        /// do not report those writes as user edits.
        /// </summary>
        private bool loading;
        /// <summary>
        /// True from the first Edited until Complete, meaning a final report is still owed; Sync
        /// does nothing while it is set, so incoming data cannot overwrite a pending change.
        /// </summary>
        private bool editing;
        /// <summary>
        /// While a drag is under way the quiet timer is not started, so the commit waits for
        /// release.
        /// </summary>
        private bool pointerDown;
        /// <summary>
        /// Pointer offset inside the marker at press time, kept for the whole drag so the marker
        /// does not jump under the cursor.
        /// </summary>
        private Point grab;

        internal OverlayPositionPicker(Action<OverlaySettings, bool> edit)
        {
            this.edit = edit;
            foreach (var comboBox in new[] { monitor, theme })
            {
                comboBox.DisplayMemberPath = "Value";
                comboBox.SelectedValuePath = "Key";
                comboBox.HorizontalAlignment = HorizontalAlignment.Left;
                comboBox.Margin = new Thickness(0, 0, 0, 8);
            }
            AutomationProperties.SetName(monitor, "Экран для таймера");
            AutomationProperties.SetName(theme, "Оформление таймера");
            theme.ItemsSource = OverlaySettings.Themes;
            theme.SelectedValue = "classic";
            // Both start ticked, matching the "on" and "graph" fields of the default profile.
            enabled.IsChecked = graphs.IsChecked = true;
            foreach (var checkBox in new[] { enabled, leftTemp, graphs })
            {
                // A click is a whole gesture, so it reports and commits at once.
                checkBox.Click += (_, __) => { Edited(); Complete(); };
                Children.Add(checkBox);
            }
            Children.Add(monitor);
            var frame = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            preview.Children.Add(marker);
            // Paint sizes the canvas in screen pixels, and the Viewbox scales it down to at most
            // 254 units high.
            var stage = new Viewbox { Stretch = Stretch.Uniform, MaxHeight = 254, Child = preview };
            frame.Children.Add(new Border { Child = stage, BorderBrush = Look.Brush("#595936"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left });
            Children.Add(frame);
            Children.Add(Look.Button("Переместить оверлей и таймер на экране", PositionOnDisplay, true));
            var controls = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            controls.Children.Add(Look.Label("По горизонтали", 12, Look.Muted));
            controls.Children.Add(horizontal);
            controls.Children.Add(Look.Label("По вертикали", 12, Look.Muted));
            controls.Children.Add(vertical);
            controls.Children.Add(coordinates);
            Children.Add(controls);
            var anchors = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
            // Each tuple is a horizontal and a vertical percentage plus the caption; the centre
            // button places the marker at 50 × 50.
            foreach (var anchor in new[] { (0, 0, "↖"), (100, 0, "↗"), (50, 50, "Центр"), (0, 100, "↙"), (100, 100, "↘") })
            {
                var button = Look.Button(anchor.Item3, () => { Move(anchor.Item1, anchor.Item2); Complete(); }, false);
                AutomationProperties.SetName(button, $"Положение {anchor.Item1} % по горизонтали, {anchor.Item2} % по вертикали");
                anchors.Children.Add(button);
            }
            Children.Add(anchors);
            Children.Add(Look.Label("Строки оверлея · перетащите за ⠿", 13, Look.Paper));
            Children.Add(rows);
            DrawRows();
            Children.Add(Look.Label("Тема таймера", 12, Look.Muted));
            Children.Add(theme);
            Children.Add(opacityLabel);
            Children.Add(opacity);
            preview.SizeChanged += (_, __) => Paint();
            preview.MouseLeftButtonDown += (_, e) =>
            {
                var point = e.GetPosition(preview);
                var left = Canvas.GetLeft(marker);
                var top = Canvas.GetTop(marker);
                // A press on the marker keeps its offset inside it; a press elsewhere grabs the
                // marker's centre, so the centre jumps under the pointer.
                grab = point.X >= left && point.X <= left + marker.Width && point.Y >= top && point.Y <= top + marker.Height
                    ? new Point(point.X - left, point.Y - top)
                    : new Point(marker.Width / 2, marker.Height / 2);
                pointerDown = true;
                // Capture keeps moves outside the preview tracked and makes sure the release
                // arrives here.
                preview.CaptureMouse();
                PointAt(e.GetPosition(preview));
                e.Handled = true;
            };
            preview.MouseMove += (_, e) => { if (preview.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) PointAt(e.GetPosition(preview)); };
            preview.MouseLeftButtonUp += (_, e) =>
            {
                if (!preview.IsMouseCaptured) return;
                PointAt(e.GetPosition(preview));
                preview.ReleaseMouseCapture();
                FinishPointer();
                e.Handled = true;
            };
            // Losing capture by any route still ends the gesture, so a pending change is committed
            // rather than left waiting.
            preview.LostMouseCapture += (_, __) => FinishPointer();
            foreach (var slider in new[] { horizontal, vertical, opacity })
            {
                // Sets the value from the pointer's place on the track, rounded to a whole
                // percent; a template without a PART_Track element leaves the value unchanged.
                void pointerAt(MouseEventArgs e)
                {
                    if (!(slider.Template.FindName("PART_Track", slider) is Track track)) return;
                    slider.Value = Math.Round(track.ValueFromPoint(e.GetPosition(track)));
                }
                // The preview handler takes over the press, so the slider's own thumb dragging
                // does not run; capture lets this code follow the pointer itself.
                slider.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    slider.Focus();
                    pointerDown = true;
                    slider.CaptureMouse();
                    pointerAt(e);
                    // Called explicitly because a press on the current value changes nothing, yet
                    // editing must be set for the release to commit.
                    Edited();
                    e.Handled = true;
                };
                slider.PreviewMouseMove += (_, e) => { if (slider.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed) pointerAt(e); };
                slider.PreviewMouseLeftButtonUp += (_, e) =>
                {
                    if (!slider.IsMouseCaptured) return;
                    pointerAt(e);
                    slider.ReleaseMouseCapture();
                    FinishPointer();
                    e.Handled = true;
                };
                // Registered with handledEventsToo, so a mouse-up already marked handled still
                // ends the gesture.
                slider.AddHandler(Mouse.MouseUpEvent,
                    new MouseButtonEventHandler((_, __) => FinishPointer()), true);
                slider.LostMouseCapture += (_, __) => FinishPointer();
                slider.PreviewKeyUp += (_, __) => Complete();
                slider.LostKeyboardFocus += (_, __) => Complete();
                // Every value change, including keyboard steps, is reported as interim; during a
                // pointer drag the timer stays stopped until FinishPointer.
                slider.ValueChanged += (_, __) => Edited();
            }
            // Selections made by Sync are filtered out by loading.
            monitor.SelectionChanged += (_, __) => { if (!loading) { Edited(); Complete(); } };
            theme.SelectionChanged += (_, __) => { if (!loading) { Edited(); Complete(); } };
            finishInput.Tick += (_, __) => Complete();
            Unloaded += (_, __) => FinishPointer();
            // Hiding or unloading the panel mid-gesture commits any pending change.
            IsVisibleChanged += (_, __) => { if (!IsVisible) FinishPointer(); };
        }

        private static CheckBox Toggle(string title)
        {
            return new CheckBox
            {
                Content = title,
                Foreground = Look.Brush(Look.Paper),
                Margin = new Thickness(0, 4, 0, 4)
            };
        }

        /// <summary>
        /// Encodes the toggles as four colon-separated fields; with disk and gpu hidden and the
        /// default order it gives on:cpu,ram:right:graph. Sync reads the fields back by position,
        /// so their order must not change.
        /// </summary>
        private string Profile => string.Join(":",
            enabled.IsChecked == true ? "on" : "off",
            string.Join(",", order.Where(shown.Contains)),
            leftTemp.IsChecked == true ? "left" : "right",
            graphs.IsChecked == true ? "graph" : "plain");

        /// <summary>
        /// Moves a key to the given index; out-of-range targets, such as ↑ on the first row (index
        /// -1), are ignored. Removing then inserting lands the key at that index: moving gpu from 3
        /// to 0 gives gpu,cpu,ram,disk.
        /// </summary>
        private void MoveRow(string key, int destination)
        {
            if (destination < 0 || destination >= order.Count) return;
            order.Remove(key);
            order.Insert(destination, key);
            DrawRows();
            Edited();
            Complete();
        }

        /// <summary>
        /// Rebuilds every row from order and shown; handlers capture the key and look up its index
        /// when clicked, so they stay right after reordering.
        /// </summary>
        private void DrawRows()
        {
            rows.Children.Clear();
            foreach (var key in order)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, AllowDrop = true };
                var check = Toggle(OverlaySettings.Labels[key]);
                check.Width = 108;
                check.IsChecked = shown.Contains(key);
                check.Click += (_, __) =>
                {
                    // At least one row stays shown: unticking the last one ticks it again, which
                    // keeps DemoText's First call from finding no shown key.
                    if (check.IsChecked == true) shown.Add(key);
                    else if (shown.Count > 1) shown.Remove(key);
                    else check.IsChecked = true;
                    Edited();
                    Complete();
                };
                var grip = Look.Label("⠿", 19, Look.Muted);
                grip.Width = 30;
                grip.Cursor = Cursors.SizeAll;
                // Starts a drag while the button is held; DoDragDrop does not return until the
                // drop ends.
                grip.MouseMove += (_, e) =>
                {
                    if (e.LeftButton == MouseButtonState.Pressed)
                        DragDrop.DoDragDrop(grip, new DataObject("VMMonitor.metric", key), DragDropEffects.Move);
                };
                // Dropping on a row moves the dragged key to that row's index; data that is not a
                // known key is ignored.
                row.Drop += (_, e) => { if (e.Data.GetData("VMMonitor.metric") is string dragged && order.Contains(dragged)) MoveRow(dragged, order.IndexOf(key)); };
                row.Children.Add(grip);
                row.Children.Add(check);
                row.Children.Add(Look.Button("↑", () => MoveRow(key, order.IndexOf(key) - 1), false));
                row.Children.Add(Look.Button("↓", () => MoveRow(key, order.IndexOf(key) + 1), false));
                rows.Children.Add(row);
            }
        }

        /// <summary>
        /// Falls back to 0 when nothing is selected or the value is not an int.
        /// </summary>
        private int MonitorId => monitor.SelectedValue is int id ? id : 0;

        /// <summary>
        /// Snapshot of the controls; the theme falls back to classic when none is selected, and
        /// HasProfile is true because the panel always supplies a profile.
        /// </summary>
        private OverlaySettings Values => new OverlaySettings((int)horizontal.Value, (int)vertical.Value, MonitorId, (int)opacity.Value, theme.SelectedValue as string ?? "classic")
        {
            Profile = Profile,
            HasProfile = true
        };

        /// <summary>
        /// Every slider runs to 100 in whole steps and starts at 100; only opacity gets a minimum,
        /// 15, the same lower bound Read accepts.
        /// </summary>
        private static Slider Axis(string label, int min = 0)
        {
            var slider = new Slider
            {
                Minimum = min,
                Maximum = 100,
                Value = 100,
                TickFrequency = 1,
                SmallChange = 1,
                IsSnapToTickEnabled = true,
                IsMoveToPointEnabled = true,
                Margin = new Thickness(0, 2, 0, 4)
            };
            AutomationProperties.SetName(slider, label);
            return slider;
        }

        /// <summary>
        /// Converts the pointer to percentages of the marker's free travel. With preview width
        /// 1920, marker 236, grab.X 118 and pointer X 960: 100 × 842 / 1684 = 50. Math.Max(1, …)
        /// avoids a zero divisor when the marker fills the width.
        /// </summary>
        private void PointAt(Point p)
        {
            Move((int)Math.Round(100 * (p.X - grab.X) / Math.Max(1, preview.ActualWidth - marker.Width)),
                (int)Math.Round(100 * (p.Y - grab.Y) / Math.Max(1, preview.ActualHeight - marker.Height)));
        }

        /// <summary>
        /// Clamps both axes to 0..100 and writes them under loading, so the two ValueChanged events
        /// are not reported; Edited then reports once.
        /// </summary>
        private void Move(int x, int y)
        {
            loading = true;
            horizontal.Value = Math.Max(0, Math.Min(100, x));
            vertical.Value = Math.Max(0, Math.Min(100, y));
            loading = false;
            Edited();
        }

        private void FinishPointer()
        {
            pointerDown = false;
            Complete();
        }

        /// <summary>
        /// Sends the final report only when a change is pending, so the many triggers (release, key
        /// up, focus loss, timer) give at most one commit per change.
        /// </summary>
        private void Complete()
        {
            finishInput.Stop();
            if (!editing) return;
            editing = false;
            edit(Values, true);
        }

        /// <summary>
        /// Ignored while loading; otherwise repaints, reports interim values and restarts the quiet
        /// timer, unless a pointer gesture is running, in which case FinishPointer commits.
        /// </summary>
        private void Edited()
        {
            if (loading) return;
            Paint();
            editing = true;
            edit(Values, false);
            finishInput.Stop();
            if (!pointerDown) finishInput.Start();
        }

        /// <summary>
        /// Sizes the canvas to the selected screen's working area and scales the marker by the
        /// display scale, capped to that area. Left is a share of the free travel: width 1920,
        /// marker 236 and horizontal 50 give 842. Returns early when no screen is found.
        /// </summary>
        private void Paint()
        {
            var screen = PowerTimerOverlay.Display(MonitorId);
            if (screen == null) return;
            var bounds = screen.WorkingArea;
            preview.Width = bounds.Width;
            preview.Height = bounds.Height;
            var scale = OverlayPlacementWindow.DisplayScale(screen);
            marker.Width = Math.Min(bounds.Width, 236 * scale);
            marker.Height = Math.Min(bounds.Height, 76 * scale);
            Canvas.SetLeft(marker, (preview.Width - marker.Width) * horizontal.Value / 100);
            Canvas.SetTop(marker, (preview.Height - marker.Height) * vertical.Value / 100);
            var demo = DemoText();
            // The label is rebuilt only when its text changes.
            if (!(marker.Child is Viewbox box) || !(box.Child is TextBlock text) || text.Text != demo)
                marker.Child = new Viewbox { Child = Look.Label(demo, 15, "#EBF7F1"), Margin = new Thickness(4) };
            marker.Opacity = opacity.Value / 100;
            coordinates.Text = $"{screen.Bounds.Width} × {screen.Bounds.Height}   ·   {horizontal.Value:0} %   ×   {vertical.Value:0} %";
            opacityLabel.Text = $"Непрозрачность  ·  {opacity.Value:0} %";
        }

        private string DemoText()
        {
            // Takes the first shown key in order; the row handler guarantees one exists.
            var first = order.First(shown.Contains);
            var value = OverlaySettings.Labels[first] + "  100%";
            // cpu and gpu rows get a sample temperature on the side chosen by leftTemp.
            if (first == "cpu" || first == "gpu")
                value = leftTemp.IsChecked == true ? "87 °C   " + value : value + "   87 °C";
            return value + "\n◷   01:00:00";
        }

        /// <summary>
        /// Opens a modal placement window on the selected screen, seeded with the current values.
        /// PlaceOverlay gets true before it and false after, in finally so it is reset if the
        /// dialog throws. Only a true result applies and commits the window's position.
        /// </summary>
        private void PositionOnDisplay()
        {
            var screen = PowerTimerOverlay.Display(MonitorId);
            if (screen == null) return;
            var window = new OverlayPlacementWindow(screen, Values, DemoText()) { Owner = Window.GetWindow(this) };
            var dashboard = window.Owner as Dashboard;
            dashboard?.PlaceOverlay(true);
            try
            {
                if (window.ShowDialog() == true)
                {
                    Move(window.X, window.Y);
                    Complete();
                }
            }
            finally
            {
                dashboard?.PlaceOverlay(false);
            }
        }

        internal void Sync(OverlaySettings value, List<Dictionary<string, object>> monitors)
        {
            // Skipped while editing, so an uncommitted change is not overwritten.
            if (editing) return;
            // Entry 0 always exists; entries whose id is not a positive integer are skipped.
            var displays = new Dictionary<int, string> { [0] = "Основной экран" };
            foreach (var screen in monitors)
            {
                if (int.TryParse(Data.L(screen, "id", ""), out int id) && id > 0)
                    displays[id] = "Экран " + id + (Data.B(screen, "primary") ? " · основной" : "");
            }
            // A saved monitor missing from the list is added as disconnected, so the selection can
            // still show it.
            if (!displays.ContainsKey(value.Monitor)) displays[value.Monitor] = "Экран " + value.Monitor + " · отключён";
            loading = true;
            // Rows are rebuilt only when the profile differs from the current encoding. Keys in
            // field 1 become shown in that order, and the other known keys are appended hidden.
            if (Profile != value.Profile)
            {
                var parts = value.Profile.Split(':');
                enabled.IsChecked = parts[0] == "on";
                leftTemp.IsChecked = parts[2] == "left";
                graphs.IsChecked = parts[3] == "graph";
                shown.Clear(); order.Clear();
                foreach (var key in parts[1].Split(',')) { order.Add(key); shown.Add(key); }
                order.AddRange(OverlaySettings.Labels.Keys.Where(key => !shown.Contains(key)));
                DrawRows();
            }
            // ItemsSource is replaced only when the entries differ in content or order, so an
            // unchanged list keeps the combo box as it is.
            if (!(monitor.ItemsSource is Dictionary<int, string> options) || !options.SequenceEqual(displays))
                monitor.ItemsSource = displays;
            monitor.SelectedValue = value.Monitor;
            // Hidden only when the list holds just the main entry and one screen and the main
            // entry is chosen.
            monitor.Visibility = displays.Count > 2 || value.Monitor != 0 ? Visibility.Visible : Visibility.Collapsed;
            horizontal.Value = value.X;
            vertical.Value = value.Y;
            opacity.Value = value.Opacity;
            theme.SelectedValue = value.Theme;
            loading = false;
            // Paint runs once here, since Edited skipped painting while loading was set.
            Paint();
        }
    }

    /// <summary>
    /// Position, monitor, opacity and theme are fixed at construction; Profile and HasProfile can
    /// be set afterwards.
    /// </summary>
    internal sealed class OverlaySettings
    {
        internal readonly int X, Y, Monitor, Opacity;
        /// <summary>
        /// Reads only the first profile field.
        /// </summary>
        internal bool Enabled => Profile.StartsWith("on:");
        internal const string DefaultProfile = "on:cpu,ram,disk,gpu:right:graph";
        internal string Profile = DefaultProfile;
        internal readonly string Theme;
        internal bool HasProfile;

        internal OverlaySettings(int x = 100, int y = 100, int monitor = 0, int opacity = 100, string theme = "classic")
        {
            X = x;
            Y = y;
            Monitor = monitor;
            Opacity = opacity;
            Theme = theme;
        }

        /// <summary>
        /// Returns null unless overlay_position is a dictionary with x and y in 0..100, monitor in
        /// 0..65535 (default "0") and opacity in 15..100 (default "100"); x and y have no default,
        /// so a missing one rejects the entry. Unknown themes become classic, and a profile without
        /// four colon fields or with an unknown metric key becomes the default.
        /// </summary>
        internal static OverlaySettings Read(Dictionary<string, object> response)
        {
            if (!response.TryGetValue("overlay_position", out object raw) || !(raw is Dictionary<string, object> value) ||
                !int.TryParse(Data.L(value, "x", ""), out int x) || x < 0 || x > 100 ||
                !int.TryParse(Data.L(value, "y", ""), out int y) || y < 0 || y > 100 ||
                !int.TryParse(Data.L(value, "monitor", "0"), out int monitor) || monitor < 0 || monitor > 65535 ||
                !int.TryParse(Data.L(value, "opacity", "100"), out int opacity) || opacity < 15 || opacity > 100)
                return null;
            string theme = Data.L(value, "theme", "classic");
            string profile = Data.L(value, "profile", DefaultProfile);
            string[] fields = profile.Split(':');
            return new OverlaySettings(x, y, monitor, opacity, Themes.ContainsKey(theme) ? theme : "classic")
            {
                Profile = fields.Length >= 4 && fields[1].Split(',').All(Labels.ContainsKey) ? profile : DefaultProfile,
                HasProfile = value.ContainsKey("profile")
            };
        }

        internal static readonly Dictionary<string, string> Themes = new Dictionary<string, string>
        {
            ["classic"] = "Обычная",
            ["pixel"] = "Пиксельная",
            ["retro"] = "Ретро",
            ["detail"] = "Подробная",
            ["random"] = "Случайная"
        };

        /// <summary>
        /// Keys are the metric ids used in the profile; their order here is the default row order.
        /// </summary>
        internal static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
        {
            ["cpu"] = "ЦП",
            ["ram"] = "Память",
            ["disk"] = "Диск",
            ["gpu"] = "Видеокарта"
        };
    }

    /// <summary>
    /// Renders a 75 × 20 sparkline once into a frozen drawing; OnRender only replays it.
    /// </summary>
    internal sealed class OverlayTrend : FrameworkElement
    {
        private readonly DrawingGroup drawing = new DrawingGroup();

        internal OverlayTrend(string key, IEnumerable history)
        {
            Width = 75;
            Height = 20;
            VerticalAlignment = VerticalAlignment.Center;
            // Samples are converted to numbers one by one; a null marks a gap.
            var samples = history.Cast<object>().ToArray();
            Color colour = (Color)ColorConverter.ConvertFromString(key == "cpu" ? "#FFBC77" : key == "gpu" ? "#C3ACFF" : key == "disk" ? "#70E3BB" : "#86D6FF");
            var stroke = new SolidColorBrush(colour);
            var fill = new LinearGradientBrush(
                Color.FromArgb(95, colour.R, colour.G, colour.B),
                Color.FromArgb(4, colour.R, colour.G, colour.B), 90);
            var pen = new Pen(stroke, 1.65)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // Maps an index and a percentage into the box: x spans 3..71, y runs from 17 at 0% to
            // 3 at 100%, with values clamped. With five samples, index 2 at 50% lands at (37, 10);
            // a single sample uses divisor 1.
            Point location(int index)
            {
                double percentage = Math.Min(100, Math.Max(0, Convert.ToDouble(samples[index])));
                return new Point(3 + 68d * index / Math.Max(1, samples.Length - 1), 17 - 14 * percentage / 100);
            }
            using (var context = drawing.Open())
            {
                context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)), .7), new Point(2, 17.5), new Point(72, 17.5));
                int index = 0;
                // Each run of non-null samples becomes its own segment, so nulls leave gaps.
                while (index < samples.Length)
                {
                    if (samples[index] == null)
                    {
                        index += 1;
                        continue;
                    }
                    Point first = location(index++), last = first;
                    var line = new StreamGeometry();
                    var area = new StreamGeometry();
                    using (var edge = line.Open())
                    using (var areaContext = area.Open())
                    {
                        edge.BeginFigure(first, false, false);
                        areaContext.BeginFigure(first, true, true);
                        while (index < samples.Length && samples[index] != null)
                        {
                            Point point = location(index++);
                            // Both control points sit at the midpoint x, one at each end's y,
                            // giving a smooth curve that is flat at every sample.
                            var middle = (last.X + point.X) / 2;
                            var control = new Point(middle, last.Y);
                            var nextControl = new Point(middle, point.Y);
                            edge.BezierTo(control, nextControl, point, true, true);
                            areaContext.BezierTo(control, nextControl, point, true, true);
                            last = point;
                        }
                        // Closes the area down to y 18 under the segment, where the gradient fades
                        // out.
                        areaContext.LineTo(new Point(last.X, 18), false, false);
                        areaContext.LineTo(new Point(first.X, 18), false, false);
                    }
                    context.DrawGeometry(fill, null, area);
                    context.DrawGeometry(null, pen, line);
                    // A dot marks the end of the last run, and also any lone sample, which has no
                    // line of its own.
                    if (index == samples.Length || last == first)
                    {
                        context.DrawEllipse(new SolidColorBrush(Color.FromArgb(44, colour.R, colour.G, colour.B)), null, last, 3.2, 3.2);
                        context.DrawEllipse(stroke, null, last, 1.8, 1.8);
                    }
                }
            }
            // Frozen after drawing, so the finished drawing cannot change.
            drawing.Freeze();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawDrawing(drawing);
        }
    }
}
