/*
 * Builds the pairing, device, remote-screen, process-history and audit parts of the dashboard
 * window from the shared status dictionary. Devices creates the pairing controls that ShowPair,
 * SizePair and DrawDevices fill, and those methods return early until it has run. UpdateCountdown
 * runs repeatedly: it drops an expired invitation, may call NewPair for a fresh one, then redraws
 * through ShowPair. Approve, deny, revoke and terminate actions all post to the agent, update
 * local state such as linkedPhone, pair and the pending list, and then call RefreshStatus.
 * SyncLive keeps one floating window that matches the live_desktop entry of the status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VMMonitor {
internal sealed partial class Dashboard : Window
{
    // ── Remote screen ─────────────────────────────────────
    /// <summary>
    /// The floating consent window for status.live_desktop, with the id and active flag it was
    /// built for; SyncLive rebuilds it when either changes.
    /// </summary>
    Window liveWindow;
    string liveId;
    bool liveActive;
    PeerAssistWindow peerAssist;

    // ── Devices ───────────────────────────────────────────
    TextBlock pairHeading, pairGuide, pairStage, code, remaining;
    Grid pairingGrid;
    PairingTile qr;
    StackPanel pairingInfo, pairRequests, deviceList, auditList;
    Button issuePair, releasePair, controlToggle;
    /// <summary>
    /// True while NewPair waits for the agent, so the countdown does not request a second code.
    /// </summary>
    bool rotating;
    /// <summary>
    /// UTC times: the approved phone's name is shown until linkedNoticeUntil, and no new code is
    /// requested automatically before nextInvite.
    /// </summary>
    DateTime linkedNoticeUntil, nextInvite;

    /// <summary>
    /// Returns null when kind is null. Otherwise it returns an empty column and rebuilds it on
    /// every chart selection. The handler is assigned rather than added, so a second call for the
    /// same plot replaces the first panel's handler.
    /// </summary>
    StackPanel HistoryProcesses(Plot plot, string kind)
    {
        if (kind == null) return null;
        var panel = Column();
        plot.SelectionChanged = (sample) =>
        {
            // Reads the rows for this kind from sample.details.processes.
            var list = ArrayOf(Map(Map(Map(sample, "details"), "processes"), kind), "rows");
            // The serialized list is stored in panel.Tag so that selecting a point with identical
            // rows leaves the existing buttons and their pending state alone.
            string fingerprint = list == null ? "" : Data.Serialize(list);
            // Tag starts as null, so the first selection always rebuilds, even when it yields an
            // empty fingerprint.
            if ((string)panel.Tag == fingerprint) return;
            panel.Tag = fingerprint;
            panel.Children.Clear();
            // An empty or missing list leaves the panel blank, with no heading.
            if (list == null || list.Count == 0) return;
            panel.Children.Add(Look.Label("Процессы в выбранной точке", 13, Look.Muted, false));
            foreach (object item in list)
            {
                // Row layout used here: [0] name, [1] percent, [3] pid, [4] start marker. Rows
                // with fewer than two cells are skipped.
                var row = item as System.Collections.IList;
                if (row == null || row.Count < 2) continue;
                string itemName = row[0] as string;
                string itemText = itemName + " · " + row[1] + " %";
                int itemId; string itemStart;
                // A row becomes a button only when it has five cells, a positive numeric pid and a
                // string start. For example, ["svc", 4.2] becomes the plain label "svc · 4.2 %".
                if (row.Count < 5 || !int.TryParse(row[3] == null ? "" : row[3].ToString(), out itemId) || itemId <= 0 || (itemStart = row[4] as string) == null)
                {
                    panel.Children.Add(Look.Label(itemText, 13, Look.Paper, false));
                    continue;
                }
                // Назначение кнопки фиксируется этой строкой.
                var button = new Button();
                // For example, "svc · 4.2 % · PID 812".
                button.Content = itemText + " · PID " + itemId;
                button.MinHeight = 32;
                button.Margin = new Thickness(0, 2, 0, 2);
                button.ToolTip = "Открыть действие для этого процесса";
                button.Click += async (s, e) =>
                {
                    // The dialog is owned by the button's window and falls back to the dashboard
                    // when the button is detached.
                    if (!Confirm(Window.GetWindow(button) ?? this,
                        "Завершить " + itemName + " (PID " + itemId + ")? Несохранённые изменения могут быть потеряны.",
                        "Ликвидировать приложение")) return;
                    // Disabled while the request is in flight so it cannot be sent twice.
                    button.IsEnabled = false;
                    try
                    {
                        // The start marker and name go with the pid. The request is cancelled
                        // through stop.Token.
                        var reply = await agent.Request("history/terminate", new
                        {
                            pid = itemId, start = itemStart, name = itemName
                        }, false, stop.Token);
                        // A reply that does not echo the same start and pid is ignored, as is one
                        // arriving after the panel was rebuilt and the button unloaded.
                        if (Data.L(reply, "start", "") != itemStart || Data.N(reply, "pid", double.NaN) != itemId || !button.IsLoaded) return;
                        // Only the state "terminated" counts as done. Any other state is reported
                        // as a sent request.
                        if (Data.L(reply, "state", "") == "terminated")
                        {
                            // The scatter effect is skipped when Windows client-area animation is
                            // turned off.
                            if (SystemParameters.ClientAreaAnimation) ScatterProcess(button);
                            button.Content = itemName + " · процесс завершён";
                        }
                        else button.Content = itemName + " · запрос отправлен";
                    }
                    catch (Exception error)
                    {
                        // Errors are shown and the button re-enabled only while the dashboard is
                        // still running and the button is still on screen, so the user can retry.
                        if (!finished && button.IsLoaded)
                        {
                            button.IsEnabled = true;
                            MessageBox.Show(Window.GetWindow(button) ?? this, error.Message, "Завершение процесса");
                        }
                    }
                };
                panel.Children.Add(button);
            }
        };
        return panel;
    }


    /// <summary>
    /// Plays OverlayBreakup over the button in a transparent popup that ignores the mouse. The
    /// popup closes itself through the callback it hands to the overlay.
    /// </summary>
    static void ScatterProcess(Button button)
    {
        Popup popup = new Popup();
        popup.PlacementTarget = button;
        popup.Placement = PlacementMode.Relative;
        // The overlay is 320 px larger than the button in each direction, and the -160 offsets
        // centre it, leaving 160 px of room on every side.
        popup.HorizontalOffset = -OverlayBreakup.MarginSpace;
        popup.VerticalOffset = -OverlayBreakup.MarginSpace;
        popup.AllowsTransparency = true;
        popup.IsHitTestVisible = false;
        OverlayBreakup breakup = new OverlayBreakup(button, 50, 50, () => popup.IsOpen = false);
        breakup.Width = button.ActualWidth + 2 * OverlayBreakup.MarginSpace;
        breakup.Height = button.ActualHeight + 2 * OverlayBreakup.MarginSpace;
        popup.Child = breakup;
        popup.IsOpen = true;
        breakup.Start();
    }

    /// <summary>
    /// The fields are cleared before Close, so the window's Closing handler sees window !=
    /// liveWindow and lets the close finish without sending another request.
    /// </summary>
    void CloseLiveWindow()
    {
        Window old = liveWindow; liveWindow = null; liveId = null;
        if (old != null) old.Close();
    }

    /// <summary>
    /// Matches the floating window to status.live_desktop. A missing or empty id closes it. The
    /// same id in the same active state keeps it. Any change rebuilds it.
    /// </summary>
    void SyncLive(Dictionary<string, object> state)
    {
        object value; state.TryGetValue("live_desktop", out value);
        var live = value as Dictionary<string, object>;
        string id = Data.L(live, "id", ""); bool active = Data.B(live, "active");
        if (string.IsNullOrEmpty(id)) { CloseLiveWindow(); return; }
        if (id == liveId && active == liveActive) return;
        // A pending request that turns into an active session has the same id but a new active
        // flag, so its window is replaced.
        CloseLiveWindow(); liveId = id; liveActive = active;
        StackPanel panel = new StackPanel { Margin = new Thickness(18) };
        liveWindow = new Window
        {
            Title = "VM Monitor · Удалённый экран", Content = panel, SizeToContent = SizeToContent.Height,
            Width = 380, ResizeMode = ResizeMode.NoResize, Topmost = true,
            WindowStartupLocation = WindowStartupLocation.Manual, Background = Look.Brush(Look.Base),
            FontFamily = Aureolin.Sans,
            // Запрос не должен отбирать фокус.
            ShowActivated = active
        };
        // Places the window at the top right of the work area, kept at or right of 0. For example,
        // Right 1920 gives Left = 1920 − 380 − 15 = 1525.
        liveWindow.Left = Math.Max(0, SystemParameters.WorkArea.Right - liveWindow.Width - 15);
        liveWindow.Top = SystemParameters.WorkArea.Top + 16;
        // The closures below capture this local, so they still refer to this window after
        // liveWindow points elsewhere.
        Window window = liveWindow;
        Look.DarkFrame(window);
        panel.Children.Add(Look.Label(active ? "Удалённое управление активно" : "Разрешить доступ к экрану?", 18, Look.Paper, true));
        TextBlock message = Look.Label(Data.L(live, "name", "") + (active
            ? " · сеанс открыт"
            : " получит доступ к экрану, мыши и клавиатуре без повторных запросов до отвязки телефона."), 13, Look.Muted, false);
        message.TextWrapping = TextWrapping.Wrap; panel.Children.Add(message);
        WrapPanel row = Row();
        // Shown only for a pending request. It enables access with remember and then refreshes the
        // status.
        if (!active) row.Children.Add(AsyncButton("Доверять телефону", async () =>
        {
            await agent.Request("live/" + id, new { enabled = true, remember = true }, false, CancellationToken.None);
            await RefreshStatus(!DashboardVisible);
        }, false));
        // The same button ends an active session or declines a request. Both send enabled=false
        // and close the window locally.
        row.Children.Add(AsyncButton(active ? "Завершить сеанс" : "Отклонить", async () =>
        {
            await agent.Request("live/" + id, new { enabled = false }, false, CancellationToken.None);
            CloseLiveWindow();
        }, false));
        panel.Children.Add(row);
        // Крестик закрывает сеанс/запрос, а не только окно.
        window.Closing += async (s, e) =>
        {
            // Stale windows and closes during shutdown proceed normally.
            if (window != liveWindow || finished) return;
            // The close is cancelled until the agent accepts enabled=false. CloseLiveWindow then
            // clears liveWindow, so the repeated Closing passes. On failure the window stays open
            // and shows the error.
            e.Cancel = true;
            try { await agent.Request("live/" + id, new { enabled = false }, false, CancellationToken.None); CloseLiveWindow(); }
            catch (Exception error) { message.Text = error.Message; }
        };
        window.Show();
    }

    /// <summary>
    /// Builds the pairing tab and stores its controls in fields for the redraw methods. It ends
    /// with DrawDevices, which also calls ShowPair.
    /// </summary>
    private void Devices()
    {
        StackPanel panel = Column();
        pairHeading = Look.Label("Привязать телефон", 19, Look.Paper, true);
        pairHeading.Margin = new Thickness(0, 0, 0, 8);
        pairGuide = Look.Label("Откройте сканер в приложении или введите код вручную.", 13, Look.Muted, false);
        pairGuide.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(pairHeading); panel.Children.Add(pairGuide);
        // Two auto rows and an auto column for the QR tile, plus a star column for the info.
        // SizePair moves the info between cells.
        Grid pairing = new Grid(); pairingGrid = pairing;
        pairing.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pairing.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pairing.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pairing.ColumnDefinitions.Add(new ColumnDefinition());
        qr = new PairingTile { VerticalAlignment = VerticalAlignment.Top }; pairing.Children.Add(qr);
        StackPanel info = Column();
        pairingInfo = info;
        info.Margin = new Thickness(20, 0, 0, 0);
        info.VerticalAlignment = VerticalAlignment.Center;
        pairStage = Look.Label("", 15, Look.Paper, true);
        // Dots stand in until a valid six-character code exists.
        code = Look.Label("••• •••", 35, Look.Accent, true); code.FontFamily = Aureolin.Mono;
        remaining = Look.Label("", 13, Look.Muted, false);
        info.Children.Add(pairStage); info.Children.Add(code); info.Children.Add(remaining);
        issuePair = AsyncButton("Показать новый код", NewPair, true);
        issuePair.HorizontalAlignment = HorizontalAlignment.Left;
        issuePair.Margin = new Thickness(0, 12, 0, 0);
        info.Children.Add(issuePair);
        releasePair = AsyncButton("Отвязать телефон…", async () =>
        {
            // With exactly one device the button revokes it directly. With several it scrolls the
            // device list into view so the user can pick one.
            var existing = Data.Rows(status, "devices");
            if (existing.Count == 1) await RevokePhone(existing[0]);
            else if (deviceList != null) deviceList.BringIntoView();
        }, false);
        releasePair.HorizontalAlignment = HorizontalAlignment.Left;
        releasePair.Margin = new Thickness(0, 12, 0, 0);
        info.Children.Add(releasePair);
        Grid.SetColumn(info, 1);
        pairing.Children.Add(info);
        // Only width changes trigger a re-layout. The sender check ignores a grid that a later
        // Devices call has replaced.
        pairing.SizeChanged += (s, e) => { if (e.WidthChanged && pairingGrid == s) SizePair(); };
        panel.Children.Add(pairing);
        pairRequests = Column(); panel.Children.Add(pairRequests);
        page.Children.Add(Look.Box(panel, 20));
        page.Children.Add(Look.Button("Помощь с другого ПК", OpenPeerAssist, false));
        deviceList = Column(); page.Children.Add(deviceList);
        DrawDevices();
    }

    /// <summary>
    /// Keeps the button text and its automation name in step with control_enabled.
    /// </summary>
    void ControlCaption()
    {
        if (controlToggle == null) return;
        string label = Data.B(status, "control_enabled") ? "Остановить управление" : "Разрешить управление…";
        controlToggle.Content = label;
        AutomationProperties.SetName(controlToggle, label);
    }

    /// <summary>
    /// Turning control off calls StopControl with no prompt. Turning it on needs confirmation, then
    /// posts enabled=true and refreshes.
    /// </summary>
    async Task ToggleControl()
    {
        bool enable = !Data.B(status, "control_enabled");
        if (!enable) { await StopControl(); return; }
        if (!Confirm(this, "Разрешить привязанному телефону обмениваться файлами с этим ПК, " +
                "управлять громкостью, сигналом поиска и лимитами программ и видеокарт?", "Управление с телефона"))
            return;
        await agent.Request("control", new { enabled = enable }, false, CancellationToken.None);
        await RefreshStatus(false);
    }

    /// <summary>
    /// Does nothing while a request is in flight, while a phone is waiting, or while any device is
    /// linked. rotating is reset in finally, so a failed request does not block later ones.
    /// Exceptions reach the caller.
    /// </summary>
    async Task NewPair()
    {
        if (rotating || Data.Rows(status, "pending").Count > 0 || Data.Rows(status, "devices").Count > 0) return;
        rotating = true;
        try
        {
            var invitation = await agent.Request("pair", new { }, false, CancellationToken.None);
            // A new invitation replaces any post-approval notice.
            pair = invitation; linkedPhone = "";
            if (tab == 1) ShowPair();
        }
        finally { rotating = false; }
    }

    /// <summary>
    /// Picks one phase in priority order: verification (requests pending and nothing linked), then
    /// linked, then active (a valid code), then expired.
    /// </summary>
    void ShowPair()
    {
        if (qr == null || tab != 1) return;
        var requests = Data.Rows(status, "pending");
        var devices = Data.Rows(status, "devices");
        // The name of a just-approved phone counts as linked only until linkedNoticeUntil, five
        // seconds after DecidePair.
        if (DateTime.UtcNow >= linkedNoticeUntil) linkedPhone = "";
        bool linked = devices.Count > 0 || linkedPhone != "";
        string visiblePair = Data.L(pair, "code", ""); double expires = Data.N(pair, "expires_at", 0);
        // expires_at is in Unix seconds and the remainder is rounded up. For example, 1000 − 997.2
        // gives ceil(2.8) = 3.
        int seconds = (int)Math.Ceiling(expires - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        // Устаревшее приглашение не показывается.
        bool current = seconds > 0 && visiblePair.Length == 6;
        bool verifying = requests.Count > 0 && !linked;
        if (pairHeading != null) pairHeading.Text = verifying ? "Подтвердите сопряжение" : (linked ? "Этот компьютер" : "Привязать телефон");
        if (pairGuide != null) pairGuide.Visibility = verifying || linked ? Visibility.Collapsed : Visibility.Visible;
        PairingPhase phase = verifying ? PairingPhase.Verification : linked ? PairingPhase.Linked :
            current ? PairingPhase.Active : PairingPhase.Expired;
        // The QR receives the invitation URL only for a current, unlinked code. Otherwise it gets
        // null.
        qr.SetState(current && !linked ? Data.L(pair, "url", "") : null, phase);
        if (code != null)
        {
            // For example, "482913" is shown as "482 913". The text is compared first so the
            // Look.Enter animation runs only when the code changes.
            string visible = current ? visiblePair.Substring(0, 3) + " " + visiblePair.Substring(3) : "••• •••";
            if (code.Text != visible)
            {
                code.Text = visible;
                Look.Enter(code);
            }
            code.Visibility = verifying || phase == PairingPhase.Linked ? Visibility.Collapsed : Visibility.Visible;
        }
        if (issuePair != null) issuePair.Visibility = verifying || linked ? Visibility.Collapsed : Visibility.Visible;
        // The button stays disabled until a status containing a devices key has arrived.
        if (issuePair != null) issuePair.IsEnabled = status.ContainsKey("devices");
        if (releasePair != null)
        {
            releasePair.Visibility = devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            releasePair.Content = devices.Count > 1 ? "Выбрать устройство для отвязки" : "Отвязать телефон…";
            AutomationProperties.SetName(releasePair, (string)releasePair.Content);
        }
        if (pairStage != null) pairStage.Text = verifying ? "Проверка ключа телефона" : linked ? "Телефон привязан" : "Код для приложения";
        // The status line, in priority order: verification hint, several stored devices, linked
        // phone, countdown, fetching, online idle, offline.
        remaining.Text = verifying ? "Сверьте отпечаток на телефоне с тем, что показан ниже." :
            devices.Count > 1 ? "Сохранены прежние привязки. Чтобы подключить новый телефон, сначала отзовите доступ у прежних." :
            linked ? (devices.Count == 1 ? Data.L(devices[0], "name", "Телефон") + " · " + AccessTerm(devices[0]) :
                linkedPhone + " · ключ сохранён на этом ПК") :
            current ? "Действует ещё " + seconds + " с" :
            rotating ? "Получаем приглашение…" : Data.B(status, "online") ? "Одноразовый код действует минуту" : "Ожидание соединения с сервером…";
        SizePair();
    }

    /// <summary>
    /// Skips layout until the grid has a width. Any request, device or recent link shrinks the QR
    /// to 118 px.
    /// </summary>
    void SizePair()
    {
        double width = pairingGrid != null ? pairingGrid.ActualWidth : 0;
        if (width < 1) return;
        bool activeRequest = Data.Rows(status, "pending").Count > 0 || Data.Rows(status, "devices").Count > 0 || linkedPhone != "";
        bool stacked = !activeRequest && width < 555;
        // When not compact, the size is stacked below 555 px at 95% of the width, otherwise at
        // 50%, clamped to 160–360. For example, 500 px gives 475, clamped to 360, and 700 px gives
        // 350.
        double size = activeRequest ? 118 : Math.Max(160, Math.Min(360, Math.Floor(width * (stacked ? .95 : .50))));
        qr.Height = qr.Width = size;
        // Stacked layout: the QR spans both columns in row 0 and the info drops to row 1 across
        // both columns.
        Grid.SetColumnSpan(qr, stacked ? 2 : 1);
        Grid.SetRow(pairingInfo, stacked ? 1 : 0);
        Grid.SetColumn(pairingInfo, stacked ? 0 : 1);
        Grid.SetColumnSpan(pairingInfo, stacked ? 2 : 1);
        pairingInfo.Margin = stacked ? new Thickness(0, 12, 0, 0) : new Thickness(20, 0, 0, 0);
    }

    private void UpdateCountdown()
    {
        // An invitation whose expires_at has passed, compared in Unix seconds, is dropped so the
        // tab shows it as expired and a new one may be requested.
        if (pair.Count > 0 && Data.N(pair, "expires_at", 0) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) pair = new Dictionary<string, object>();
        // Открытая вкладка обновляет код сама.
        if (pair.Count == 0 && IsVisible && tab == 1 && !rotating && DateTime.UtcNow >= nextInvite && DateTime.UtcNow >= linkedNoticeUntil &&
            Data.B(status, "online") && status.ContainsKey("devices") && Data.Rows(status, "devices").Count == 0 && Data.Rows(status, "pending").Count == 0)
        {
            // Requests a new code only when the tab is open and visible, nothing is in flight, the
            // 10 s throttle and the link notice have passed, the agent is online, the device list
            // is known and empty, and no request is pending. nextInvite is set before the call, so
            // failures retry at most every 10 s.
            nextInvite = DateTime.UtcNow.AddSeconds(10);
            RequestVisibleInvite();
        }
        ShowPair();
    }

    /// <summary>
    /// async void wrapper so the timer path does not await. Errors are shown only if the pairing
    /// tab is still open and are otherwise dropped.
    /// </summary>
    async void RequestVisibleInvite()
    {
        try { await NewPair(); }
        catch (Exception error) { if (tab == 1) Warn(error.Message); }
    }

    /// <summary>
    /// Rebuilds every request card and the device list from scratch on each call, then refreshes
    /// the pairing panel.
    /// </summary>
    private void DrawDevices()
    {
        if (deviceList == null) return;
        deviceList.Children.Clear(); pairRequests.Children.Clear();
        var requests = Data.Rows(status, "pending");
        var devices = Data.Rows(status, "devices");
        // A request's id is taken from "id", falling back to "request_id", and escaped like the
        // rememberRequests keys below.
        HashSet<string> activeRequests = new HashSet<string>(requests.Select(p => Uri.EscapeDataString(Data.L(p, "id", Data.L(p, "request_id", "")))));
        // Local remember choices are pruned once their request is no longer pending. ToArray is
        // needed because the dictionary is changed while its keys are listed.
        foreach (string expired in rememberRequests.Keys.Where(id => !activeRequests.Contains(id)).ToArray()) rememberRequests.Remove(expired);
        foreach (var request in requests)
        {
            var card = Column();
            var nameText = Look.Label(Data.L(request, "name", "Телефон"), 17, Look.Paper, true);
            nameText.Margin = new Thickness(0, 0, 0, 8);
            card.Children.Add(nameText);
            card.Children.Add(Look.Label("Отпечаток ключа", 12, Look.Muted, false));
            string visibleFingerprint = Data.L(request, "fingerprint", "");
            var fingerprintText = Look.Label(FormatFingerprint(visibleFingerprint), 21, Look.Gold, true);
            fingerprintText.FontFamily = Aureolin.Mono;
            card.Children.Add(fingerprintText);
            // The escaped id serves as the key in rememberRequests and as the URL segment for
            // DecidePair.
            string requestIdText = Uri.EscapeDataString(Data.L(request, "id", Data.L(request, "request_id", "")));
            // A request with no remember key counts as willing to be remembered. An explicit false
            // disables and clears the checkbox.
            bool phoneRemembers = !request.ContainsKey("remember") || Data.B(request, "remember");
            // Снятие флажка хранится локально, чтобы повторная отрисовка не вернула доверие по умолчанию.
            bool localRemembers;
            var remember = new CheckBox
            {
                Content = "Запомнить устройство", IsEnabled = phoneRemembers, Foreground = Look.Brush(Look.Paper),
                IsChecked = phoneRemembers && (!rememberRequests.TryGetValue(requestIdText, out localRemembers) || localRemembers),
                FontSize = 14, Margin = new Thickness(0, 12, 0, 4)
            };
            var validity = Look.Label("", 12, Look.Muted, false);
            Action refreshValidity = () => validity.Text = remember.IsChecked == true
                ? "Действует 30 дней на удалённый экран, управление файлами и процессами. Сброс коннектора удалит привязку."
                : "Доступ этого сеанса закончится в 00:00.";
            refreshValidity();
            remember.Checked += (s, e) => refreshValidity();
            remember.Unchecked += (s, e) => refreshValidity();
            card.Children.Add(remember);
            card.Children.Add(validity);
            card.Children.Add(Look.Label("Привязанный телефон сможет открывать удалённый экран и управлять мышью без повторного запроса.", 12, Look.Muted, false));
            var explanation = Look.Label("Телефон получит доступ к графикам и управлению этим ПК. Он сможет просматривать процессы и завершать процессы пользователя, видеть файлы и папки на локальных дисках, копировать, переименовывать, удалять их и открывать расположение в Проводнике. Эти действия доступны при включённом управлении. Отозвать доступ можно здесь.", 13, Look.Muted, false);
            explanation.Margin = new Thickness(0, 6, 0, 0);
            card.Children.Add(explanation);
            var actions = Row();
            var accept = AsyncButton("Принять", async () =>
            {
                // The choice is recorded before the request, so the redraw triggered during or
                // after DecidePair keeps the checkbox as the user left it.
                rememberRequests[requestIdText] = remember.IsChecked == true;
                await DecidePair(requestIdText, Data.L(request, "name", "Телефон"),
                    visibleFingerprint, true, remember.IsChecked == true);
            }, true);
            // Accept is enabled only when no device is linked and the fingerprint is exactly 12
            // hex digits.
            accept.IsEnabled = devices.Count == 0 && visibleFingerprint.Length == 12 && visibleFingerprint.All(System.Uri.IsHexDigit);
            accept.Padding = new Thickness(21, 11, 21, 11);
            actions.Children.Add(accept);
            actions.Children.Add(AsyncButton("Отказаться", () => DecidePair(requestIdText, Data.L(request, "name", "Телефон"),
                visibleFingerprint, false, false), false));
            card.Children.Add(actions);
            var map = new PhoneOrbitMap(request, true);
            var cartography = Column();
            cartography.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = Look.Brush("#091723"), Child = map });
            var description = Look.Label(map.Report, 12, Look.Muted, false);
            description.Margin = new Thickness(1, 5, 0, 0);
            cartography.Children.Add(description);
            // Map and card sit in a 1.4:1 two-column, two-row grid. PositionRequestContent is
            // called again on every size change.
            var layout = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(card, 1);
            card.VerticalAlignment = VerticalAlignment.Center;
            layout.Children.Add(cartography);
            layout.Children.Add(card);
            layout.SizeChanged += (s, e) => PositionRequestContent(layout, cartography, card, explanation, description);
            pairRequests.Children.Add(layout);
        }
        var linkedCard = Column();
        Heading(linkedCard, "Привязанные устройства", null);
        if (devices.Count == 0) linkedCard.Children.Add(Look.Label("Телефоны пока не привязаны", 14, Look.Muted, false));
        foreach (var phone in devices)
        {
            var row = new DockPanel { Margin = new Thickness(0, 9, 0, 0) };
            string phoneName = Data.L(phone, "name", "Телефон");
            // Each row captures its own phone dictionary for RevokePhone.
            var remove = AsyncButton("Отвязать", () => RevokePhone(phone), false);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            var details = Column(); details.Children.Add(Look.Label(phoneName, 15, Look.Paper, false));
            details.Children.Add(Look.Label(AccessTerm(phone), 12, Look.Muted, false));
            row.Children.Add(details);
            linkedCard.Children.Add(row);
        }
        deviceList.Children.Add(Look.Box(linkedCard, 20)); ShowPair();
    }

    /// <summary>
    /// Wide layouts (620 px and more) put the map and the card side by side; narrower ones stack
    /// the card under the map across both columns. Both long texts wrap to the width they get.
    /// </summary>
    void PositionRequestContent(Grid layout, StackPanel cartography, StackPanel card, TextBlock explanation, TextBlock description)
    {
        bool wide = layout.ActualWidth >= 620;
        Grid.SetColumnSpan(cartography, wide ? 1 : 2);
        Grid.SetRow(card, wide ? 0 : 1); Grid.SetColumn(card, wide ? 1 : 0); Grid.SetColumnSpan(card, wide ? 1 : 2);
        card.Margin = wide ? new Thickness(20, 0, 0, 0) : new Thickness(0, 14, 0, 0);
        explanation.TextWrapping = description.TextWrapping = TextWrapping.Wrap;
    }

    /// <summary>
    /// Returns "until unlinked" for zero, negative, NaN, or values at or above 4102444800. Other
    /// values are shown as local day.month, hours:minutes.
    /// </summary>
    static string AccessTerm(Dictionary<string, object> phone)
    {
        double expires = Data.N(phone, "access_expires_at", 0);
        if (!(expires > 0) || !(expires < 4102444800))
            return "Доступ до отвязки";
        return "Доступ до " + Data.LocalTime(expires).ToString("dd.MM, HH:mm");
    }

    /// <summary>
    /// Asks for confirmation, revokes by escaped id, clears the link notice and refreshes. Agent
    /// errors reach the caller.
    /// </summary>
    async Task RevokePhone(Dictionary<string, object> phone)
    {
        if (!Confirm(this, "Отозвать доступ устройства «" + Data.L(phone, "name", "Телефон") + "» к этому ПК?", "Отвязать устройство")) return;
        await agent.Request("devices/" + Uri.EscapeDataString(Data.L(phone, "id", "")) + "/revoke", new { }, false, CancellationToken.None);
        linkedPhone = "";
        await RefreshStatus(false);
    }

    /// <summary>
    /// Refuses approval while a device is linked. It posts the approve or deny action with the
    /// fingerprint, remember, and screen set to the allow flag.
    /// </summary>
    async Task DecidePair(string id, string name, string fingerprint, bool allow, bool remember)
    {
        if (allow && Data.Rows(status, "devices").Count > 0)
            throw new InvalidOperationException("Сначала отвяжите текущий телефон.");
        Dictionary<string, object> result = await agent.Request("pair/" + id + (allow ? "/approve" : "/deny"),
            new { fingerprint = fingerprint, remember = remember, screen = allow }, false, CancellationToken.None);
        // Без подтверждения агента телефон не считается привязанным.
        if (!Data.B(result, "ok")) throw new InvalidOperationException("Агент ещё не подтвердил результат сопряжения.");
        // Keeps the unescaped ids of the most recent decisions. The 33rd entry pushes out the
        // oldest, so at most 32 remain.
        decidedRequests.Enqueue(Uri.UnescapeDataString(id));
        if (decidedRequests.Count > 32) decidedRequests.Dequeue();
        if (allow) CompleteIntro();
        // An approval shows the phone's name as linked for five seconds. A denial clears it.
        linkedPhone = allow ? name : "";
        linkedNoticeUntil = DateTime.UtcNow.AddSeconds(5);
        pair = new Dictionary<string, object>();
        // The pending list is filtered locally by escaped id, so the card disappears before the
        // refreshed status arrives.
        status["pending"] = Data.Rows(status, "pending")
            .Where(p => Uri.EscapeDataString(Data.L(p, "id", Data.L(p, "request_id", ""))) != id)
            .ToArray();
        if (tab == 1) DrawDevices();
        await RefreshStatus(false);
    }

    /// <summary>
    /// A 12-character fingerprint becomes three upper-case groups of four separated by two spaces.
    /// For example, "a1b2c3d4e5f6" becomes "A1B2  C3D4  E5F6". Other lengths are returned
    /// unchanged.
    /// </summary>
    static string FormatFingerprint(string fp)
    {
        if (fp.Length != 12) return fp;
        return string.Join("  ", Enumerable.Range(0, 3).Select(i => fp.Substring(i * 4, 4).ToUpperInvariant()));
    }

    private void Audit()
    {
        // Creates the audit column on the page and fills it at once.
        auditList = Column(); page.Children.Add(auditList); DrawAudit();
    }

    private void DrawAudit()
    {
        if (auditList == null) return;
        auditList.Children.Clear();
        // Newest first by the ts timestamp in seconds. Rows without ts sort as 0, which places
        // them last.
        var rows = Data.Rows(status, "audit").OrderByDescending(a => Data.N(a, "ts", 0)).ToList();
        if (rows.Count == 0)
        {
            auditList.Children.Add(Look.Box(Look.Label("В журнале пока нет действий", 15, Look.Muted, false), 20));
            return;
        }
        foreach (var row in rows)
        {
            var card = Column();
            // Shows the title, then the local time and the device, with "Этот ПК" when no device
            // is recorded.
            Heading(card, ActionTitle(Data.L(row, "action", "")),
                Data.LocalTime(Data.N(row, "ts", 0)).ToString("dd.MM.yyyy · HH:mm:ss") + "    " + Data.L(row, "device", "Этот ПК"));
            auditList.Children.Add(Look.Box(card, 13));
        }
    }

    static string ActionTitle(string action)
    {
        // Two action keys share the locate title. Unknown actions are shown as their raw key.
        switch (action)
        {
            case "control/locate":
            case "locate": return "Сигнал поиска компьютера";
            case "volume/up": return "Увеличение громкости";
            case "volume/down": return "Уменьшение громкости";
            default: return action;
        }
    }

    /// <summary>
    /// The path is built under Data.DirectoryPath on every read.
    /// </summary>
    static string GameMuteFile { get { return Path.Combine(Data.DirectoryPath, "game-heat.disabled"); } }
}
}
