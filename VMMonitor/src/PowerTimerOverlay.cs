/*
 * Shows a borderless, click-through, always-on-top WPF card that counts down to a Unix-seconds
 * deadline. Above the timer it can show a panel built from a state dictionary holding temperature
 * rows, scan progress, folder notices and network-tuning results. The constructor builds one fixed
 * visual tree (CardHost, then surface, then sections holding the panel and the timer section) and
 * hooks display, work-area and foreground-window events. Activity and DrawActivity rebuild the
 * panel only when a content key changes, then SizeSections and ResizeCard morph the card to fit,
 * and Anchor turns percentage positions into screen pixels after every move, resize or DPI change.
 * A one-second DispatcherTimer drives the countdown and the switch to compact layout, while
 * Dismiss, ResumeFade and revision counters keep stale animation callbacks from acting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Drawing = System.Drawing;
using Microsoft.Win32;

namespace VMMonitor
{
    /// <summary>
    /// A transparent window whose size follows the card; only the surface Border inside CardHost is
    /// painted.
    /// </summary>
    internal sealed class PowerTimerOverlay : Window
    {
        /// <summary>
        /// Timer section size in device-independent units for the non-compact layout.
        /// </summary>
        private const double ExpandedWidth = 246;
        private const double ExpandedHeight = 70;
        /// <summary>
        /// Win32 extended styles: WS_EX_TRANSPARENT lets clicks pass through, WS_EX_TOOLWINDOW plus
        /// a cleared WS_EX_APPWINDOW keep the window off the taskbar, and WS_EX_NOACTIVATE stops it
        /// taking focus.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExTransparent = 0x20;
        private const int WsExToolWindow = 0x80;
        private const int WsExAppWindow = 0x40000;
        private const int WsExNoActivate = 0x8000000;
        /// <summary>
        /// EVENT_SYSTEM_FOREGROUND, hooked out of context and skipping this process, so only other
        /// applications coming to the foreground fire the callback.
        /// </summary>
        private const uint EventSystemForeground = 3;
        private const uint WinEventOutOfContext = 0;
        private const uint WinEventSkipOwnProcess = 2;
        /// <summary>
        /// SetWindowPos flags; each call names what it leaves unchanged, so it touches only
        /// position or z-order.
        /// </summary>
        private const uint SwpNoSize = 0x1;
        private const uint SwpNoMove = 0x2;
        private const uint SwpNoZOrder = 0x4;
        private const uint SwpNoActivate = 0x10;
        /// <summary>
        /// The two colours the imminent-temperature brush alternates between.
        /// </summary>
        private static readonly Color ImminentRed = Color.FromRgb(255, 66, 73);
        private static readonly Color ImminentDarkRed = Color.FromRgb(202, 48, 59);
        /// <summary>
        /// Frozen, so a single instance can be shared by every panel label, the countdown and the icon.
        /// </summary>
        private static readonly DropShadowEffect TextShadow = MakeShadow();

        /// <summary>
        /// True when the deadline was at least a day away at configuration time; it widens the
        /// compact card so the days prefix fits.
        /// </summary>
        private bool severalDays;
        /// <summary>
        /// Shutdown deadline in Unix seconds (UTC).
        /// </summary>
        private long deadline;
        /// <summary>
        /// hasThermal means some row has alarm severity above 0; hasImminent means the worst
        /// severity is 2, which drives the blinking brush.
        /// </summary>
        private bool hasThermal, hasImminent;
        /// <summary>
        /// Whether the last state asked for the game warning or game load panel; only a
        /// false-to-true change re-raises the window.
        /// </summary>
        private bool gameOverlayShown;
        private DockPanel timerLine;
        private TextBlock scanLabel;
        private ProgressBar scanBar;
        /// <summary>
        /// Signature of the last drawn panel content. An equal key skips the rebuild, and null
        /// forces the next update to redraw.
        /// </summary>
        private string hudKey;
        /// <summary>
        /// Invoked when the panel's skip button is clicked, if a handler is assigned.
        /// </summary>
        internal Action SkipZapret;
        /// <summary>
        /// Mirrors the state's skippable flag; when true the window takes mouse input instead of
        /// letting clicks through.
        /// </summary>
        private bool interactive;
        /// <summary>
        /// Whether the panel was last drawn in detail mode; it selects the fade behaviour on
        /// collapse, show and dismiss.
        /// </summary>
        private bool wasDetailed;
        /// <summary>
        /// True when a state panel is shown without the timer; the show and dismiss fades then take
        /// 1000 ms instead of 180.
        /// </summary>
        private bool monitorOnly;
        /// <summary>
        /// Null means a sample timer: the countdown shows a fixed hour and the clock never runs.
        /// </summary>
        internal string TimerId { get; private set; }
        /// <summary>
        /// Measured panel width; it is used only while hudHeight is above 0.
        /// </summary>
        private double hudWidth;
        /// <summary>
        /// Severity drawn last time; a change replays the panel fade-in.
        /// </summary>
        private int lastSeverity;
        /// <summary>
        /// Measured panel height including padding; 0 means no panel, which lets RefreshLayout
        /// apply the idle tint.
        /// </summary>
        private double hudHeight;
        /// <summary>
        /// Handle returned by SetWinEventHook, released when the window closes.
        /// </summary>
        private nint foregroundHook;
        /// <summary>
        /// Kept in a field so the delegate passed to native code is not collected while the hook is
        /// alive.
        /// </summary>
        private readonly ForegroundEvent foregroundEvent;
        /// <summary>
        /// Break-apart animation used by a canceled dismiss; while it is non-null ResumeFade
        /// refuses to revive the card.
        /// </summary>
        private OverlayBreakup breakup;
        /// <summary>
        /// Ticks once a second at background priority to refresh the countdown.
        /// </summary>
        private readonly DispatcherTimer clock = new DispatcherTimer(DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(1) };
        private readonly TextBlock countdown = Look.Label("", 19, "#EFF7F3", true);
        private readonly TextBlock caption = Look.Label("До выключения компьютера", 12, "#9CABBA");
        private readonly Border surface = new Border();
        /// <summary>
        /// Holds the panel above the timer section; clipping hides content while the surface width
        /// or height animates smaller.
        /// </summary>
        private readonly DockPanel sections = new DockPanel { ClipToBounds = true };
        private readonly Border timerSection = new Border();
        /// <summary>
        /// Places the surface inside a window that may be larger than it, according to a percentage
        /// origin.
        /// </summary>
        private readonly CardHost host = new CardHost();
        private readonly Border hud = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 5, 10, 5),
            Visibility = Visibility.Collapsed
        };
        /// <summary>
        /// Built temperature row views by cache key, each with the content signature it was built
        /// from, so unchanged rows are reused across rebuilds.
        /// </summary>
        private readonly Dictionary<string, (string Content, FrameworkElement View)> rowViews =
            new Dictionary<string, (string, FrameworkElement)>();
        /// <summary>
        /// False when the caller hides the timer, or once the countdown has ended while a panel is
        /// still showing.
        /// </summary>
        private bool timerVisible = true;
        private readonly TextBlock icon = Look.Label("", 19, "#70E5AD");
        private readonly PixelClock pixels = new PixelClock { VerticalAlignment = VerticalAlignment.Center };
        // A small positional correction must not play over an already-running previous correction.
        private readonly Stopwatch moveClock = new Stopwatch();
        /// <summary>
        /// positionX and positionY are the target placement as a percentage (0 to 100) of the free
        /// work-area space; monitor is the display number, with 0 meaning primary.
        /// </summary>
        private int positionX, positionY, monitor;
        /// <summary>
        /// displayedX and displayedY hold the position actually applied, which lags the target
        /// during an eased move; moveFromX and moveFromY are where that move started.
        /// </summary>
        private double displayedX, displayedY, moveFromX, moveFromY;
        /// <summary>
        /// Time at which the expanded layout switches to compact.
        /// </summary>
        private DateTime compactAt;
        /// <summary>
        /// compact selects the small layout; dismissing means closing has begun and most updates
        /// are ignored.
        /// </summary>
        private bool compact, dismissing;
        /// <summary>
        /// Deferred draw to run once the panel collapse fade finishes; a non-null value means that
        /// fade is in flight.
        /// </summary>
        private Action afterFade;
        /// <summary>
        /// Bumped to invalidate the Completed handlers of fades and resizes that were already
        /// started.
        /// </summary>
        private int fadeRevision, resizeRevision;
        /// <summary>
        /// Last size requested from ResizeCard. Equal requests are ignored, and setting it to zero
        /// forces the next request through.
        /// </summary>
        private double targetWidth, targetHeight;
        /// <summary>
        /// randomTheme is picked from the timer id for the random setting, theme is the active
        /// theme, and remaining is the last formatted countdown text.
        /// </summary>
        private string randomTheme, theme, remaining;

        /// <summary>
        /// Native imports for the foreground hook, extended window styles, z-order and placement.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint SetWinEventHook(uint first, uint last, nint module, ForegroundEvent callback,
            uint process, uint thread, uint flags);

        [DllImport("user32.dll")]
        private static extern bool UnhookWinEvent(nint hook);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(nint window, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(nint window, int index, int value);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Reads the window's screen rectangle in physical pixels; the breakup placement uses it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

        /// <summary>
        /// Builds the visual tree once; later updates only change visibility, text, brushes and
        /// sizes. The card starts at the saved percentages without any move animation.
        /// </summary>
        internal PowerTimerOverlay(string id, long end, long start, OverlaySettings settings)
        {
            displayedX = positionX = settings.X;
            displayedY = positionY = settings.Y;
            monitor = settings.Monitor;
            ConfigureTimer(id, end, start);
            Title = "Таймер выключения · VM monitoring";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = ShowActivated = false;
            Topmost = true;
            // Starts invisible so the Loaded handler decides whether the card fades in or appears
            // at once.
            if (SystemParameters.ClientAreaAnimation) Opacity = 0;
            // Needed with WindowStyle.None for the rounded, translucent card, and it must be set
            // before the window is shown.
            AllowsTransparency = true;
            // Input is off by default; DrawActivity turns hit testing on only for skippable
            // states.
            IsHitTestVisible = Focusable = IsTabStop = false;
            Background = Brushes.Transparent;
            surface.CornerRadius = new CornerRadius(9);
            surface.Background = cardTint;
            // Origin is the position as a fraction, so 0.5 centers the card in any spare window
            // space.
            host.Origin = new Point(positionX / 100.0, positionY / 100.0);
            host.Children.Add(surface);
            Content = host;

            timerLine = new DockPanel { Margin = new Thickness(12, 0, 7, 0) };
            surface.Child = sections;
            timerSection.Child = timerLine;
            timerSection.BorderBrush = Look.Brush("#426F8888");
            // Docked to the bottom so the panel, added next and filling the rest, sits above the
            // timer.
            DockPanel.SetDock(timerSection, Dock.Bottom);
            sections.Children.Add(timerSection);
            sections.Children.Add(hud);

            // Overlay is normally below fullscreen D3D9 apps: topmost z-order alone cannot get past
            // exclusive fullscreen. Re-raise it only when Windows hands activation to that process.
            foregroundEvent = delegate { RaiseAboveForeground(); };

            icon.VerticalAlignment = VerticalAlignment.Center; icon.Margin = new Thickness(0, 0, 10, 0);
            // The countdown and the icon share the frozen TextShadow.
            countdown.Effect = icon.Effect = TextShadow;
            DockPanel.SetDock(icon, Dock.Left); timerLine.Children.Add(icon);
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            caption.Margin = new Thickness(0, 0, 0, 3); text.Children.Add(caption);
            countdown.TextWrapping = TextWrapping.NoWrap;
            countdown.FontFamily = new FontFamily("Consolas, Courier New");
            text.Children.Add(countdown);
            text.Children.Add(pixels);
            timerLine.Children.Add(text);
            // The theme must be set before SetCountdown so that a pixel theme receives the first
            // text.
            SetAppearance(settings);
            // A sample timer shows 3600 seconds, which formats as 01:00:00.
            SetCountdown(TimerId == null ? 3600 : deadline - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Applies the click-through styles and the first position as soon as the HWND exists,
            // before the first display.
            SourceInitialized += delegate { _ = new WindowInteropHelper(this).Handle; SetInputStyle(); Anchor(); };
            // Re-anchors after layout at the new DPI, because the card's pixel size changes with
            // it.
            DpiChanged += delegate { Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)Anchor); };
            Loaded += delegate
            {
                SystemParameters.StaticPropertyChanged += WorkAreaChanged;
                SystemEvents.DisplaySettingsChanged += DisplaysChanged;
                Anchor();
                // Watches only foreground changes in other processes; an out-of-context hook
                // delivers the callback on this thread's message loop.
                foregroundHook = SetWinEventHook(EventSystemForeground, EventSystemForeground, IntPtr.Zero,
                    foregroundEvent, 0, 0, WinEventOutOfContext | WinEventSkipOwnProcess);
                if (gameOverlayShown) RaiseAboveForeground();
                // Fades in from 0 unless a thermal alarm or a detail panel should appear at once;
                // a panel-only card fades in over a full second.
                Opacity = 1;
                if (!hasThermal && !wasDetailed && SystemParameters.ClientAreaAnimation)
                    BeginAnimation(OpacityProperty, Motion(0, 1, monitorOnly ? 1000 : 180));
                // Sample timers never tick.
                if (TimerId != null) clock.Start();
            };
            // Releases every animation, the hook, the timer and the static event handlers; static
            // events would otherwise keep the closed window referenced.
            Closed += delegate
            {
                StopMovement(); SetThermalBlink(false);
                if (foregroundHook != IntPtr.Zero) UnhookWinEvent(foregroundHook);
                clock.Stop();
                if (breakup != null) breakup.Stop();
                SystemParameters.StaticPropertyChanged -= WorkAreaChanged;
                SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
            };
            clock.Tick += delegate { UpdateTime(); };
        }

        private void SetInputStyle()
        {
            SetInputStyle(this, interactive);
        }

        /// <summary>
        /// Always adds the no-activate and tool-window bits and removes the app-window bit, then
        /// clears or sets the transparent bit so clicks pass through unless interactive. It does
        /// nothing before the HWND exists, and SourceInitialized applies it again.
        /// </summary>
        internal static void SetInputStyle(Window window, bool interactive)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero) return;
            int style = GetWindowLong(handle, GwlExStyle) | WsExNoActivate | WsExToolWindow;
            SetWindowLong(handle, GwlExStyle,
                (interactive ? style & ~WsExTransparent : style | WsExTransparent) & ~WsExAppWindow);
        }

        /// <summary>
        /// Builds the frozen shadow stored in TextShadow.
        /// </summary>
        private static DropShadowEffect MakeShadow()
        {
            var shadow = new DropShadowEffect { Color = Colors.Black, Opacity = 1, ShadowDepth = 1, BlurRadius = 3 };
            shadow.Freeze();
            return shadow;
        }

        /// <summary>
        /// Puts the window back at HWND_TOPMOST (-1) without moving, resizing or activating it; it
        /// is skipped while closing or hidden.
        /// </summary>
        private void RaiseAboveForeground()
        {
            if (dismissing || !IsVisible) return;
            var handle = new WindowInteropHelper(this).Handle;
            // Preserve position and focus.
            if (handle != IntPtr.Zero) SetWindowPos(handle, new IntPtr(-1), 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoActivate);
        }

        /// <summary>
        /// Stores the timer and derives the theme, compact state and day width. Example: a timer
        /// started 3 s ago gets compactAt 7 s from now, while one started 15 s ago is compact at
        /// once.
        /// </summary>
        private void ConfigureTimer(string id, long end, long start)
        {
            TimerId = id; deadline = end;
            // The id's hash modulo 4 picks the theme, so one id keeps its theme within the
            // process, and the uint cast keeps the index non-negative; a null id hashes a fresh
            // GUID.
            randomTheme = new[] { "classic", "pixel", "retro", "detail" }[
                (int)((uint)(id ?? Guid.NewGuid().ToString("N")).GetHashCode() % 4)];
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Null ids and timers older than 10 s start compact.
            compact = id == null || now - start >= 10;
            // Clamped to between 0 and 10 s from now.
            compactAt = DateTime.UtcNow.AddSeconds(Math.Min(10, Math.Max(0, start + 10 - now)));
            severalDays = end - now >= 86400;
        }

        /// <summary>
        /// Switches to another timer; the same id and deadline is a no-op. Clearing hudKey makes
        /// the next panel update redraw for the new layout.
        /// </summary>
        internal void SetTimer(string id, long end, long start)
        {
            if (TimerId == id && deadline == end) return;
            ConfigureTimer(id, end, start);
            hudKey = null;
            RefreshLayout();
            SetCountdown(id == null ? 3600 : end - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (id == null) clock.Stop();
            else if (IsVisible) clock.Start();
        }

        /// <summary>
        /// Exposes the window to UI Automation as a plain framework element instead of through the
        /// default window peer.
        /// </summary>
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() { return new System.Windows.Automation.Peers.FrameworkElementAutomationPeer(this); }

        /// <summary>
        /// Applies changed settings. A position change on the same monitor animates over 115 ms,
        /// other position changes jump, and the call is ignored while closing.
        /// </summary>
        internal void Apply(OverlaySettings settings, bool smooth)
        {
            if (dismissing) return;
            bool sameMonitor = monitor == settings.Monitor;
            bool changedPosition = positionX != settings.X || positionY != settings.Y || !sameMonitor;
            positionX = settings.X; positionY = settings.Y; monitor = settings.Monitor;
            // An eased move needs the same monitor, a smooth request, a visible window and system
            // animations. A move already running continues from the displayed point, because
            // moveFrom is read from displayedX/Y and the clock restarts.
            if (changedPosition && smooth && sameMonitor && IsVisible && SystemParameters.ClientAreaAnimation)
            {
                moveFromX = displayedX; moveFromY = displayedY;
                // Subscribes only once; a running clock means the handler is already attached.
                if (!moveClock.IsRunning) CompositionTarget.Rendering += AdvanceMovement;
                moveClock.Restart();
            }
            else if (changedPosition || !smooth && moveClock.IsRunning)
            {
                StopMovement();
                SetDisplayedPosition(positionX, positionY);
            }
            // A theme change alters the size, so the window is re-anchored.
            if (SetAppearance(settings)) Anchor();
        }

        /// <summary>
        /// Per-frame step with a quadratic ease-out over 115 ms. Example: at 57.5 ms linear is 0.5
        /// and eased is 0.75, so three quarters of the distance is covered.
        /// </summary>
        private void AdvanceMovement(object sender, EventArgs e)
        {
            double linear = Math.Min(1, moveClock.Elapsed.TotalMilliseconds / 115);
            double eased = linear * (2 - linear);
            SetDisplayedPosition(moveFromX + (positionX - moveFromX) * eased,
                moveFromY + (positionY - moveFromY) * eased);
            if (linear >= 1) StopMovement();
        }

        /// <summary>
        /// Does nothing when no move is running.
        /// </summary>
        private void StopMovement()
        {
            if (!moveClock.IsRunning) return;
            CompositionTarget.Rendering -= AdvanceMovement;
            moveClock.Reset();
        }

        /// <summary>
        /// Moves the card inside the window through the host origin and on screen through Anchor,
        /// keeping the two in step.
        /// </summary>
        private void SetDisplayedPosition(double x, double y)
        {
            displayedX = x; displayedY = y;
            host.Origin = new Point(x / 100, y / 100);
            host.InvalidateArrange();
            Anchor();
        }

        /// <summary>
        /// Queued on the dispatcher at Loaded priority instead of running inline.
        /// </summary>
        private void DisplaysChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)Anchor);
        }

        /// <summary>
        /// Work-area changes, such as the taskbar moving, re-anchor the window; toggling
        /// client-area animation starts or stops the blink.
        /// </summary>
        private void WorkAreaChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "WorkArea") Anchor();
            if (e.PropertyName == "ClientAreaAnimation")
                SetThermalBlink(hasImminent && SystemParameters.ClientAreaAnimation);
        }

        /// <summary>
        /// One brush shared by every imminent temperature label, so animating its Color blinks all
        /// of them together.
        /// </summary>
        private readonly SolidColorBrush imminentInk =
            new SolidColorBrush(ImminentRed);

        /// <summary>
        /// HasAnimatedProperties shows whether the blink is running, so a repeat call with the same
        /// value returns early.
        /// </summary>
        private void SetThermalBlink(bool enabled)
        {
            if (enabled == imminentInk.HasAnimatedProperties) return;
            if (!enabled)
            {
                imminentInk.BeginAnimation(SolidColorBrush.ColorProperty, null);
                return;
            }
            // Discrete frames: red for the first 500 ms and dark red for the next 500, repeating
            // forever; 4 fps is enough for a two-step blink.
            var blink = new ColorAnimationUsingKeyFrames
            { Duration = TimeSpan.FromSeconds(1), RepeatBehavior = RepeatBehavior.Forever };
            blink.KeyFrames.Add(new DiscreteColorKeyFrame(ImminentRed, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            blink.KeyFrames.Add(new DiscreteColorKeyFrame(ImminentDarkRed, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
            Timeline.SetDesiredFrameRate(blink, 4);
            imminentInk.BeginAnimation(SolidColorBrush.ColorProperty, blink);
        }

        /// <summary>
        /// Converts the displayed percentage into a physical-pixel top-left on the chosen monitor's
        /// work area and moves the window there. Width and Height are in DIPs, so they are scaled
        /// by the DPI first.
        /// </summary>
        private void Anchor()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero || dismissing) return;
            var screen = Display(monitor);
            if (screen == null) return;

            var area = screen.WorkingArea;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Drawing.Point place = Place(area, Width * dpi.DpiScaleX, Height * dpi.DpiScaleY,
                displayedX, displayedY);
            SetWindowPos(handle, IntPtr.Zero, place.X, place.Y, 0, 0,
                SwpNoZOrder | SwpNoSize | SwpNoActivate);
        }

        /// <summary>
        /// Maps monitor number n to the screen named \\.\DISPLAYn; 0, negative or unmatched numbers
        /// fall back to the primary screen.
        /// </summary>
        internal static System.Windows.Forms.Screen Display(int monitor)
        {
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
            if (monitor > 0)
            {
                string device = @"\\.\DISPLAY" + monitor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                foreach (System.Windows.Forms.Screen item in System.Windows.Forms.Screen.AllScreens)
                    if (string.Equals(item.DeviceName, device, StringComparison.OrdinalIgnoreCase))
                    {
                        screen = item;
                        break;
                    }
            }
            return screen;
        }

        /// <summary>
        /// Places the window in the area so that x=0 touches the left edge and x=100 the right
        /// edge. Example: an area 1920 wide at left 0 with width 246.4 gives ceiling 247 and 1673
        /// free, so x=50 rounds 836.5 to 836. A window larger than the area has no free space and
        /// sits at the top-left.
        /// </summary>
        internal static Drawing.Point Place(Drawing.Rectangle area, double width, double height, double x, double y)
        {
            return new Drawing.Point(
                area.Left + (int)Math.Round(Math.Max(0, area.Width - Math.Ceiling(width)) * x / 100),
                area.Top + (int)Math.Round(Math.Max(0, area.Height - Math.Ceiling(height)) * y / 100));
        }

        /// <summary>
        /// The base is 146, or 224 when days show, plus 62 for the detail theme; detail with
        /// several days gives 286.
        /// </summary>
        private double CompactWidth { get { return (severalDays ? 224.0 : 146.0) + (theme == "detail" ? 62 : 0); } }
        private double CompactHeight { get { return theme == "detail" ? 56 : 40; } }

        /// <summary>
        /// Opacity is always applied, but theme styling is redone only when the resolved theme
        /// changes. Returns true when the theme changed so the caller re-anchors.
        /// </summary>
        private bool SetAppearance(OverlaySettings settings)
        {
            double opacity = settings.Opacity / 100.0;
            if (surface.Opacity != opacity) surface.Opacity = opacity;
            string nextTheme = settings.Theme == "random" ? randomTheme : settings.Theme;
            if (theme == nextTheme) return false;
            theme = nextTheme;
            // The retro theme uses a text prompt; the other themes use a Segoe MDL2 Assets glyph.
            icon.Text = theme == "retro" ? ">" : "\uE7E8";
            icon.FontFamily = new FontFamily(theme == "retro" ? "Consolas, Courier New" : "Segoe MDL2 Assets");
            icon.Foreground = Look.Brush(theme == "retro" ? "#ffc277" :
                theme == "detail" ? "#82C8F3" : "#70E5AD");
            icon.Visibility = theme == "pixel" ? Visibility.Collapsed : Visibility.Visible;
            countdown.Foreground = theme == "retro" ? icon.Foreground : Look.Brush("#EFF7F3");
            countdown.FontSize = theme == "retro" ? 20 : 19;
            countdown.Visibility = theme == "pixel" ? Visibility.Collapsed : Visibility.Visible;
            pixels.Visibility = theme == "pixel" ? Visibility.Visible : Visibility.Collapsed;
            // The pixel clock is not updated while hidden, so switching to pixel replays the last
            // text.
            if (theme == "pixel" && remaining != null) pixels.Update(remaining);
            caption.Foreground = theme == "retro" ? icon.Foreground : Look.Brush(theme == "detail" ? "#82C8F3" : "#9CABBA");
            RefreshLayout();
            SizeSections();
            return true;
        }

        /// <summary>
        /// Computes the card size from the timer section and the panel. Example: a compact classic
        /// timer of 146×40 under a 188×60 panel with a 1-unit divider gives 188×101.
        /// </summary>
        private void SizeSections()
        {
            timerLine.Height = compact ? CompactHeight : ExpandedHeight;
            double timerWidth = timerVisible ? (compact ? CompactWidth : ExpandedWidth) : 0;
            // With neither a panel nor a timer the size floors at 1, so the surface never
            // collapses to zero.
            double cardWidth = hudHeight > 0 ? Math.Max(hudWidth, timerWidth) : Math.Max(1, timerWidth);
            double cardHeight = hudHeight + (timerVisible ?
                timerLine.Height + timerSection.BorderThickness.Top : 0);
            ResizeCard(cardWidth, Math.Max(1, cardHeight));
        }

        /// <summary>
        /// Entry point for new panel state. When a detail panel closes with nothing else to show,
        /// the panel fades out over 110 ms and drawing waits; otherwise any pending fade is
        /// canceled and the state is drawn at once.
        /// </summary>
        internal void Activity(Dictionary<string, object> state, bool detail, bool timer, OverlaySettings settings)
        {
            // Detail needs both the caller's flag and the state's expanded flag.
            detail = detail && state != null && Data.B(state, "expanded");
            // Any thermal alarm keeps the panel on screen, so no collapse fade is played.
            bool alarm = Data.Rows(state, "rows").Any(row => ThermalAlarm.Severity(row) > 0);
            if (wasDetailed && !detail && state != null && !alarm &&
                !Data.B(state, "game_warning") && IsVisible && SystemParameters.ClientAreaAnimation)
            {
                bool wasFading = afterFade != null;
                // Another update must not restart an in-flight collapse; close always wins.
                afterFade = () => DrawActivity(state, false, timer, settings);
                // A fade already running keeps its timing and only takes the newest deferred draw.
                if (wasFading) return;
                int revision = ++fadeRevision;
                var fade = Motion(hud.Opacity, 0, 110); fade.FillBehavior = FillBehavior.HoldEnd;
                fade.Completed += delegate
                {
                    // Ignores a fade that was canceled, superseded or overtaken by dismissal.
                    if (revision != fadeRevision || dismissing) return;
                    var fadeDone = afterFade; afterFade = null;
                    if (fadeDone != null) fadeDone();
                };
                hud.BeginAnimation(OpacityProperty, fade);
                return;
            }
            // An update that does not collapse cancels the pending fade and restores the panel
            // opacity.
            if (afterFade != null)
            {
                fadeRevision++;
                afterFade = null;
                hud.BeginAnimation(OpacityProperty, null);
            }
            DrawActivity(state, detail, timer, settings);
        }

        /// <summary>
        /// Builds or refreshes the panel. The profile needs at least four colon-separated parts:
        /// part 1 lists the monitored row keys, part 2 is the temperature side ('left' or otherwise
        /// right) and part 3 enables inline graphs when it is 'graph'.
        /// </summary>
        private void DrawActivity(Dictionary<string, object> state, bool detail, bool timer,
            OverlaySettings settings)
        {
            string[] parts = settings.Profile.Split(':');
            var rows = Data.Rows(state, "rows");
            // Worst severity over all rows, or 0 when there are none.
            int severity = rows.Select(ThermalAlarm.Severity).DefaultIfEmpty(0).Max();
            bool alarm = severity > 0;
            // A new alarm or a newly opened detail panel stops any window fade so the card is
            // fully opaque at once.
            if (alarm && !hasThermal || detail && !wasDetailed)
                if (IsVisible) BeginAnimation(OpacityProperty, null);
            hasThermal = alarm;
            hasImminent = severity == 2;
            SetThermalBlink(hasImminent && SystemParameters.ClientAreaAnimation);
            bool gameWarning = Data.B(state, "game_warning");
            bool gameOverlay = gameWarning || Data.B(state, "game_load");
            // Fullscreen D3D9 games can be above the one-shot foreground raise; re-raise on gate refresh.
            if (gameOverlay && !gameOverlayShown) RaiseAboveForeground();
            gameOverlayShown = gameOverlay;
            // Everything that shapes the panel's structure is appended here, and the resulting
            // string is compared with hudKey.
            var hudContent = new StringBuilder();
            object processValue;
            var process = state != null && state.TryGetValue("process", out processValue)
                ? processValue as Dictionary<string, object> : null;
            string processName = Data.L(process, "name", "");
            // True when the detail rows carry their own process names.
            bool heaviest = detail && rows.Any(row => RowProcessName(row, detail).Length > 0);
            // The process goes into the title only in detail mode during an alarm, and only when
            // the process is named per row or tied to a resource.
            bool runningProcess = detail && alarm && processName.Length > 0 &&
                (heaviest || Data.L(state, "process_resource", "").Length > 0);
            string title = Data.L(state, "notice", "");
            bool notice = title.Length > 0;
            bool criticalPreview = Data.B(state, "critical_preview");
            // Title precedence: critical-temperature preview, then a finished notice, then the
            // running process, then the load title, then the process name with a default.
            if (criticalPreview) title = "Тест критической температуры";
            else if (notice) title = "Завершён · " + title;
            else if (runningProcess) title = "Температура · " + processName;
            else if (heaviest) title = "Нагрузка ПК";
            else title = Data.L(process, "name", "Нагрузка ПК");
            string zapret = Data.L(state, "zapret", "");
            string zapretResults = Data.L(state, "zapret_results", "");
            // Styles are rewritten only when the skippable flag flips.
            if (interactive != Data.B(state, "skippable"))
            {
                interactive = Data.B(state, "skippable");
                IsHitTestVisible = interactive;
                SetInputStyle();
            }
            var traffic = state != null && state.TryGetValue("traffic", out object trafficValue)
                ? trafficValue as Dictionary<string, object> : null;
            object scanValue;
            var scan = state != null && state.TryGetValue("disk_scan", out scanValue)
                ? scanValue as Dictionary<string, object> : null;
            string scanCaption = scan == null ? "" : Dashboard.ScanCaption(scan);
            string folderNotice = Data.L(state, "folder_notice", "");
            // The scan adds only its presence to the key; progress changes are handled below
            // without a rebuild.
            hudContent.Append(scan != null).Append(folderNotice);
            hudContent.Append(zapret).Append(zapretResults).Append(interactive).Append(Data.L(traffic, "stamp", ""));
            hudContent.Append(title);
            hudContent.Append(detail).Append(timer).Append(settings.Profile).Append(state != null).Append(gameWarning);
            foreach (var row in rows)
            {
                hudContent.Append('|').Append(Data.L(row, "model", "")).Append(Data.L(row, "key", ""))
                    .Append('/').Append(Data.L(row, "level", ""))
                    .Append('/').Append(Data.B(row, "imminent"))
                    .Append('/').Append(Data.L(row, "temp", ""));
                if (detail) hudContent.Append('/').Append(Data.L(row, "load", ""))
                        .Append('/').Append(Spark(row)).Append('/').Append(RowProcessName(row, detail));
            }
            string key = hudContent.ToString();
            // The structure is unchanged, so only the scan bar and caption may need updating. A
            // changed caption is remeasured at 306 wide, because wrapping can add lines and change
            // the height.
            if (key == hudKey)
            {
                if (scan != null)
                {
                    Dashboard.UpdateScanBar(scanBar, scan);
                    if (scanLabel.Text != scanCaption)
                    {
                        scanLabel.Text = scanCaption;
                        var scanStack = (StackPanel)hud.Child;
                        scanStack.Measure(new Size(306, double.PositiveInfinity));
                        // The extra 10 covers the panel's 5-unit top and bottom padding.
                        double scanHeight = Math.Ceiling(scanStack.DesiredSize.Height) + 10;
                        if (scanHeight != hudHeight) { hudHeight = scanHeight; SizeSections(); }
                    }
                }
                return;
            }
            hudKey = key;
            monitorOnly = state != null && !timer;
            timerVisible = timer;
            timerSection.Visibility = timer ? Visibility.Visible : Visibility.Collapsed;
            // The divider shows only when both the timer and the panel are visible.
            timerSection.BorderThickness = new Thickness(0, timer && state != null ? 1 : 0, 0, 0);
            hud.Visibility = state == null ? Visibility.Collapsed : Visibility.Visible;
            // Reset so the panel is measured again; it stays 0 when there is no state.
            hudHeight = 0;
            if (state != null)
            {
                // Reuses the StackPanel but empties it; row views come back from rowViews.
                var lines = hud.Child as StackPanel ?? new StackPanel();
                lines.Children.Clear();
                hud.Child = lines;
                // Tint by priority: imminent alarm, warning, notice, detail, then plain.
                Tint(severity == 2 ? "#E5442024" :
                    severity == 1 ? "#DB42351F" :
                    notice ? "#DB17392D" : detail ? "#DB172E31" : "#C31A2026");
                // Urgent and detail panels show at once; otherwise a change of mode or severity
                // fades the panel in over 260 ms.
                if (gameWarning || alarm || detail) hud.BeginAnimation(OpacityProperty, null);
                else if (SystemParameters.ClientAreaAnimation && (wasDetailed != detail ||
                    severity != lastSeverity)) hud.BeginAnimation(OpacityProperty, Motion(0, 1, 260));
                wasDetailed = detail;
                lastSeverity = severity;
                var titleLine = Look.Label(title, (detail || notice) ? 13 : 11,
                    notice ? "#89F2BA" : "#DBEDF1", true);
                titleLine.TextTrimming = TextTrimming.CharacterEllipsis;
                titleLine.TextWrapping = TextWrapping.NoWrap;
                titleLine.Effect = TextShadow;
                // The title is shown only for detail, a notice, a process or the preview; a plain
                // temperature panel has none.
                if (detail || notice || process != null || criticalPreview) lines.Children.Add(titleLine);
                if (scan != null)
                {
                    // The scan label and bar are created once and kept while the panel exists, so
                    // the unchanged-key path above can update them.
                    if (scanLabel == null)
                    {
                        scanLabel = Look.Label("", 12, Look.Paper);
                        scanLabel.TextWrapping = TextWrapping.Wrap;
                        scanLabel.MaxWidth = 306;
                        scanBar = Dashboard.ScanBar();
                    }
                    scanLabel.Text = scanCaption;
                    Dashboard.UpdateScanBar(scanBar, scan);
                    lines.Children.Add(scanLabel);
                    lines.Children.Add(scanBar);
                }
                if (folderNotice.Length > 0)
                {
                    var folderLine = Look.Label("Защита папок · " + folderNotice, 12, Look.Paper, true);
                    folderLine.TextWrapping = TextWrapping.Wrap;
                    folderLine.MaxWidth = 306;
                    lines.Children.Add(folderLine);
                }
                if (zapret.Length > 0)
                {
                    var zapretLine = Look.Label("VM Monitor · " + zapret, 12, Look.Accent, true);
                    zapretLine.TextWrapping = TextWrapping.Wrap;
                    zapretLine.MaxWidth = 306;
                    lines.Children.Add(zapretLine);
                    if (traffic != null)
                    {
                        lines.Children.Add(new TrafficChart(Data.Rows(traffic, "points")));
                        var legend = new StackPanel { Orientation = Orientation.Horizontal };
                        legend.Children.Add(Look.Label("↓ " + Data.L(traffic, "down", "") + " Мбит/с скачивание    ", 11, "#55AAFF"));
                        legend.Children.Add(Look.Label("↑ " + Data.L(traffic, "up", "") + " Мбит/с отдача", 11, "#FFD045"));
                        lines.Children.Add(legend);
                    }
                    if (interactive)
                    {
                        var skip = new Button
                        {
                            Content = "Пропустить подбор", Padding = new Thickness(10, 4, 10, 4),
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        // Disables itself so a second click cannot call SkipZapret again.
                        skip.Click += delegate { skip.IsEnabled = false; if (SkipZapret != null) SkipZapret(); };
                        lines.Children.Add(skip);
                    }
                    if (zapretResults.Length > 0)
                    {
                        var resultsGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Width = 306 };
                        // zapret_rows must be a dictionary whenever zapret_results is non-empty.
                        // Each key loses its 'general (' prefix and trailing ')', so 'general (x)'
                        // shows as 'x'.
                        foreach (var item in state["zapret_rows"] as Dictionary<string, object>)
                        {
                            string text = Convert.ToString(item.Value);
                            string strategy = item.Key.Replace("general (", "").TrimEnd(')');
                            bool waiting = text == "ожидает";
                            bool checking = text == "проверяем";
                            // Status colours for waiting, checking, a 'yes' prefix, a 'partially'
                            // prefix, and anything else.
                            string tone = waiting ? Look.Muted :
                                checking ? Look.Blue :
                                text.StartsWith("да") ? Look.Accent :
                                text.StartsWith("частично") ? Look.Gold : Look.Red;
                            var resultLine = Look.Label(strategy + "   " + text, 10, tone, checking);
                            resultLine.TextWrapping = TextWrapping.Wrap;
                            resultLine.Margin = new Thickness(0, 2, 5, 0);
                            resultsGrid.Children.Add(resultLine);
                        }
                        lines.Children.Add(resultsGrid);
                    }
                }
                // Rows shown are the profile's keys plus any row with an alarm level or cooldown,
                // in that order and without duplicates; each key pulls every row with that key,
                // and all of them are then ordered by severity, highest first.
                IEnumerable<string> monitoredKeys = parts[1].Split(',')
                    .Concat(rows.Where(delegate(Dictionary<string, object> graphRow)
                    { return Data.N(graphRow, "level", 0) > 0 || Data.N(graphRow, "cool_seconds", 0) > 0; })
                    .Select(graphRow => Data.L(graphRow, "key", ""))).Distinct();
                var retained = new HashSet<string>();
                foreach (var row in monitoredKeys.SelectMany(monitoredKey => rows.Where(candidate => Data.L(candidate, "key", "") == monitoredKey))
                    .OrderByDescending(ThermalAlarm.Severity))
                {
                    string keyValue = Data.L(row, "key", "");
                    string temp = Data.L(row, "temp", "");
                    int level = (int)Data.N(row, "level", 0);
                    // Outside detail mode, rows with neither a temperature nor an alarm are
                    // hidden.
                    if (!detail && temp.Length == 0 && level == 0) continue;
                    string load = detail ? Data.L(row, "load", "") : "";
                    bool inlineGraph = load.Length > 0 && parts[3] == "graph";
                    // The suffix counts earlier rows with the same key, so same-key rows stay
                    // apart: the first 'gpu' row gets 0 and the second gets 1.
                    string cacheKey = keyValue + "/" + Data.L(row, "model", "") + "/" + retained.Count(retainedKey => retainedKey.StartsWith(keyValue + "/"));
                    retained.Add(cacheKey);
                    bool imminent = ThermalAlarm.Severity(row) == 2;
                    string runningName = RowProcessName(row, detail);
                    // Everything that changes how the row looks; a cached view is reused only when
                    // this matches.
                    string contentSignature = gameWarning + "/" + detail + "/" + parts[2] + "/" + Data.L(row, "level", "")
                        + "/" + imminent + "/" + Data.L(row, "temp", "") + "/" + Data.L(row, "load", "")
                        + "/" + (inlineGraph ? Spark(row) : "") + "/" + runningName;
                    // The Clear above removed cached views from lines, so they can be added again.
                    if (rowViews.TryGetValue(cacheKey, out var cached) && cached.Content == contentSignature)
                    {
                        lines.Children.Add(cached.View);
                        continue;
                    }
                    var line = new DockPanel { Height = detail ? 23.0 : 19, LastChildFill = inlineGraph };
                    // Without a temperature the label reads 'no data' only when an alarm level
                    // exists; otherwise it is empty.
                    var temperature = Look.Label(temp.Length > 0 ? temp + " °C" :
                        (level > 0 ? "Нет данных" : ""), 13,
                        temp.Length == 0 ? Look.Muted : level == 2 ? "#FF7A76" :
                        level == 1 ? "#FFD277" : "#C5D8DB", true);
                    DockPanel.SetDock(temperature, parts[2] == "left" ? Dock.Left : Dock.Right);
                    temperature.Margin = new Thickness(3, 0, 3, 0);
                    temperature.Effect = TextShadow;
                    if (imminent) temperature.Foreground = imminentInk;
                    line.Children.Add(temperature);
                    string nameTone = Data.N(row, "load", 0) >= 90 ? "#FFDA92" : "#EDF4F5";
                    // Shows the model name, falling back to the label for the row key.
                    var name = Look.Label(Data.L(row, "model", OverlaySettings.Labels[keyValue]),
                        13, nameTone);
                    name.Effect = TextShadow;
                    name.TextTrimming = TextTrimming.CharacterEllipsis;
                    name.TextWrapping = TextWrapping.NoWrap;
                    // With a load value, the name and percent share one tile, which is narrower
                    // when a graph fills the rest of the line.
                    if (load.Length > 0)
                    {
                        var loadTile = new DockPanel { MaxWidth = inlineGraph ? 125 : 172 };
                        var percent = Look.Label(load + "%", 13, nameTone);
                        percent.Margin = new Thickness(4, 0, 0, 0);
                        percent.Effect = TextShadow;
                        DockPanel.SetDock(percent, Dock.Right);
                        loadTile.Children.Add(percent); loadTile.Children.Add(name);
                        DockPanel.SetDock(loadTile, Dock.Left); line.Children.Add(loadTile);
                    }
                    else
                    {
                        name.MaxWidth = 116;
                        DockPanel.SetDock(name, Dock.Left); line.Children.Add(name);
                    }
                    object historyValue;
                    if (inlineGraph && row.TryGetValue("history", out historyValue) &&
                        historyValue is System.Collections.IEnumerable values)
                    { var trend = new OverlayTrend(keyValue, values); trend.HorizontalAlignment = HorizontalAlignment.Center; line.Children.Add(trend); }
                    // Only new plain rows fade in; cached, alarm, detail and game-warning rows
                    // appear at once.
                    if (!detail && !gameWarning && level == 0 && !rowViews.ContainsKey(cacheKey) &&
                        IsVisible && SystemParameters.ClientAreaAnimation)
                        line.BeginAnimation(OpacityProperty, Motion(0, 1, 250));
                    FrameworkElement view = line;
                    if (runningName.Length > 0)
                    {
                        var processLine = Look.Label(runningName, 11, "#B2CDD3");
                        processLine.TextTrimming = TextTrimming.CharacterEllipsis;
                        processLine.MaxWidth = 240;
                        processLine.Margin = new Thickness(3, -1, 3, 2);
                        processLine.Effect = TextShadow;
                        view = new StackPanel { Children = { line, processLine } };
                    }
                    rowViews[cacheKey] = (contentSignature, view);
                    lines.Children.Add(view);
                }
                // Drops cached views not used in this pass, so the cache holds only current rows.
                foreach (string staleKey in rowViews.Keys.Where(retainedKey => !retained.Contains(retainedKey)).ToArray())
                    rowViews.Remove(staleKey);
                // Wide content is measured at 306 so it wraps the way it will be shown.
                lines.Measure(new Size(scan != null || folderNotice.Length > 0 ? 306 : double.PositiveInfinity,
                    double.PositiveInfinity));
                hudHeight = Math.Ceiling(lines.DesiredSize.Height) + 10;
                // Width is 328 for wide content and 270 for detail; otherwise it is the measured
                // width plus 22, clamped to 104 to 188, or to 242 for notices. A measured 150
                // gives 172.
                hudWidth = zapret.Length > 0 || scan != null || folderNotice.Length > 0 ? 328 :
                    detail ? 270 : Math.Max(104, Math.Min(notice ? 242 : 188, lines.DesiredSize.Width + 22));
            }
            else
            {
                // With no state, the panel, row cache and scan controls are dropped and the idle
                // tint returns.
                rowViews.Clear();
                hud.Child = null; scanLabel = null; scanBar = null;
                wasDetailed = false; lastSeverity = 0;
                RefreshLayout();
            }
            SizeSections();
        }

        /// <summary>
        /// Returns a row's process name only in detail mode and only when the row has a load value.
        /// </summary>
        private static string RowProcessName(Dictionary<string, object> row, bool detail)
        {
            object processValue;
            return detail && Data.L(row, "load", "").Length > 0 &&
                row.TryGetValue("process", out processValue)
                ? Data.L(processValue as Dictionary<string, object>, "name", "").Trim() : "";
        }

        /// <summary>
        /// Joins the history into comma-separated text for the signatures, with '-' for null
        /// entries, or returns empty without a history.
        /// </summary>
        private static string Spark(Dictionary<string, object> row)
        {
            object values;
            return row.TryGetValue("history", out values) && values is System.Collections.IEnumerable items
                ? string.Join(",", items.Cast<object>().Select(v => v?.ToString() ?? "-"))
                : "";
        }

        private readonly SolidColorBrush cardTint = new SolidColorBrush(Colors.Transparent);
        /// <summary>
        /// Animates the card background to the given colour over 320 ms. Comparing the base value
        /// means a repeat call with the current target does nothing, even mid-animation; with
        /// FillBehavior.Stop the animation ends on that base value.
        /// </summary>
        private void Tint(string hex)
        {
            var target = Look.Brush(hex).Color;
            if ((Color)cardTint.GetAnimationBaseValue(SolidColorBrush.ColorProperty) == target) return;
            var oldColor = cardTint.Color;
            cardTint.Color = target;
            if (IsVisible && SystemParameters.ClientAreaAnimation)
            {
                var animation = new ColorAnimation(oldColor, target, TimeSpan.FromMilliseconds(320))
                { FillBehavior = FillBehavior.Stop };
                Timeline.SetDesiredFrameRate(animation, 30);
                cardTint.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }
        }

        /// <summary>
        /// The caption is hidden when compact unless the theme is detail, which shows the local
        /// shutdown time as HH:mm. The tint is set here only when there is no panel, because the
        /// panel sets its own.
        /// </summary>
        private void RefreshLayout()
        {
            caption.Visibility = compact && theme != "detail" ? Visibility.Collapsed : Visibility.Visible;
            caption.Text = TimerId != null ? (theme == "detail" ?
                "Выключение в " + DateTimeOffset.FromUnixTimeSeconds(deadline).ToLocalTime().ToString("HH:mm")
                : "До выключения компьютера") : "Образец таймера";
            if (hudHeight == 0) Tint(compact ? "#00101921" : "#B3101921");
        }

        /// <summary>
        /// Negative seconds show as zero. Example: 93784 s becomes '1 д 02:03:04'.
        /// </summary>
        internal static string FormatRemaining(long seconds)
        {
            TimeSpan left = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return (left.Days > 0 ? left.Days + " д " : "") + left.ToString("hh\\:mm\\:ss",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// At zero, the timer section is hidden if a panel remains; otherwise the card dismisses.
        /// Before that, the layout turns compact once, after compactAt has passed.
        /// </summary>
        private void UpdateTime()
        {
            long seconds = deadline - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            SetCountdown(seconds);
            if (seconds <= 0)
            {
                if (hudHeight > 0)
                {
                    clock.Stop();
                    timerVisible = false;
                    timerSection.Visibility = Visibility.Collapsed;
                    SizeSections();
                }
                else Dismiss(false);
                return;
            }
            if (compact || DateTime.UtcNow < compactAt) return;
            compact = true;
            RefreshLayout();
            SizeSections();
        }

        private void SetCountdown(long seconds)
        {
            remaining = FormatRemaining(seconds);
            countdown.Text = remaining;
            if (theme == "pixel") pixels.Update(remaining);
        }

        /// <summary>
        /// Shared ease-out fade. FillBehavior.Stop returns the property to its base value when the
        /// animation ends, so callers must set that base value or hold the end themselves.
        /// </summary>
        private static DoubleAnimation Motion(double from, double to, int milliseconds = 180)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
            { FillBehavior = FillBehavior.Stop };
            animation.EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            Timeline.SetDesiredFrameRate(animation, 24);
            return animation;
        }

        /// <summary>
        /// Sets the surface to its final size at once and animates from the old size over 420 ms.
        /// During the animation the window keeps the larger of the old and new sizes, then shrinks
        /// to the new size when the height animation completes.
        /// </summary>
        private void ResizeCard(double width, double height)
        {
            DoubleAnimation Morph(double from, double to)
            {
                var animation = Motion(from, to, 420);
                animation.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut };
                Timeline.SetDesiredFrameRate(animation, 40);
                return animation;
            }
            if (targetWidth == width && targetHeight == height) return;
            int revision = ++resizeRevision;
            double oldWidth = surface.Width, oldHeight = surface.Height;
            targetWidth = width; targetHeight = height;
            // No animation happens before a first size exists, because an unset Width is NaN and
            // fails the check.
            bool animated = IsVisible && SystemParameters.ClientAreaAnimation && oldWidth > 0 && oldHeight > 0;
            surface.BeginAnimation(FrameworkElement.WidthProperty, null);
            surface.BeginAnimation(FrameworkElement.HeightProperty, null);
            surface.Width = width; surface.Height = height;
            Width = animated ? Math.Max(oldWidth, width) : width;
            Height = animated ? Math.Max(oldHeight, height) : height;
            Anchor();
            if (!animated) return;
            var vertical = Morph(oldHeight, height);
            // A stale resize, a closing card or a hidden window keeps the larger window size.
            vertical.Completed += delegate { if (revision != resizeRevision || dismissing || !IsVisible) return;
                Width = width; Height = height; Anchor(); };
            surface.BeginAnimation(FrameworkElement.WidthProperty, Morph(oldWidth, width));
            surface.BeginAnimation(FrameworkElement.HeightProperty, vertical);
        }

        /// <summary>
        /// Cancels a fade-out dismiss and shows the card again. Returns false when not dismissing,
        /// during the breakup or when hidden. Clearing hudKey and the target size makes the next
        /// update redraw and resize in full.
        /// </summary>
        internal bool ResumeFade()
        {
            if (!dismissing || breakup != null || !IsVisible) return false;
            dismissing = false; fadeRevision++;
            double from = Opacity;
            BeginAnimation(OpacityProperty, hasThermal || wasDetailed ? null : Motion(from, 1, 260));
            surface.RenderTransform = Transform.Identity;
            hud.BeginAnimation(OpacityProperty, null);
            hudKey = null;
            targetWidth = targetHeight = 0;
            if (TimerId != null) clock.Start();
            return true;
        }

        /// <summary>
        /// Starts closing and closes at once when animation is off or the window is hidden. A
        /// canceled live timer breaks apart; otherwise the card slides 5 units toward its nearer
        /// vertical edge while it fades.
        /// </summary>
        internal void Dismiss(bool canceled = false)
        {
            if (dismissing) return;
            StopMovement();
            dismissing = true; fadeRevision++;
            // Invalidates resize completions still pending.
            resizeRevision++;
            afterFade = null;
            clock.Stop();
            if (!IsVisible || !SystemParameters.ClientAreaAnimation) { Close(); return; }
            if (canceled && TimerId != null &&
                deadline > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                var handle = new WindowInteropHelper(this).Handle;
                NativeRect rect;
                // Closes plainly when there is no window rectangle or the card is too small to
                // split.
                if (!GetWindowRect(handle, out rect) || surface.ActualWidth < 6 || surface.ActualHeight < 1) { Close(); return; }
                try
                {
                    breakup = new OverlayBreakup(surface, positionX, positionY, Close);
                    DpiScale dpi = VisualTreeHelper.GetDpi(this);
                    // The window grows 160 DIPs on each side so the pieces can fly outside the
                    // card; the HWND moves by the same amount in pixels so the card stays in
                    // place.
                    int margin = OverlayBreakup.MarginSpace;
                    Content = breakup;
                    Width += margin * 2;
                    Height += margin * 2;
                    SetWindowPos(handle, IntPtr.Zero, rect.Left - (int)Math.Round(margin * dpi.DpiScaleX),
                        rect.Top - (int)Math.Round(margin * dpi.DpiScaleY), (int)Math.Ceiling(Width * dpi.DpiScaleX),
                        (int)Math.Ceiling(Height * dpi.DpiScaleY), SwpNoZOrder | SwpNoActivate);
                    breakup.Start();
                }
                catch (Exception exception) when (exception is InvalidOperationException ||
                    exception is COMException || exception is ArgumentException) { Close(); }
                return;
            }
            // A panel-only detail card shrinks and fades its panel while the window fades.
            if (monitorOnly && wasDetailed)
            {
                ResizeCard(Math.Min(surface.Width, 104), Math.Min(surface.Height, 26));
                var collapse = Motion(hud.Opacity, 0, 320); collapse.FillBehavior = FillBehavior.HoldEnd;
                hud.BeginAnimation(OpacityProperty, collapse);
            }
            var slide = new TranslateTransform();
            surface.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.YProperty,
                Motion(0, positionY >= 50 ? 5 : -5, monitorOnly ? 1000 : 180));
            int revision = fadeRevision;
            var fade = Motion(Opacity, 0, monitorOnly ? 1000 : 180);
            // Closes only if the dismiss was neither resumed nor superseded.
            fade.Completed += delegate { if (dismissing && revision == fadeRevision && IsVisible) Close(); };
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Panel with one child, the surface, kept at its desired size and placed by Origin within
        /// the window's space.
        /// </summary>
        private sealed class CardHost : Panel
        {
            internal Point Origin;

            /// <summary>
            /// Reports zero size, so the window's explicit Width and Height drive the layout
            /// instead of the card.
            /// </summary>
            protected override Size MeasureOverride(Size available)
            {
                Children[0].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return default(Size);
            }

            protected override Size ArrangeOverride(Size size)
            {
                UIElement card = Children[0];
                Size desired = card.DesiredSize;
                // Example: a window 188 wide with a card 146 wide and Origin.X 0.5 puts the card's
                // left edge at 21.
                card.Arrange(new Rect((size.Width - desired.Width) * Origin.X,
                    (size.Height - desired.Height) * Origin.Y, desired.Width, desired.Height));
                return size;
            }
        }

        /// <summary>
        /// Signature of the WinEventProc callback.
        /// </summary>
        private delegate void ForegroundEvent(nint hook, uint type, nint hwnd, int obj, int child, uint thread, uint ms);

        /// <summary>
        /// Matches the Win32 RECT layout that GetWindowRect fills in.
        /// </summary>
        private struct NativeRect
        {
            internal int Left;
            internal int Top;
            internal int Right;
            internal int Bottom;
        }
    }
}
