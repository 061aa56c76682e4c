/*
 * Builds the dashboard's resource-limit, support, overlay and settings pages and the first-run
 * terms screen as WPF element trees, and sends every change to the background agent through
 * agent.Request. FetchLimits loads the resource snapshot, stores it in the shared resources field,
 * updates the limit counter and tray, and rebuilds the resources tab only when the data changed or
 * the user asked. Every button that changes a limit calls FetchLimits(true) afterwards, so the
 * page shows the agent's new state rather than the typed values. FetchLimits and RefreshSupport
 * each use a loading flag to avoid overlapping loads, and FetchLimits also drops late replies by
 * request number. Settings that are written locally put the checkbox back to its old value when
 * the write fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VMMonitor;

internal sealed partial class Dashboard : Window
{
    // ── Support and settings ──────────────────────────────
    Process helpdeskProcess;
    StackPanel messages;
    bool loadingMessages;
    Button startToggle;
    TextBlock archivePath, updateLabel;

    // ── Resource limits ───────────────────────────────────
    /// <summary>
    /// Sequence number of the newest resources request; loadingLimits is set while it runs, and
    /// nextLimits is the UTC time the next background load is due.
    /// </summary>
    int resourceRequest;
    bool loadingLimits;
    DateTime nextLimits;
    /// <summary>
    /// CPU and memory caps plus GPUs awaiting restoration, as counted by FetchLimits.
    /// </summary>
    int activeLimitCount;
    TextBlock resourcesStamp;
    StackPanel workloadRows, gpuRows;

    /// <summary>
    /// Loads the resource snapshot and refreshes the limit indicator, the tray and, on tab 5, the
    /// resources page. Background polls (userInitiated false) are skipped while a load is running,
    /// but user actions always start a new request. Errors show in the stamp line, and for user
    /// actions they are also rethrown to the calling action.
    /// </summary>
    async Task FetchLimits(bool userInitiated)
    {
        if (loadingLimits && !userInitiated) return;
        loadingLimits = true;
        // Each call takes a new sequence number. A reply whose number no longer matches
        // resourceRequest belongs to an older call and is ignored.
        int request = ++resourceRequest;
        try
        {
            var resources = await agent.Request("resources");
            // Returns if the window is finished or a newer call has started, so an older reply
            // never overwrites newer data.
            if (finished || request != resourceRequest) return;
            string snapshot = Data.Serialize(resources);
            // The serialized snapshot is compared with the last rendered one, so an unchanged poll
            // does not rebuild the controls.
            bool display = snapshot != resourceState;
            this.resources = resources;
            // Each target's CPU cap and memory cap are counted separately, plus every GPU awaiting
            // restoration. For example, one target with cpu 50 and ram 0 plus one pending GPU
            // gives 2. A value of 0 means no cap.
            activeLimitCount = Data.Rows(resources, "targets").Sum(t =>
                (Data.N(t, "cpu", 0) > 0 ? 1 : 0) + (Data.N(t, "ram", 0) > 0 ? 1 : 0)) +
                Data.Rows(resources, "gpus").Count(g => Data.B(g, "restoration_pending"));
            limitIndicator.Text = activeLimitCount == 0 ? "Ограничения сняты" : "Активных ограничений: " + activeLimitCount;
            limitIndicator.Foreground = Look.Brush(activeLimitCount == 0 ? Look.Muted : Look.Gold);
            RefreshTray();
            if (tab == 5)
            {
                if (userInitiated || display)
                {
                    // A background refresh does not rebuild while a TextBox has focus, because
                    // RenderResources recreates the inputs and would discard what is being typed.
                    // resourceState is left unchanged, so the difference still counts as new and
                    // is drawn on a later poll.
                    if (!(Keyboard.FocusedElement is TextBox) || userInitiated)
                    {
                        resourceState = snapshot;
                        RenderResources();
                    }
                }
                // The stamp is updated on every successful load on this tab, even when the
                // controls were not rebuilt.
                resourcesStamp.Text = "Обновлено " + DateTime.Now.ToString("HH:mm:ss");
            }
        }
        catch (Exception ex)
        {
            // A failure from a superseded call neither touches the stamp nor rethrows.
            if (request != resourceRequest) return;
            if (tab == 5 && resourcesStamp != null)
                resourcesStamp.Text = "Список ресурсов недоступен · " + ex.Message;
            if (userInitiated) throw;
        }
        finally
        {
            // Only the latest call clears the flag. A superseded call leaves it set for the newer
            // one, so background polls stay paused until that newer call finishes.
            if (request == resourceRequest) loadingLimits = false;
        }
    }

    /// <summary>
    /// Rebuilds both resource cards from the resources field last stored by FetchLimits. Returns
    /// early until the page has created workloadRows and gpuRows.
    /// </summary>
    void RenderResources()
    {
        if (workloadRows == null || gpuRows == null) return;
        workloadRows.Children.Clear();
        gpuRows.Children.Clear();

        var card = Column();
        Heading(card, "Запущенные под контролем программы");
        var workloads = Data.Rows(resources, "targets");
        if (workloads.Count == 0)
            card.Children.Add(Look.Label("Список пуст", 14, Look.Muted, false));
        foreach (var row in workloads)
        {
            // id and name are per-iteration locals, so the button lambdas below act on their own
            // row.
            string id = Data.L(row, "id"), name = Data.L(row, "name", "Программа");
            var panel = Column();
            panel.Margin = new Thickness(0, 12, 0, 0);
            Heading(panel, name + "   ·   PID " + Data.L(row, "pid"),
                Describe((int)Data.N(row, "cpu"), (int)Data.N(row, "ram")));
            var fields = Row();
            // The inputs start from the agent's current values, and a missing value shows as 0.
            var cpu = NumberInput(fields, "CPU, %", Data.L(row, "cpu", "0"));
            var ram = NumberInput(fields, "Память, МиБ", Data.L(row, "ram", "0"));
            panel.Children.Add(fields);
            var actions = Row();
            actions.Children.Add(AsyncButton("Применить", async () =>
            {
                // Item1 of ReadLimits is the CPU cap and Item2 the memory cap. Confirmation is
                // asked only when a memory cap is set; a CPU-only change is sent straight away.
                var limits = ReadLimits(cpu, ram);
                if (limits.Item2 > 0 && !Confirm(this,
                    "Применить к «" + name + "»?\n\n" + Describe(limits.Item1, limits.Item2) +
                    "\n\nЛимит памяти может привести к ошибкам в программе.", "Изменить лимиты")) return;
                await agent.Request("resources/limits", new { target = id, cpu = limits.Item1, ram = limits.Item2 });
                // The refresh is user-initiated, so the page is rebuilt even though a TextBox may
                // still have focus.
                await FetchLimits(true);
            }, true));
            actions.Children.Add(AsyncButton("Снять оба лимита", async () =>
            {
                // Sending 0 for both removes the caps, which matches the counter treating only
                // values above 0 as active.
                await agent.Request("resources/limits", new { target = id, cpu = 0, ram = 0 });
                await FetchLimits(true);
            }, false));
            panel.Children.Add(actions);
            card.Children.Add(panel);
        }
        workloadRows.Children.Add(Look.Box(card));

        var gpus = Column();
        Heading(gpus, "Мощность видеокарт",
            "Лимит действует на все программы, использующие адаптер. NVIDIA задаёт мощность в ваттах, AMD ADLX — смещение в процентах от штатного уровня.");
        var devices = Data.Rows(resources, "gpus");
        if (devices.Count == 0)
            gpus.Children.Add(Look.Label("Совместимые видеокарты не обнаружены", 14, Look.Muted, false));
        foreach (var gpu in devices) GpuControls(gpus, gpu);
        gpuRows.Children.Add(Look.Box(gpus));
    }

    /// <summary>
    /// Adds one adapter's panel to parent. An unsupported adapter gets only a heading with the
    /// agent's reason. Otherwise the unit field decides which set of keys is read and how the value
    /// is labelled. The panel offers apply, restore and phone-consent buttons, and each one ends
    /// with FetchLimits(true).
    /// </summary>
    void GpuControls(Panel parent, Dictionary<string, object> gpu)
    {
        string name = Data.L(gpu, "name", "Видеокарта"), id = Data.L(gpu, "id");
        var panel = Column();
        panel.Margin = new Thickness(0, 10, 0, 0);
        parent.Children.Add(panel);
        if (!Data.B(gpu, "supported"))
        {
            Heading(panel, name, Data.L(gpu, "reason", "Драйвер не поддерживает запись лимита мощности."));
            return;
        }
        // A unit of "percent" selects the _pct keys (min_pct, max_pct, current_pct, default_pct);
        // any other value selects the _w keys.
        bool percent = Data.L(gpu, "unit") == "percent";
        string prefix = percent ? "_pct" : "_w";
        string unit = percent ? " %" : " Вт";
        // The bounds are rounded inward, so the shown range stays inside the reported one. For
        // example, a min of 99.5 and a max of 250.7 show as 100…250.
        int min = (int)Math.Ceiling(Data.N(gpu, "min" + prefix));
        int max = (int)Math.Floor(Data.N(gpu, "max" + prefix));
        // In percent mode the upper bound shown is capped at 0. A reported max of 10 therefore
        // reads as 0, so the range only reaches down from the default level.
        if (percent) max = Math.Min(0, max);
        int current = (int)Math.Round(Data.N(gpu, "current" + prefix));
        // The step is at least 1, even when step_pct is 0 or missing. It is used only in the
        // heading text.
        int step = Math.Max(1, (int)Data.N(gpu, "step_pct", 1));
        // consent is read once when the panel is built. It sets the third button's caption and the
        // value that button sends.
        bool consent = Data.B(gpu, "remote_allowed");
        Heading(panel, name, "Сейчас " + current + unit + "   ·   Штатно " + Data.L(gpu, "default" + prefix) +
            unit + "   ·   Диапазон " + min + "…" + max + unit + (percent ? "   ·   Шаг " + step + " %" : ""));
        if (Data.B(gpu, "restoration_pending"))
        {
            string reason = Data.L(gpu, "reason", "");
            panel.Children.Add(Look.Label(string.IsNullOrEmpty(reason) ? "Сохранено исходное значение для восстановления." :
                "Требуется восстановление. " + reason, 13, Look.Gold, false));
        }
        var fields = Row();
        var cap = NumberInput(fields, percent ? "Смещение, %" : "Мощность, Вт", current.ToString());
        panel.Children.Add(fields);
        var allow = new CheckBox { Foreground = Look.Brush(Look.Muted),
            Content = "Разрешить разовый запрос Windows UAC для подписанного nvidia-smi",
            Margin = new Thickness(0, 4, 0, 8) };
        // The UAC checkbox is created in both modes but only added in watt mode. In percent mode
        // allowUac below is always false.
        if (!percent) panel.Children.Add(allow);
        var actions = Row();
        actions.Children.Add(AsyncButton("Применить на ПК", async () =>
        {
            bool allowUac = !percent && allow.IsChecked == true;
            // When UAC is allowed, the confirmation dialog is skipped. Otherwise the user confirms
            // the trimmed text exactly as it will be sent.
            if (!allowUac && !Confirm(this, "Применить к «" + name + "» мощность " + cap.Text.Trim() + unit + "?",
                "Изменить лимит мощности")) return;
            await agent.Request("resources/gpu", new { id, target = cap.Text.Trim(), allow_uac = allowUac });
            await FetchLimits(true);
        }));
        actions.Children.Add(AsyncButton("Восстановить мощность", async () =>
        {
            await agent.Request("resources/gpu", new { id, restore = true });
            await FetchLimits(true);
        }));
        // The request sends the opposite of the rendered consent value. The refresh then rebuilds
        // this button with the new caption. Only granting access asks for confirmation; revoking
        // it does not.
        actions.Children.Add(AsyncButton(consent ? "Отозвать доступ телефона к GPU" : "Разрешить телефону менять мощность…", async () =>
        {
            if (!consent && !Confirm(this, "Разрешить привязанному телефону включать «Максимум» / «Стандарт» для этого GPU? Значения и действия будут журналироваться.", "Разрешить удалённый GPU")) return;
            await agent.Request("resources/gpu/remote", new { id, consent = !consent });
            await FetchLimits(true);
        }, consent));
        panel.Children.Add(actions);
    }

    /// <summary>
    /// Returns the history path, or a waiting text when there is none. When a history_recording map
    /// is present, a second line adds the recording state and the time of the last saved point.
    /// </summary>
    static string ArchiveDescription(Dictionary<string, object> current)
    {
        string path = Data.L(current, "history_path", "Ожидание агента…");
        var state = Map(current, "history_recording");
        if (state == null) return path;
        string stateCode = Data.L(state, "state");
        string summary = stateCode == "ok" ? "История записывается."
            : stateCode == "error" ? "Не удалось записать историю. Агент повторит попытку."
            : stateCode == "disabled" ? "Запись истории отключена." : "Ожидание первой записи.";
        double last = Data.N(state, "last_saved_at", double.NaN);
        // The NaN default fails both tests, so a missing time is skipped. 253402300799 is the
        // largest second that DateTimeOffset.FromUnixTimeSeconds accepts, so larger values are
        // kept out rather than letting the call throw.
        if (last > 0 && last <= 253402300799) summary += " Последняя сохранённая точка — " +
            DateTimeOffset.FromUnixTimeSeconds((long)last).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + ".";
        return path + Environment.NewLine + summary;
    }

    /// <summary>
    /// Replaces the whole window content with the first-run agreement screen. The accept button
    /// stays disabled while the agreement box is unchecked.
    /// </summary>
    void Terms()
    {
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = Column();
        panel.MaxWidth = 750;
        panel.Margin = new Thickness(36, 38, 36, 30);
        panel.Children.Add(Aureolin.Wordmark("VM monitoring"));
        var title = Look.Label("Добро пожаловать", 38, Look.Paper, true);
        title.Margin = new Thickness(0, 24, 0, 20);
        panel.Children.Add(title);
        var doc = Column();
        Heading(doc, "Пользовательское соглашение", Conditions);
        Heading(doc, "Обновления программы",
            "VM Monitor автоматически проверяет и устанавливает подписанные обновления. Во время установки мониторинг ненадолго приостанавливается.");
        Heading(doc, "Политика конфиденциальности",
            "На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер relay.example получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер. При обмене через реле через него проходят имена и содержимое передаваемых файлов. Если нет подтверждённой локальной связи с телефоном, сервер временно хранит имя и содержимое выбранного на ПК файла для привязанного телефона. На привязанный ПК доступно до 25 ГиБ временного хранилища. После отказа, подтверждения получения с проверкой SHA-256 или по истечении трёх суток с постановки файла в очередь серверная копия удаляется. На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.");
        panel.Children.Add(Look.Box(doc));
        var accept = new CheckBox { Content = "Принимаю пользовательское соглашение и политику конфиденциальности",
            FontSize = 15, Foreground = Look.Brush(Look.Paper), Margin = new Thickness(0, 0, 0, 16) };
        var autoStart = new CheckBox { Content = "Запускать VM Monitor при входе в Windows",
            IsChecked = true, FontSize = 15, Foreground = Look.Brush(Look.Paper), Margin = new Thickness(0, 0, 0, 12) };
        // The autostart box is placed above the acceptance box and starts checked.
        panel.Children.Add(autoStart);
        panel.Children.Add(accept);
        var actions = Row();
        var start = Look.Button("Принять и открыть", () =>
        {
            try
            {
                // The data directory is created first so the Agreement file can be written.
                // Autostart is then stored, the acceptance time is written in round-trip UTC
                // format, and only then does Launch run. If any step throws, a message box appears
                // and the terms screen stays open, but steps already done (such as autostart) stay
                // applied.
                Directory.CreateDirectory(Data.DirectoryPath);
                Data.SetAutoStart(autoStart.IsChecked == true);
                File.WriteAllText(Agreement, DateTimeOffset.UtcNow.ToString("O"));
                Launch();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "VM Monitor"); }
        }, true);
        start.IsEnabled = false;
        // Checked and Unchecked tie the button's enabled state to the checkbox, so the button can
        // only be clicked after acceptance.
        accept.Checked += (s, e) => start.IsEnabled = true;
        accept.Unchecked += (s, e) => start.IsEnabled = false;
        actions.Children.Add(start);
        actions.Children.Add(Look.Button("Выйти", Quit));
        panel.Children.Add(actions);
        scroll.Content = panel;
        Content = scroll;
        Look.Enter(panel);
    }


    /// <summary>
    /// Reuses a running helpdesk process if one exists. Refresh reloads its process info so
    /// MainWindowHandle is current, the window is shown again if it is minimized, and it is brought
    /// to the front. Otherwise any old Process object is disposed and a new process is started in
    /// its own folder, with the dashboard's three-part assembly version as its argument. Failures
    /// only produce a warning.
    /// </summary>
    void OpenHelpdesk(string path)
    {
        try
        {
            if (helpdeskProcess != null && !helpdeskProcess.HasExited)
            {
                helpdeskProcess.Refresh();
                var hwnd = helpdeskProcess.MainWindowHandle;
                // ShowWindowAsync is called only when IsIconic reports the window minimized.
                if (IsIconic(hwnd)) ShowWindowAsync(hwnd, 9);
                SetForegroundWindow(hwnd);
            }
            else
            {
                helpdeskProcess?.Dispose();
                helpdeskProcess = Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path),
                    Arguments = typeof(Dashboard).Assembly.GetName().Version.ToString(3)
                });
            }
        }
        catch (Exception ex) { Warn("Не удалось открыть обращения. " + ex.Message); }
    }

    /// <summary>
    /// Appends the support cards to page. The helpdesk card is added only when the helpdesk
    /// executable exists under the application folder. The message box is filled from supportDraft,
    /// and the TextChanged handler keeps that field current, so an unsent draft survives a rebuild
    /// of the page.
    /// </summary>
    void Support()
    {
        string helpdesk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "helpdesk", "VMHelpdesk.exe");
        if (File.Exists(helpdesk))
        {
            var ticketCard = Column();
            Heading(ticketCard, "Обращения", "Переписка с оператором, голосовые сообщения и вложения.");
            ticketCard.Children.Add(Look.Button("Мои обращения", () => OpenHelpdesk(helpdesk)));
            page.Children.Add(Look.Box(ticketCard));
        }
        var card = Column();
        Heading(card, "Написать в поддержку", "Здесь же можно задать вопрос о конфиденциальности или удалении данных.");
        var input = new TextBox { Text = supportDraft, MinHeight = 76, MaxLength = 2000,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        input.TextChanged += (s, e) => supportDraft = input.Text;
        System.Windows.Automation.AutomationProperties.SetName(input, "Текст сообщения в поддержку");
        card.Children.Add(input);
        var actions = Row();
        actions.Children.Add(AsyncButton("Отправить", async () =>
        {
            var text = input.Text.Trim();
            // Text that is empty or only whitespace is never sent.
            if (text.Length == 0) { Warn("Введите сообщение."); return; }
            await agent.Request("support", new { text });
            // Clear raises TextChanged, so supportDraft is emptied as well. Warn("") clears any
            // earlier warning.
            input.Clear(); Warn("");
            await RefreshSupport();
        }, true));
        actions.Children.Add(AsyncButton("Обновить переписку", RefreshSupport));
        card.Children.Add(actions);
        page.Children.Add(Look.Box(card));
        messages = Column();
        page.Children.Add(messages);
        nextSupport = DateTime.MinValue;
    }

    /// <summary>
    /// Loads the conversation and redraws it newest first. A call made while another load is
    /// running returns at once. If the user has left tab 3 before the reply arrives, nothing is
    /// drawn and errors are not shown.
    /// </summary>
    async Task RefreshSupport()
    {
        if (loadingMessages) return;
        loadingMessages = true;
        try
        {
            var resource = await agent.Request("support");
            // Returning inside try still runs the finally block, so loadingMessages is always
            // reset.
            if (tab != 3) return;
            messages.Children.Clear();
            var rows = Data.Rows(resource, "messages");
            if (rows.Count == 0)
            {
                messages.Children.Add(Look.Label("Сообщений пока нет", 14, Look.Muted, false));
                return;
            }
            foreach (var message in rows.OrderByDescending(m => Data.N(m, "created_at")))
            {
                var box = Column();
                string sender = Data.L(message, "sender") == "support" ? "Поддержка" : "Вы";
                // Each created_at value is used both for sorting and, through Data.LocalTime, for
                // the day-month and time label.
                box.Children.Add(Look.Label(sender + "   ·   " + Data.LocalTime(Data.N(message, "created_at")).ToString("dd.MM HH:mm"), 12, Look.Accent, false));
                box.Children.Add(Look.Label(Data.L(message, "text"), 15, Look.Paper, false));
                messages.Children.Add(Look.Box(box, 15));
            }
        }
        catch (Exception ex) { if (tab == 3) Warn(ex.Message); }
        finally { loadingMessages = false; }
    }

    void OverlayPage()
    {
        var card = Column();
        Heading(card, "Расположение и оформление",
            "Выберите точку на схеме или переместите образец прямо на мониторе. Таймер закрепляется под показателями.");
        overlayPicker = new OverlayPositionPicker(EditOverlay);
        overlayPicker.Sync(overlaySettings, overlayMonitors);
        card.Children.Add(overlayPicker);
        scanText = Look.Label("", 13, Look.Paper, false);
        scanText.TextWrapping = TextWrapping.Wrap;
        scanProgress = ScanBar();
        card.Children.Add(scanText);
        card.Children.Add(scanProgress);
        UpdateScanPanel();
        var gameHeat = new CheckBox
        {
            Content = "Предупреждать о нагреве CPU и GPU в полноэкранном режиме",
            IsChecked = gameHeatEnabled,
            Foreground = Look.Brush(Look.Paper),
            Margin = new Thickness(0, 12, 0, 4)
        };
        gameHeat.Click += (s, e) =>
        {
            try
            {
                // An enabled warning is stored as the absence of GameMuteFile: checking the box
                // deletes the file and unchecking it writes the file. File.Delete does not throw
                // when the file is already missing.
                if (gameHeat.IsChecked == true) File.Delete(GameMuteFile); else File.WriteAllText(GameMuteFile, "1");
                gameHeatEnabled = gameHeat.IsChecked == true;
                if (gameMode) RenderOverlay();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // gameHeatEnabled changes only after the file operation succeeds, so on an I/O or
                // access error the box returns to the last stored state.
                gameHeat.IsChecked = gameHeatEnabled;
                Warn(ex.Message);
            }
        };
        card.Children.Add(gameHeat);
        var heatNote = Look.Label("Предупреждение о нагреве появляется за 15 °C до предела датчика в оконном режиме и за 5 °C в полноэкранном.", 13, Look.Muted, false);
        heatNote.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(heatNote);
        var button = Look.Button("Проверить критическую температуру", PreviewCriticalTemperature);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 12, 0, 4);
        card.Children.Add(button);
        var note = Look.Label("На 6 секунд появится пример с мигающей температурой и тихим звуком.", 13, Look.Muted, false);
        note.TextWrapping = TextWrapping.Wrap;
        card.Children.Add(note);
        page.Children.Add(Look.Box(card));
    }

    /// <summary>
    /// Appends the settings cards to page: graph display, phone control, startup and restore, graph
    /// storage, optional extra sections, updates and the legal text. Each action writes through
    /// Data or the agent and then refreshes its own caption or status.
    /// </summary>
    void Settings()
    {
        var display = Column();
        Heading(display, "Отображение графиков");
        var skipEmpty = new CheckBox { Content = "Игнорировать пустые интервалы",
            IsChecked = Data.SkipEmptyGraphs, Foreground = Look.Brush(Look.Paper),
            FontSize = 15, Margin = new Thickness(0, 8, 0, 6) };
        // Setting IsChecked from code raises Checked or Unchecked again. This flag stops that
        // revert from writing the setting a second time.
        bool reverting = false;
        RoutedEventHandler toggleEmpty = (s, e) =>
        {
            if (reverting) return;
            try
            {
                Data.SetSkipEmptyGraphs(skipEmpty.IsChecked == true);
                // The history points already held were built under the previous setting, so they
                // are emptied and nextHistory is reset to MinValue.
                history.Clear();
                nextHistory = DateTime.MinValue;
            }
            catch (Exception ex)
            {
                reverting = true;
                try { skipEmpty.IsChecked = Data.SkipEmptyGraphs; } finally { reverting = false; }
                Warn(ex.Message);
            }
        };
        skipEmpty.Checked += toggleEmpty;
        skipEmpty.Unchecked += toggleEmpty;
        display.Children.Add(skipEmpty);
        display.Children.Add(Look.Label("Соединять точки за время работы ПК по измерениям с загрузкой памяти выше 0 %.", 13, Look.Muted, false));
        page.Children.Add(Look.Box(display));

        var control = Column();
        Heading(control, "Управление с телефона", "Выберите программы для ограничений и настройте доступ к видеокартам. Остановка управления снимает действующие ограничения.");
        var controlActions = Row();
        controlActions.Children.Add(Look.Button("Программы и видеокарты", () => Navigate(5)));
        // The caption starts empty and is filled by ControlCaption right after the button is
        // created.
        controlToggle = AsyncButton("", ToggleControl);
        controlActions.Children.Add(controlToggle);
        ControlCaption();
        controlActions.Children.Add(Look.Button("Журнал действий", () => Navigate(2)));
        controlActions.Children.Add(Look.Button("Поддержка", () => Navigate(3)));
        control.Children.Add(controlActions);
        page.Children.Add(Look.Box(control));

        var system = Column();
        Heading(system, "Запуск и восстановление");
        var actions = Row();
        // Flips the stored autostart value and then relabels the button from the new value.
        startToggle = AsyncButton("", () => { Data.SetAutoStart(!Data.AutoStart); StartCaption(); return Task.CompletedTask; });
        StartCaption();
        actions.Children.Add(startToggle);
        actions.Children.Add(AsyncButton("Повторить запуск агента", () => { Launch(); return Task.CompletedTask; }));
        actions.Children.Add(AsyncButton("Восстановить настройки…", async () =>
        {
            // Autostart is turned off before the agent call, so it stays off even if the restore
            // request fails. The status refresh in finally runs either way, and the success
            // message appears only when the restore did not throw.
            if (!Confirm(this, "Остановить управление, снять ограничения ресурсов и восстановить громкость? Автозапуск будет выключен.", "Восстановление")) return;
            Data.SetAutoStart(false);
            StartCaption();
            try
            {
                await agent.Request("restore", new { confirm = true });
            }
            finally
            {
                await RefreshStatus(false);
            }
            Warn("Настройки восстановлены.");
        }));
        system.Children.Add(actions);
        page.Children.Add(Look.Box(system));

        var data = Column();
        Heading(data, "Хранилище графиков", "Обновления программы сохраняют историю. Очистка удаляет измерения и историю графиков из рабочей базы.");
        // The text reflects the status map as it was when the page was built.
        archivePath = Look.Label(ArchiveDescription(status), 13, Look.Blue, false);
        archivePath.TextWrapping = TextWrapping.Wrap;
        data.Children.Add(archivePath);
        var clear = AsyncButton("Очистить историю…", async () =>
        {
            if (!Confirm(this, "Удалить накопленные графики из рабочей базы этого компьютера? Это действие необратимо. Новый сбор продолжится.", "Очистить историю")) return;
            // Local history is emptied only after the agent accepts the delete, so a failed
            // request leaves the graphs as they were.
            await agent.Request("history/delete", new { confirm = true });
            history.Clear();
            nextHistory = DateTime.MinValue;
            await RefreshStatus(false);
            Warn("История графиков очищена.");
        });
        clear.HorizontalAlignment = HorizontalAlignment.Left;
        clear.Margin = new Thickness(0, 10, 0, 0);
        data.Children.Add(clear);
        page.Children.Add(Look.Box(data));

        if (!Edition.IsFixture) { AddZapretSettings(); AddTelegramSettings(); AddCpuSensorSettings(); }

        var updates = Column();
        Heading(updates, "Обновления", "Установлена версия " + Data.Version + ". Новые версии устанавливаются автоматически при запуске. Без интернета можно продолжать пользоваться программой.");
        updateLabel = Look.Label(updateStatus, 13, Look.Accent, false);
        updates.Children.Add(updateLabel);
        var actionsPanel = Row();
        actionsPanel.Children.Add(AsyncButton("Проверить обновления", () => CheckUpdate()));
        updates.Children.Add(actionsPanel);
        page.Children.Add(Look.Box(updates));

        var legal = Column();
        Heading(legal, "Пользовательское соглашение", Conditions);
        Heading(legal, "Политика конфиденциальности",
            "На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер relay.example получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер. При обмене через реле через него проходят имена и содержимое передаваемых файлов. Если нет подтверждённой локальной связи с телефоном, сервер временно хранит имя и содержимое выбранного на ПК файла для привязанного телефона. На привязанный ПК доступно до 25 ГиБ временного хранилища. После отказа, подтверждения получения с проверкой SHA-256 или по истечении трёх суток с постановки файла в очередь серверная копия удаляется. На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.");
        page.Children.Add(Look.Box(legal));
    }

    /// <summary>
    /// Labels the autostart button with the action it will perform, based on the current stored
    /// value. The automation name is set as well, so screen readers announce the same text.
    /// </summary>
    void StartCaption()
    {
        string caption = Data.AutoStart ? "Выключить автозапуск" : "Включить автозапуск";
        startToggle.Content = caption;
        System.Windows.Automation.AutomationProperties.SetName(startToggle, caption);
    }

    /// <summary>
    /// Checks for an update: through the update helper when it is installed, otherwise by
    /// fetching the signed manifest, downloading the installer and starting it. Outside normal
    /// runs (a loopback relay or a fixture folder) updates stay off. The text is kept in
    /// updateStatus so a rebuilt settings page shows it again, a failure included. The startup
    /// check (once per run, from Launch) asks the helper in tray mode or each origin for 1.5 s,
    /// and its failure goes only to that text; the button's failure also reaches the feedback bar.
    /// </summary>
    async Task CheckUpdate(bool startup = false)
    {
        if (!LauncherClient.Enabled) { ShowUpdate("Обновления отключены в этом режиме запуска."); return; }
        ShowUpdate("Проверяем обновления…");
        try
        {
            if (File.Exists(LauncherClient.PathToLauncher))
            {
                string result = await LauncherClient.UpdateWhileRunning(startup, stop.Token), message = LauncherClient.LastCheckMessage();
                ShowUpdate(result == "deferred" ? "Помощник обновлений уже работает." : result != "failed" && message != "" ? message : "Последняя проверка или установка не удалась.");
                return;
            }
            var package = await (startup ? UpdatePackage.CheckAtStartup(stop.Token) : UpdatePackage.Check(stop.Token));
            if (package == null) { ShowUpdate("Установлена последняя версия · " + DateTime.Now.ToString("g")); return; }
            string file = await package.DownloadVerified(new Progress<UpdateTransfer>(p =>
                ShowUpdate((p.Verifying ? "Проверяем версию " : "Загружаем версию ") + package.Version + " · " + p.Bytes * 100 / Math.Max(1, package.Size) + " %")), stop.Token);
            UpdatePackage.StartInstaller(file);
            ShowUpdate("Устанавливается версия " + package.Version + ".");
        }
        catch (Exception ex)
        {
            ShowUpdate("Проверка или установка обновления не удалась · " + ex.Message);
            if (!startup) throw;
        }
    }

    void ShowUpdate(string text)
    {
        updateStatus = text;
        if (updateLabel != null) updateLabel.Text = text;
    }
}
