/*
 * Runs the main window of the control panel: the constructor sizes it and turns closing into
 * hiding, Initialize either shows the consent terms or calls Launch, and Launch builds the shell
 * once and starts the agent and a dispatcher timer. Every timer tick runs Tick, which refreshes
 * the open section and, when its deadline is due, fetches status, history, support and limits.
 * RefreshStatus drops replies that a newer request has overtaken, then updates the header, the
 * pending phone pairing requests, the tray and any section whose data fingerprint has changed. All
 * of this shares the status dictionary, the tab index and the next-time deadlines, and it all runs
 * on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using QRCoder;

namespace VMMonitor
{
    internal sealed partial class Dashboard : Window
    {
        string updateStatus = "";
        // ── Session ───────────────────────────────────────────
        readonly OwnerAgent agent = new OwnerAgent();
        /// <summary>
        /// The interval is 1 second while the dashboard is visible and 3 seconds otherwise; Launch
        /// and VisibilityChanged both reapply it.
        /// </summary>
        readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// BuildShell reads the host name from here and falls back to the machine name when it has
        /// no "host" entry.
        /// </summary>
        Dictionary<string, object> hardware = new Dictionary<string, object>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// finished is set once the dashboard is shutting down, running while the agent was
        /// started successfully, and initialized once BuildShell has run.
        /// </summary>
        bool finished, running, initialized;
        bool polling, checkedInitialPair;
        /// <summary>
        /// Sequence number of the newest status request; replies from older ones are dropped.
        /// </summary>
        int statusRequest;
        DateTime nextStatus, nextSupport;
        string lastPollError;

        // ── Shell ─────────────────────────────────────────────
        readonly Grid layout = new Grid();
        readonly StackPanel nav = new StackPanel();
        readonly TextBlock agentState = Look.Label("Ожидание агента…", 12, Look.Muted, false);
        readonly TextBlock control = Look.Label("", 12, Look.Muted, false);
        readonly TextBlock feedback = Look.Label("", 13, Look.Gold, false);
        readonly Border feedbackBar = new Border { Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(2, 0, 0, 0), BorderBrush = Look.Brush(Look.Gold), Background = Look.Brush("#302820"), Visibility = Visibility.Collapsed };
        readonly ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        readonly StackPanel page = new StackPanel();
        /// <summary>
        /// The position in this array is the section id used by Navigate and the tab checks.
        /// BuildShell reads glyphs at the same index, so glyphs must hold at least as many entries
        /// as labels.
        /// </summary>
        readonly string[] labels = { "Обзор", "Устройства", "Журнал", "Поддержка", "Настройки", "Ограничения", "Файлы", "Оверлей", "Защита папок", "Скрипты" };
        readonly string[] glyphs = { "\uE9D9", "\uE8CC", "\uE81C", "\uE8BD", "\uE713", "\uE9D5", "\uE8B7", "\uE7F4", "\uE72E", "\uE756" };
        readonly List<Button> navButtons = new List<Button>();
        TextBlock relayState;
        Button withoutPhone;

        // ── Data ──────────────────────────────────────────────
        Dictionary<string, object> status = new Dictionary<string, object>(), pair = new Dictionary<string, object>();
        List<Dictionary<string, object>> history = new List<Dictionary<string, object>>();
        List<Dictionary<string, object>> overlayMonitors = new List<Dictionary<string, object>>();
        /// <summary>
        /// Holds the ids of pairing requests that have already been announced. RefreshStatus trims
        /// it to the ids still pending, so a request that disappears and later comes back is
        /// announced again.
        /// </summary>
        readonly HashSet<string> announcedRequests = new HashSet<string>();
        /// <summary>
        /// Request ids in this queue are removed from every pending list the agent returns, both in
        /// tray-only polls and in full status polls.
        /// </summary>
        readonly Queue<string> decidedRequests = new Queue<string>();
        /// <summary>
        /// Stays at -1 until the first Navigate, so no section-specific refresh in Tick or
        /// RefreshStatus runs before then.
        /// </summary>
        int tab = -1;
        string range = "live";
        readonly Dictionary<string, string> ranges = new Dictionary<string, string>
        {
            { "live", "Live · 10 мин" }, { "hour", "Час" }, { "day", "Сутки" }, { "week", "Неделя" }, { "month", "Месяц" }, { "year", "Год" }
        };
        /// <summary>
        /// Each holds the serialized rows from the last redraw. The devices or audit view is
        /// redrawn only when the new serialization differs.
        /// </summary>
        string deviceFingerprint = "", auditFingerprint = "";
        /// <summary>
        /// Holds the "ts" of the last locate entry handled, so the same locate request is announced
        /// only once.
        /// </summary>
        string seenActionKey = "";
        readonly Dictionary<string, bool> rememberRequests = new Dictionary<string, bool>();
        string linkedPhone = "";
        /// <summary>
        /// Stays true until PairIntroFile exists. While it is true the dashboard opens on Devices
        /// and shows the "without phone" button.
        /// </summary>
        bool pairIntro = !File.Exists(PairIntroFile);
        /// <summary>
        /// Stays empty until the first status poll. After that, a different revision from the agent
        /// clears the cached history.
        /// </summary>
        string historyRevision = "";

        // ── Files ─────────────────────────────────────────────
        readonly Dictionary<string, FileTransferCard> fileCards = new Dictionary<string, FileTransferCard>();

        // ── Folder protection ────────────────────────────────
        readonly HashSet<string> auditedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> recordedAudits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> failedAudits = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string FolderAuditStatus { get; set; } = "Для уведомлений о попытках записи Windows запросит разрешение.";

        // ── Resource limits ───────────────────────────────────
        string resourceState = "";
        readonly TextBlock limitIndicator = Look.Label("", 12, Look.Muted, false);

        // ── In-game overlay ───────────────────────────────────
        OverlaySettings overlaySettings = new OverlaySettings(100, 100, 0, 100, "classic");
        ThermalAlarm thermalAlarm = new ThermalAlarm();
        ThermalAlarm thermalTestAlarm = new ThermalAlarm();
        Dictionary<string, object> resources = new Dictionary<string, object>();
        bool gameHeatEnabled = !File.Exists(GameMuteFile);
        Task cpuStateDelivery = Task.CompletedTask;
        string cpuSensorStatus = "Показания температуры CPU пока недоступны. Можно включить локальное считывание.";
        readonly DispatcherTimer hudDeadline = new DispatcherTimer(DispatcherPriority.Background);
        readonly DispatcherTimer cpuLiveDeadline = new DispatcherTimer();
        /// <summary>
        /// A value of -1 means no frame or revision has arrived yet. While overlayRevision stays
        /// negative, SyncPowerTimer takes the overlay settings from the status replies.
        /// </summary>
        long lastOverlayFrame = -1, overlayRevision = -1;
        readonly DispatcherTimer sampleHold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        readonly Queue<LocalEdit> overlayEdits = new Queue<LocalEdit>();

        // ── Software center ───────────────────────────────────
        string supportDraft = "";
        readonly List<string> softwareSelection = new List<string>();
        List<Dictionary<string, object>> softwareCatalog = new List<Dictionary<string, object>>();
        List<Dictionary<string, object>> softwareJobs = new List<Dictionary<string, object>>();

        // ── Zapret TCP ────────────────────────────────────────
        readonly Stopwatch telegramProbe = new Stopwatch();
        readonly DispatcherTimer vpnWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        Dictionary<string, object> zapretFrame = new Dictionary<string, object>();
        string zapretStatus = "Ожидает запуска", zapretDetails = "", zapretUpdate = "";
        /// <summary>
        /// DateTime.MaxValue means no reconnect is scheduled.
        /// </summary>
        DateTime reconnectAt = DateTime.MaxValue;
        int reconnectMinutes = 1;
        readonly List<Plot> metricPlots = new List<Plot>();

        public Dashboard()
        {
            Title = "VM monitoring";
            // Each size is clamped to the work area. On a 1024×700 work area, Width becomes 1024,
            // Height 700, MinWidth 780 and MinHeight 585.
            var area = SystemParameters.WorkArea;
            Width = Math.Min(1140, area.Width);
            Height = Math.Min(790, area.Height);
            MinWidth = Math.Min(780, area.Width);
            MinHeight = Math.Min(585, area.Height);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = Aureolin.Sans;
            Foreground = Look.Brush(Look.Paper);
            UseLayoutRounding = true;
            Background = Look.Brush(Look.Base);
            Look.DarkFrame(this);
            // The close button hides the window instead of closing it. The close only goes through
            // once finished is set or the window is already hidden.
            Closing += (s, e) =>
            {
                if (finished || !IsVisible) return;
                e.Cancel = true;
                // Without consent there is no background session to keep, so the app quits.
                // BeginInvoke runs Quit after this handler has returned.
                if (HasConsent) Hide();
                else Dispatcher.BeginInvoke((Action)Quit);
            };
            // Sets finished so the Closing handler lets the window close during a Windows logoff
            // or shutdown instead of cancelling it.
            Application.Current.SessionEnding += (s, e) => { finished = true; };
            tick.Tick += async (s, e) => await Tick();
            cpuLiveDeadline.Tick += (s, e) => PaintLiveCpu();
            IsVisibleChanged += (s, e) => VisibilityChanged();
            StateChanged += (s, e) => VisibilityChanged();
        }

        void VisibilityChanged()
        {
            // Slows polling while the window is hidden or minimized. When it becomes visible
            // again, the code below clears the deadlines and runs a Tick at once, so the data on
            // screen is fresh.
            tick.Interval = TimeSpan.FromSeconds(DashboardVisible ? 1 : 3);
            if (!DashboardVisible || !running || finished) return;
            nextStatus = DateTime.MinValue;
            // History is reloaded right away only if none is cached; otherwise the normal history
            // deadline applies.
            if (history.Count == 0) nextHistory = DateTime.MinValue;
            Tick();
        }

        bool DashboardVisible { get { return IsVisible && WindowState != WindowState.Minimized; } }

        // ── Consent ───────────────────────────────────────────
        static string Agreement { get { return Path.Combine(Data.DirectoryPath, "agreement-v2.accepted"); } }
        static bool HasConsent { get { return File.Exists(Agreement); } }
        static string PairIntroFile { get { return Path.Combine(Data.DirectoryPath, "pair-intro.done"); } }
        const string Conditions = "VM Monitor показывает загрузку, температуру и другие показатели этого компьютера и позволяет привязанному телефону просматривать их и выполнять разрешённые владельцем действия. Программа предоставляется «как есть»: владелец компьютера сам решает, какие ограничения, передачи файлов и удалённые действия разрешать, и отвечает за их последствия. Разрешения можно отозвать в любой момент в настройках, а программу можно удалить вместе с её данными.";

        /// <summary>
        /// Ends the pairing intro for good: the flag file is written so later starts open on the
        /// Overview, and a failed write only costs showing the intro again next time.
        /// </summary>
        void CompleteIntro()
        {
            pairIntro = false;
            try { Directory.CreateDirectory(Data.DirectoryPath); File.WriteAllText(PairIntroFile, DateTimeOffset.UtcNow.ToString("O")); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            if (withoutPhone != null) withoutPhone.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Empty until a status reply has said whether the agent reaches the server.
        /// </summary>
        string RelayCaption() { return !status.ContainsKey("online") ? "" : Data.B(status, "online") ? "Сервер на связи" : "Ожидание соединения с сервером…"; }

        // ── JSON helpers ──────────────────────────────────────
        /// <summary>
        /// The nested object under key, or null when the map is null or the value is missing or
        /// is not an object.
        /// </summary>
        static Dictionary<string, object> Map(Dictionary<string, object> map, string key) { return map != null && map.TryGetValue(key, out object value) ? value as Dictionary<string, object> : null; }
        /// <summary>
        /// The JSON array under key, or null when it is missing or is not an array.
        /// </summary>
        static System.Collections.IList ArrayOf(Dictionary<string, object> map, string key) { return map != null && map.TryGetValue(key, out object value) ? value as System.Collections.IList : null; }

        // ── Native ────────────────────────────────────────────
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int AssocQueryString(uint flags, uint kind, string association, string extra, System.Text.StringBuilder result, ref uint length);

        // ── Entry ─────────────────────────────────────────────
        public void Initialize()
        {
            // Keeps the launcher's last update-check message so it can be shown later.
            if (LauncherClient.Enabled) updateStatus = LauncherClient.LastCheckMessage();
            if (HasConsent) Launch();
            else Terms();
        }

        void Launch()
        {
            // The shell is built and the startup update check started only once, so calling Launch
            // again only restarts the agent side without duplicating the UI.
            if (!initialized)
            {
                initialized = true;
                BuildShell();
                Navigate(pairIntro ? 1 : 0);
                _ = CheckUpdate(true);
            }
            try
            {
                agent.Start();
                running = true;
                StartOverlayEvents();
                StartZapret();
                // Deadlines set to MinValue make the first Tick fetch status and history
                // immediately.
                nextStatus = nextHistory = DateTime.MinValue;
                tick.Interval = TimeSpan.FromSeconds(DashboardVisible ? 1 : 3);
                tick.Start();
                RefreshLiveCpu();
                Warn("");
            }
            catch (Exception ex)
            {
                // With running set to false, Tick returns at once, so a failed start does not keep
                // polling.
                running = false;
                Warn(ex.Message);
                agentState.Text = "Агент остановлен";
            }
        }

        // ── Layout ────────────────────────────────────────────
        void BuildShell()
        {
            Content = layout;
            layout.Background = Look.Brush(Look.Base);
            // The layout has two rows: an auto-height header that spans both columns, and a body
            // split into a 184-pixel sidebar and a content area that takes the remaining width.
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(184) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var header = new DockPanel();
            agentState.VerticalAlignment = VerticalAlignment.Center;
            agentState.FontFamily = Aureolin.Mono;
            // The caption is docked right and added before the wordmark, because a DockPanel's
            // last child fills the remaining space.
            DockPanel.SetDock(agentState, Dock.Right);
            header.Children.Add(agentState);
            header.Children.Add(Aureolin.Wordmark("VM monitoring"));
            var headerBar = new Border { Child = header, Padding = new Thickness(22, 14, 26, 14), Background = Look.Brush(Aureolin.Surface), BorderBrush = Look.Brush(Aureolin.Line), BorderThickness = new Thickness(0, 0, 0, 1) };
            Grid.SetColumnSpan(headerBar, 2);
            layout.Children.Add(headerBar);

            var sideGrid = new Grid();
            sideGrid.RowDefinitions.Add(new RowDefinition());
            sideGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            nav.Margin = new Thickness(12, 20, 12, 0);
            sideGrid.Children.Add(nav);
            for (int i = 0; i < labels.Length; i++)
            {
                // Copies the loop index so each button's lambda navigates to its own section
                // rather than to the final value of i.
                int id = i;
                var b = Look.Button(labels[i], () => Navigate(id), false);
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(new TextBlock { Text = glyphs[i], FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 11, 0) });
                inner.Children.Add(new TextBlock { Text = labels[i], FontSize = 14, FontWeight = FontWeights.SemiBold });
                b.Content = inner;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                b.Padding = new Thickness(12, 11, 10, 11);
                b.Margin = new Thickness(0, 0, 0, 5);
                navButtons.Add(b);
            }
            // Only these sections appear in the sidebar, in this order. Sections 2, 3 and 5 still
            // get buttons in navButtons but are reached from Settings.
            foreach (int i in new[] { 0, 1, 6, 8, 9, 7, 4 }) nav.Children.Add(navButtons[i]);

            var footer = new StackPanel();
            footer.Children.Add(Look.Label("Этот компьютер", 12, Look.Muted, false));
            var name = Look.Label(Data.L(hardware, "host", Environment.MachineName), 14, Look.Paper, true);
            name.Margin = new Thickness(0, 4, 0, 0);
            footer.Children.Add(name);
            control.Margin = new Thickness(0, 8, 0, 0);
            footer.Children.Add(control);
            footer.Children.Add(limitIndicator);
            // Ends the pairing intro and opens the Overview. The button is shown only while
            // pairIntro is true.
            withoutPhone = Look.Button("Без телефона", () => { CompleteIntro(); Navigate(0); }, false);
            withoutPhone.HorizontalAlignment = HorizontalAlignment.Left;
            withoutPhone.Visibility = pairIntro ? Visibility.Visible : Visibility.Collapsed;
            footer.Children.Add(withoutPhone);
            var footerBar = new Border { Child = footer, Margin = new Thickness(18, 0, 18, 0), Padding = new Thickness(2, 14, 2, 20), BorderBrush = Look.Brush(Aureolin.Line), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(footerBar, 1);
            sideGrid.Children.Add(footerBar);
            var sideBar = new Border { Child = sideGrid, Background = Look.Brush("#151613"), BorderBrush = Look.Brush(Aureolin.Line), BorderThickness = new Thickness(0, 0, 1, 0) };
            Grid.SetRow(sideBar, 1);
            layout.Children.Add(sideBar);

            var right = new DockPanel { Margin = new Thickness(26, 20, 22, 12) };
            feedbackBar.Child = feedback;
            // The feedback bar is docked at the top and the scroll viewer is added last, so it
            // fills the rest of the content area.
            DockPanel.SetDock(feedbackBar, Dock.Top);
            right.Children.Add(feedbackBar);
            scroll.Content = page;
            right.Children.Add(scroll);
            Grid.SetColumn(right, 1);
            Grid.SetRow(right, 1);
            layout.Children.Add(right);
        }

        // ── Navigation ────────────────────────────────────────
        void Navigate(int id)
        {
            tab = id;
            // Every visit rebuilds the page from scratch, so section builders must not assume that
            // any earlier controls survive.
            page.Children.Clear();
            scroll.ScrollToTop();
            Warn("");
            for (int i = 0; i < navButtons.Count; i++)
            {
                // The sub-pages 2, 3 and 5 highlight the Settings button (4). For example, opening
                // Support (3) marks Settings as the current section.
                int visible = id == 2 || id == 3 || id == 5 ? 4 : id;
                bool on = i == visible;
                var b = navButtons[i];
                b.Background = on ? Look.Brush(Aureolin.Selected) : Brushes.Transparent;
                b.BorderBrush = on ? Look.Brush(Aureolin.SelectedEdge) : Brushes.Transparent;
                b.Foreground = Look.Brush(on ? Look.Accent : Look.Muted);
                AutomationProperties.SetItemStatus(b, on ? "Текущий раздел" : "");
            }
            // These sub-pages get a back button that returns to Settings.
            if (id == 2 || id == 3 || id == 5)
            {
                var back = Look.Button("←  Настройки", () => Navigate(4), false);
                back.HorizontalAlignment = HorizontalAlignment.Left;
                page.Children.Add(back);
            }
            var title = Look.Label(labels[id], 34, Look.Paper, true);
            title.Margin = new Thickness(0, 0, 0, 16);
            // The Overview title shares its row with the relay caption, which RefreshStatus
            // updates later while tab 0 is open.
            if (id == 0)
            {
                var head = new DockPanel();
                relayState = Look.Label(RelayCaption(), 12, Look.Muted, false);
                relayState.VerticalAlignment = VerticalAlignment.Center;
                relayState.Margin = new Thickness(12, 0, 0, 12);
                DockPanel.SetDock(relayState, Dock.Right);
                head.Children.Add(relayState);
                head.Children.Add(title);
                page.Children.Add(head);
            }
            else page.Children.Add(title);

            switch (id)
            {
                case 0: Overview(); RefreshLiveCpu(); break;
                case 1: Devices(); break;
                case 2: Audit(); break;
                case 3: Support(); break;
                case 5: ResourceLimits(); break;
                case 6: Files(); break;
                case 7: OverlayPage(); break;
                case 8: FolderPage(); break;
                case 9: SoftwarePage(); break;
                // The default case covers Settings (4).
                default: Settings(); break;
            }
            Look.Enter(page);
        }

        // ── Reusable UI helpers ──────────────────────────────
        void Warn(string text)
        {
            feedback.Text = text;
            feedbackBar.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        Button AsyncButton(string text, Func<Task> action, bool selected = false)
        {
            // The button is declared before the lambda so the lambda can disable it. A click while
            // the action is running is ignored, any exception is shown in the feedback bar, and
            // the finally block always re-enables the button.
            Button b = null;
            b = Look.Button(text, async () =>
            {
                if (!b.IsEnabled) return;
                b.IsEnabled = false;
                try { await action(); }
                catch (Exception ex) { Warn(ex.Message); }
                finally { b.IsEnabled = true; }
            }, selected);
            return b;
        }

        static StackPanel Column() { return new StackPanel(); }
        static WrapPanel Row() { return new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; }
        static void Heading(Panel p, string text, string detail = null)
        {
            p.Children.Add(Look.Label(text, 19, Look.Paper, true));
            if (detail != null) p.Children.Add(new TextBlock { Text = detail, FontSize = 13, Foreground = Look.Brush(Look.Muted), Margin = new Thickness(0, 5, 0, 10) });
        }

        internal async Task StopControl()
        {
            // Asks the agent to turn remote control off. If that fails and the window is hidden, a
            // notification also shows the error. Status and limits are refreshed whether or not
            // the request succeeded.
            if (!running) return;
            try { await agent.Request("control", new { enabled = false }); }
            catch (Exception ex)
            {
                Warn(ex.Message);
                if (!IsVisible) Shell.Notify("VM monitoring · проверьте ограничения", ex.Message);
            }
            try { await RefreshStatus(); await FetchLimits(true); }
            catch (Exception ex) { Warn(ex.Message); }
        }

        static bool Confirm(Window owner, string text, string title)
        {
            // No is the default button, so pressing Enter does not confirm.
            return MessageBox.Show(owner, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        // ── Status polling ───────────────────────────────────
        async Task Tick()
        {
            if (finished || !running) return;
            RefreshLiveCpu();
            PollFolderAudit();
            DateTime now = DateTime.UtcNow;
            // While the window is visible, the open section gets a refresh on every tick, each on
            // its own deadline or busy flag.
            if (tab == 6 && DashboardVisible && !readingFiles) RefreshFiles(false);
            if (tab == 8 && DashboardVisible && now >= nextFolderRead) RefreshFolderPage();
            if (tab == 9 && DashboardVisible && now >= nextSoftwareRead) RefreshSoftware();
            if (tab == 1 && DashboardVisible) UpdateCountdown();
            // Tick is awaited from an async handler, so ticks can overlap. The polling flag keeps
            // a second status request from starting while one is still in flight.
            if (!polling && now >= nextStatus)
            {
                polling = true;
                // The next status poll comes after 1 second when the window is visible and either
                // a pairing offer has not yet expired or Devices is open; otherwise it comes after
                // 3 seconds. For example, with expires_at 100 seconds ahead and the window
                // visible, the next poll is 1 second away.
                nextStatus = now.AddSeconds(DashboardVisible && (Data.N(pair, "expires_at", 0) > DateTimeOffset.UtcNow.ToUnixTimeSeconds() || tab == 1) ? 1 : 3);
                // While hidden, only the lighter tray-status request is made.
                try { await RefreshStatus(trayOnly: !DashboardVisible); }
                catch (Exception ex)
                {
                    agentState.Text = "Агент недоступен";
                    // The error is remembered so that RefreshStatus can clear this exact message
                    // after the next successful poll.
                    lastPollError = ex.Message;
                    if (IsVisible) Warn(lastPollError);
                }
                finally { polling = false; }
            }
            if (tab == 0 && DashboardVisible && !historyBusy && now >= nextHistory) await RefreshHistory();
            if (tab == 3 && DashboardVisible && now >= nextSupport)
            {
                // Support is refreshed at most every 15 seconds, and limits every 6 seconds on
                // their own section or every 20 seconds elsewhere.
                nextSupport = now.AddSeconds(15);
                await RefreshSupport();
            }
            if (DashboardVisible && now >= nextLimits && !loadingLimits)
            {
                nextLimits = now.AddSeconds(tab == 5 ? 6 : 20);
                await FetchLimits(false);
            }
        }

        async Task RefreshStatus(bool trayOnly = false)
        {
            // Each call takes a new sequence number. A reply is dropped if a newer call started
            // meanwhile: if call 4 is still waiting when call 5 starts, call 4's result is
            // ignored.
            int refresh = ++statusRequest;
            if (trayOnly)
            {
                var tray = await agent.Request("tray-status");
                if (finished || refresh != statusRequest) return;
                SyncLive(tray);
                SyncPowerTimer(tray);
                AnnounceLocate(tray);
                // The tray shows a pending request only if its id has not already been decided.
                RefreshTray(Data.B(tray, "control_enabled"), Data.Rows(tray, "pending").Any(p => !decidedRequests.Contains(Data.L(p, "id", ""))));
                // If the window became visible while the tray request was in flight, the code goes
                // on to fetch full status.
                if (!DashboardVisible) return;
            }
            var current = await agent.Request("status");
            if (finished || refresh != statusRequest) return;
            if (decidedRequests.Count > 0)
                current["pending"] = Data.Rows(current, "pending").Where(p => !decidedRequests.Contains(Data.L(p, "id", Data.L(p, "request_id", "")))).ToArray();
            status = current;
            SyncLive(current);
            if (tab == 6) UpdateFileRecipients();
            SyncPowerTimer(current);
            AnnounceLocate(current);
            agentState.Text = "Агент на связи   ·   " + DateTime.Now.ToString("HH:mm:ss");
            if (feedback.Text == lastPollError) Warn("");
            lastPollError = null;

            // This check runs once, on the first visible status that includes devices. If the
            // intro is still showing but a phone is already paired, the intro is finished and the
            // Overview opens.
            if (!checkedInitialPair && IsVisible && status.ContainsKey("devices"))
            {
                checkedInitialPair = true;
                if (pairIntro && Data.Rows(status, "devices").Count > 0)
                {
                    CompleteIntro();
                    Navigate(0);
                }
            }

            // ── Attention ─────────────────────────────────────
            var pendingRows = Data.Rows(status, "pending");
            announcedRequests.IntersectWith(pendingRows.Select(p => Data.L(p, "id", "")));
            foreach (var request in pendingRows)
            {
                string requestId = Data.L(request, "id", "");
                // A new request is announced only while the window is enabled. The dashboard then
                // switches to Devices, and a notification appears only if the window is visible
                // but not in focus.
                if (!announcedRequests.Contains(requestId) && IsEnabled)
                {
                    announcedRequests.Add(requestId);
                    if (tab != 1) Navigate(1);
                    if (DashboardVisible && !IsActive)
                        Shell.Notify("Запрос на привязку телефона", Data.L(request, "name", "Телефон") + " · сверьте отпечаток ключа.");
                    scroll.ScrollToTop();
                }
            }

            bool enabled = Data.B(status, "control_enabled");
            string active = Data.L(status, "active_device", "");
            control.Text = enabled ? (active != "" ? "Управляет " + active : "Управление разрешено") : "Управление выключено";
            control.Foreground = Look.Brush(enabled ? Look.Gold : Look.Muted);
            RefreshTray(enabled, pendingRows.Count > 0);
            string revision = Data.L(status, "history_revision", "");
            // The first revision is only recorded. A later change clears the cached history and
            // forces it to be reloaded.
            if (historyRevision != "" && revision != historyRevision) { history.Clear(); nextHistory = DateTime.MinValue; }
            historyRevision = revision;
            if (tab == 0 && relayState != null) relayState.Text = RelayCaption();

            if (tab == 1)
            {
                // Devices is redrawn only when the pending list or the device list changes, so
                // polling does not rebuild the page every second.
                string fingerprint = Data.Serialize(Data.Rows(status, "pending")) + Data.Serialize(Data.Rows(status, "devices"));
                if (fingerprint != deviceFingerprint)
                {
                    deviceFingerprint = fingerprint;
                    DrawDevices();
                }
            }
            if (tab == 2)
            {
                string fingerprint = Data.Serialize(Data.Rows(status, "audit"));
                if (fingerprint != auditFingerprint)
                {
                    auditFingerprint = fingerprint;
                    DrawAudit();
                }
            }
            // archivePath is non-null only once the Settings page has built it.
            if (tab == 4 && archivePath != null)
            {
                archivePath.Text = ArchiveDescription(status);
                ControlCaption();
            }
        }

        void AnnounceLocate(Dictionary<string, object> current)
        {
            // Only a dictionary stored under "last_locate" is handled.
            if (!current.TryGetValue("last_locate", out var value) || !(value is Dictionary<string, object> locate)) return;
            string key = Data.L(locate, "ts", "");
            if (key == seenActionKey) return;
            seenActionKey = key;
            // The entry is marked as seen before the age check, so a stale entry is skipped for
            // good. An entry more than 15 seconds from the local clock, in either direction, is
            // never announced; one 20 seconds old is dropped.
            if (Math.Abs((DateTime.Now - Data.LocalTime(Data.N(locate, "ts", 0))).TotalSeconds) >= 15) return;
            string device = Data.L(locate, "device", "Телефон");
            Shell.Notify("VM monitoring · Найти компьютер", device + " запросил сигнал.");
            if (DashboardVisible) Warn("Сигнал поиска от " + device + ".");
        }

        void SyncPowerTimer(Dictionary<string, object> current)
        {
            // Besides the shutdown timer, this also updates overlay monitors, overlay settings,
            // the picker and activity, and it finishes by re-rendering the overlay.
            if (current.ContainsKey("overlay_monitors")) overlayMonitors = Data.Rows(current, "overlay_monitors");
            // Overlay settings come from status only until an overlay revision has arrived, and
            // only while no local edit is in progress. A null result from Read keeps the current
            // settings.
            if (overlayRevision < 0 && !LocallyEditing) overlaySettings = OverlaySettings.Read(current) ?? overlaySettings;
            SyncPicker();
            ReadActivity(current);
            if (current.TryGetValue("power_timer", out var value))
            {
                var timer = value as Dictionary<string, object>;
                string id = timer != null ? Data.L(timer, "id", "") : null;
                double deadline = timer != null ? Data.N(timer, "deadline", 0) : 0;
                // If the timer id changes while a timer is active, the sample preview and its hold
                // timer are reset.
                if (activeTimer != null && id != PowerTimerId)
                {
                    showSample = false;
                    holdSample = false;
                    sampleHold.Stop();
                }
                // A timer counts only if it is a shutdown with a 32-character hex id and a
                // deadline in the future that is no later than the upper bound here.
                bool valid = (timer != null ? Data.L(timer, "action", "") : null) == "shutdown"
                    && id?.Length == 32
                    && id.All(Uri.IsHexDigit)
                    && deadline > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    && deadline <= 253402300799;
                // An invalid timer clears activeTimer. If the reply has no "power_timer" key at
                // all, the current timer is left as it is.
                activeTimer = valid ? timer : null;
            }
            RenderOverlay();
        }
    }
}
