/*
 * Drives the software page of the dashboard and the proxy-link offer to the messaging client.
 * SoftwarePage builds the queue and catalog controls and asks for an immediate read.
 * RefreshSoftware polls the agent, and ShowSoftware redraws only the sections whose serialized key
 * changed. SubmitSoftware posts install, reinstall or cancel requests. A shared softwareRequest
 * counter makes stale replies be ignored after a rebuild or a submission, and softwareBusy blocks
 * overlapping submissions. The proxy half checks the agent's link, launches the client if needed
 * and opens the link, with a stamp file making the automatic offer happen at most once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace VMMonitor
{
sealed partial class Dashboard : Window
{
    // ── Software page ─────────────────────────────────────
    /// <summary>
    /// Russian captions of the agent's job states; a state missing here is shown as sent.
    /// </summary>
    static readonly Dictionary<string, string> softwareStages = new Dictionary<string, string>
    {
        { "queued", "В очереди" }, { "downloading", "Загрузка" }, { "installing", "Установка" },
        { "done", "Готово" }, { "handoff", "Передано установщику" }, { "error", "Ошибка" }, { "canceled", "Отменено" }
    };
    /// <summary>
    /// Sequence number of the newest software read or submission; older replies are dropped.
    /// </summary>
    int softwareRequest;
    bool softwareReading, softwareBusy;
    /// <summary>
    /// Serialized catalog, queue and history last drawn; null forces a redraw.
    /// </summary>
    string softwareCatalogKey, softwareQueueKey, softwareHistoryKey;
    /// <summary>
    /// "jobId/state" of the job shown in the current block; the progress bar animates only within one phase.
    /// </summary>
    string lastSoftwarePhase;
    DateTime nextSoftwareRead;
    StackPanel softwareCurrent, softwareQueue, softwarePrevious, softwareItems;
    TextBlock softwareActiveName, softwareStep, softwareDetail, softwareNext, softwareCount, softwareStatus;
    ProgressBar softwareProgress;
    Expander softwareHistory;
    ComboBox softwareCategory;
    Button installSelected, reinstallSelected;

    // ── Telegram proxy ────────────────────────────────────
    /// <summary>
    /// Latest proxy view from the agent ({enabled, link, message, update}); null until one arrives.
    /// </summary>
    Dictionary<string, object> telegramView;
    TextBlock telegramStatus;
    Button telegramOpen, telegramCopy, telegramToggle;
    /// <summary>
    /// openingTelegram is set while a link is being opened; offeredTelegram once the one-time offer is spent.
    /// </summary>
    bool openingTelegram, offeredTelegram;

    /// <summary>
    /// Jobs in these four states count as history; every other state is either queued or active.
    /// </summary>
    static bool SoftwareFinished(string state)
    {
        return state == "done" || state == "handoff" || state == "error" || state == "canceled";
    }
    /// <summary>
    /// Unknown states fall back to the raw state text, so a new agent state still shows something.
    /// </summary>
    static string SoftwarePhase(string state)
    {
        string phase;
        return softwareStages.TryGetValue(state, out phase) ? phase : state;
    }

    /// <summary>
    /// Incrementing softwareRequest makes any read still in flight drop its reply, and clearing
    /// softwareReading lets the new read start without waiting for it. Nulling the three keys
    /// forces ShowSoftware to redraw every section on the first response.
    /// </summary>
    void SoftwarePage()
    {
        softwareRequest++; softwareReading = false; softwareSelection.Clear();
        softwareCatalogKey = softwareQueueKey = softwareHistoryKey = null;
        lastSoftwarePhase = null;
        var panel = Column(); Heading(panel, "Очередь установки", null);
        softwareCurrent = Column();
        softwareActiveName = Look.Label("", 18, Look.Paper, true);
        softwareStep = Look.Label("", 14, Look.Accent, false);
        softwareProgress = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 7, 0, 7),
            Foreground = Look.Brush(Look.Accent), Background = Look.Brush(Aureolin.Line) };
        softwareDetail = Look.Label("", 13, Look.Muted, false); softwareDetail.TextWrapping = TextWrapping.Wrap;
        softwareCurrent.Children.Add(softwareActiveName);
        softwareCurrent.Children.Add(softwareStep);
        softwareCurrent.Children.Add(softwareProgress);
        softwareCurrent.Children.Add(softwareDetail);
        // The current-job block stays hidden until ShowSoftware finds a job that is neither queued
        // nor finished.
        softwareCurrent.Visibility = Visibility.Collapsed;
        panel.Children.Add(softwareCurrent); softwareNext = Look.Label("Получаем состояние ПК…", 13, Look.Muted, false); panel.Children.Add(softwareNext);
        softwareQueue = Column(); panel.Children.Add(softwareQueue);
        softwarePrevious = Column();
        softwareHistory = new Expander { Header = "Завершённые операции", Content = softwarePrevious,
            Visibility = Visibility.Collapsed, Foreground = Look.Brush(Look.Paper), Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(softwareHistory);
        page.Children.Add(Look.Box(panel, 20));
        var catalogPanel = Column(); Heading(catalogPanel, "Установка программ", null);
        catalogPanel.Children.Add(Look.Label("Категория", 13, Look.Muted, false));
        softwareCategory = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 8) };
        softwareCategory.SelectionChanged += delegate { DrawSoftwareItems(); };
        catalogPanel.Children.Add(softwareCategory);
        softwareItems = Column(); catalogPanel.Children.Add(softwareItems);
        softwareCount = Look.Label("", 13, Look.Muted, false); catalogPanel.Children.Add(softwareCount);
        var actions = Row();
        installSelected = Look.Button("Установить", delegate { SubmitSelected("install"); }, true);
        reinstallSelected = Look.Button("Переустановить", delegate { SubmitSelected("reinstall"); }, false);
        actions.Children.Add(installSelected); actions.Children.Add(reinstallSelected);
        catalogPanel.Children.Add(actions);
        softwareStatus = Look.Label("", 13, Look.Gold, false); catalogPanel.Children.Add(softwareStatus);
        page.Children.Add(Look.Box(catalogPanel, 20));
        // Runs before any catalog has loaded, so the selection is empty and both action buttons
        // start disabled.
        UpdateSoftwareButtons();
        // MinValue marks the next poll as due at once; the fire-and-forget call below performs the
        // first read now.
        nextSoftwareRead = DateTime.MinValue;
        _ = RefreshSoftware();
    }

    async Task RefreshSoftware()
    {
        // Skips the read while one is already running, while a submission is pending, or when tab
        // isn't 9.
        if (softwareReading || softwareBusy || tab != 9) return;
        int request = ++softwareRequest; softwareReading = true;
        try
        {
            var response = await agent.Request("software", null, false, stop.Token);
            // The reply is applied only if the window is still open, tab 9 is still showing and no
            // newer request has started since this one.
            if (!finished && tab == 9 && request == softwareRequest) ShowSoftware(response);
        }
        catch (Exception e)
        {
            if (!finished && tab == 9 && request == softwareRequest) softwareStatus.Text = e.Message;
        }
        finally
        {
            // Only the newest request clears the reading flag and schedules the next poll; a
            // superseded request leaves both to its successor.
            if (request == softwareRequest)
            {
                softwareReading = false;
                // Polls every second while any job is unfinished and every 4 seconds otherwise,
                // e.g. a single job still downloading gives 1 second.
                nextSoftwareRead = DateTime.UtcNow.AddSeconds(
                    softwareJobs.Any(j => !SoftwareFinished(Data.L(j, "state", ""))) ? 1 : 4);
            }
        }
    }

    void ShowSoftware(Dictionary<string, object> response)
    {
        // The exception propagates to the caller; RefreshSoftware and SubmitSoftware catch it and
        // show its message in softwareStatus.
        if (!response.ContainsKey("jobs") || !response.ContainsKey("catalog")) throw new InvalidOperationException("Агент вернул неизвестный формат каталога.");
        softwareCatalog = Data.Rows(response, "catalog"); softwareJobs = Data.Rows(response, "jobs");
        softwareStatus.Text = "";
        var activeIds = softwareJobs.Where(j => !SoftwareFinished(Data.L(j, "state", ""))).Select(j => Data.L(j, "software", "")).ToArray();
        // The key combines the catalog with the ids of unfinished jobs, because checkbox
        // enablement depends on both; a job finishing changes the key and re-enables its box.
        var catalogKey = Data.Serialize(new { softwareCatalog, activeIds });
        if (catalogKey != softwareCatalogKey)
        {
            softwareCatalogKey = catalogKey;
            // Drops selected ids that now have an unfinished job or no longer match an available
            // catalog row; a row without an "available" key counts as available.
            softwareSelection.RemoveAll(id => activeIds.Contains(id) || !softwareCatalog.Any(r =>
                Data.L(r, "id", "") == id && (!r.ContainsKey("available") || Data.B(r, "available"))));
            var previous = softwareCategory.SelectedItem as string;
            var categories = softwareCatalog.Select(r => Data.L(r, "category", "Программы")).Distinct().ToList();
            softwareCategory.ItemsSource = categories;
            // Keeps the previous category when it still exists, else takes the first one, or null
            // for an empty catalog. The explicit redraw covers the case where the selection
            // doesn't change and SelectionChanged doesn't fire.
            softwareCategory.SelectedItem = categories.Contains(previous) ? previous : categories.FirstOrDefault();
            DrawSoftwareItems();
        }
        // Only the first active job in the agent's order is shown; any further active jobs appear
        // in neither the current block nor the queue.
        var current = softwareJobs.FirstOrDefault(j => Data.L(j, "state", "") != "queued" && !SoftwareFinished(Data.L(j, "state", "")));
        var queued = softwareJobs.Where(j => Data.L(j, "state", "") == "queued").ToList();
        softwareCurrent.Visibility = current == null ? Visibility.Collapsed : Visibility.Visible;
        if (current != null)
        {
            var state = Data.L(current, "state", "");
            var phase = Data.L(current, "id", "") + "/" + state;
            softwareActiveName.Text = Data.L(current, "name", Data.L(current, "software", ""));
            var rawProgress = Data.N(current, "progress", double.NaN);
            // The NaN default fails both comparisons, so a missing or out-of-range value shows
            // "Этап без процента" and, when client-area animation is on, an indeterminate bar.
            var hasProgress = rawProgress >= 0 && rawProgress <= 100;
            // For example, progress 12.5 shows "12.5 %" and 37 shows "37 %".
            softwareStep.Text = SoftwarePhase(state) + " · " + (hasProgress ? rawProgress.ToString("0.#") + " %" : "Этап без процента");
            softwareDetail.Text = Data.L(current, "detail", "");
            softwareProgress.IsIndeterminate = !hasProgress && SystemParameters.ClientAreaAnimation;
            var target = hasProgress ? rawProgress : 0;
            // Compares against the animation base value, because Value reports the in-between
            // value while an animation runs.
            if (phase != lastSoftwarePhase || target != (double)softwareProgress.GetAnimationBaseValue(ProgressBar.ValueProperty))
            {
                var previousValue = softwareProgress.Value;
                // The animation is removed first so the new base value takes effect. A smooth step
                // is played only for the same job in the same state; a new job or state jumps
                // straight to the target.
                softwareProgress.BeginAnimation(RangeBase.ValueProperty, null);
                softwareProgress.Value = target;
                if (hasProgress && phase == lastSoftwarePhase && SystemParameters.ClientAreaAnimation)
                    softwareProgress.BeginAnimation(RangeBase.ValueProperty, new System.Windows.Media.Animation.DoubleAnimation(
                        previousValue, target, TimeSpan.FromMilliseconds(280)) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            }
            lastSoftwarePhase = phase;
        }
        else { lastSoftwarePhase = null; softwareProgress.IsIndeterminate = false; }
        softwareNext.Text = queued.Count > 0
            ? "Следующая · " + Data.L(queued[0], "name", Data.L(queued[0], "software", ""))
            : current != null ? "Следующих программ нет." : "Очередь пуста.";
        // Queue rows are rebuilt only when the serialized queue changes, so the cancel buttons
        // aren't recreated on every one-second poll.
        var queueKey = Data.Serialize(queued);
        if (queueKey != softwareQueueKey)
        {
            softwareQueueKey = queueKey;
            softwareQueue.Children.Clear();
            foreach (var j in queued)
            {
                var job = Data.L(j, "id", ""); var name = Data.L(j, "name", Data.L(j, "software", ""));
                var r = Row(); r.Children.Add(Look.Label(name, 14, Look.Paper, false));
                // job and name are per-iteration locals, so each cancel button captures its own
                // job id and display name.
                r.Children.Add(Look.Button("Отменить", delegate { SubmitSoftware("cancel", new[] { job }, new[] { name }); }, false));
                softwareQueue.Children.Add(r);
            }
        }
        var previousJobs = softwareJobs.Where(j => SoftwareFinished(Data.L(j, "state", ""))).ToList();
        var historyKey = Data.Serialize(previousJobs);
        if (historyKey != softwareHistoryKey)
        {
            softwareHistoryKey = historyKey;
            softwarePrevious.Children.Clear();
            softwareHistory.Visibility = previousJobs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // A handoff result forces the history open; this code never collapses it, so an
            // expander the user opened stays open.
            if (previousJobs.Any(j => Data.L(j, "state", "") == "handoff")) softwareHistory.IsExpanded = true;
            foreach (var j in previousJobs)
            {
                softwarePrevious.Children.Add(Look.Label(Data.L(j, "name", Data.L(j, "software", "")) + " · " +
                    SoftwarePhase(Data.L(j, "state", "")), 14, Look.Paper, false));
                // The error text takes priority, with detail as the fallback, and the extra line
                // is added only when one of them is non-empty.
                var detail = Data.L(j, "error", Data.L(j, "detail", ""));
                if (detail.Length > 0) softwarePrevious.Children.Add(Look.Label(detail, 13, Look.Muted, false));
            }
        }
        UpdateSoftwareButtons();
    }

    void DrawSoftwareItems()
    {
        // Returns early while softwareItems hasn't been created yet.
        if (softwareItems == null) return;
        softwareItems.Children.Clear();
        // Rows without a category fall under the same "Программы" default that ShowSoftware uses
        // to build the category list.
        foreach (var r in softwareCatalog.Where(r => Data.L(r, "category", "Программы") == softwareCategory.SelectedItem as string))
        {
            var id = Data.L(r, "id", ""); var content = Column();
            content.Children.Add(Look.Label(Data.L(r, "name", ""), 14, Look.Paper, true));
            var description = Look.Label(Data.L(r, "description", ""), 13, Look.Muted, false); description.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(description);
            if (Data.L(r, "availability_note", "").Length > 0) content.Children.Add(Look.Label(Data.L(r, "availability_note", ""), 13, Look.Muted, false));
            var box = new CheckBox
            {
                Content = content, IsChecked = softwareSelection.Contains(id), Margin = new Thickness(0, 6, 0, 6),
                IsEnabled = (!r.ContainsKey("available") || Data.B(r, "available")) && !softwareJobs.Any(j => Data.L(j, "software", "") == id && !SoftwareFinished(Data.L(j, "state", "")))
            };
            // Removing before adding keeps each id in the selection at most once.
            box.Click += delegate { softwareSelection.Remove(id); if (box.IsChecked == true) softwareSelection.Add(id); UpdateSoftwareButtons(); };
            softwareItems.Children.Add(box);
        }
        if (softwareCatalog.Count == 0) softwareItems.Children.Add(Look.Label("Каталог программ пока пуст.", 13, Look.Muted, false));
    }

    void UpdateSoftwareButtons()
    {
        bool any = softwareSelection.Count > 0;
        // Reinstall is allowed only when every selected catalog row has its reinstall flag set;
        // selected ids with no catalog row don't block it.
        bool reinstall = any && softwareCatalog.Where(r => softwareSelection.Contains(Data.L(r, "id", ""))).All(r => Data.B(r, "reinstall"));
        installSelected.IsEnabled = !softwareBusy && any; reinstallSelected.IsEnabled = !softwareBusy && reinstall;
        // During a submission the queue and the catalog stop taking clicks as well as the buttons.
        softwareQueue.IsEnabled = softwareItems.IsEnabled = !softwareBusy;
        softwareCount.Text = any ? "Выбрано программ: " + softwareSelection.Count + (reinstall ? "" : " · Переустановка доступна не для всех выбранных программ.") : "";
    }

    void SubmitSelected(string op)
    {
        // Ids enter the selection only through checkboxes on catalog rows, and ShowSoftware prunes
        // ids that leave the catalog, so each lookup here finds its row.
        var selected = softwareSelection.Select(id => softwareCatalog.First(r => Data.L(r, "id", "") == id)).ToArray();
        SubmitSoftware(op, selected.Select(r => Data.L(r, "id", "")).ToArray(), selected.Select(r => Data.L(r, "name", "")).ToArray());
    }

    /// <summary>
    /// The confirmation lists one name per line, and the action word depends on op; any op other
    /// than install or reinstall is worded as removal from the queue.
    /// </summary>
    async void SubmitSoftware(string op, string[] items, string[] names)
    {
        if (softwareBusy || items.Length == 0) return;
        var action = op == "install" ? "Установить" : op == "reinstall" ? "Переустановить" : "Убрать из очереди";
        if (!Confirm(this, string.Join("\n", names), action + "?")) return;
        // Bumping the counter makes an in-flight poll drop its reply, which would reflect state
        // from before this request. Clearing softwareReading lets polling resume once softwareBusy
        // clears.
        int request = ++softwareRequest; softwareReading = false;
        softwareBusy = true; UpdateSoftwareButtons();
        try
        {
            var response = await agent.Request("software", new { op, items }, false, stop.Token);
            // Only install and reinstall ids are removed from the selection; cancel ids come from
            // queue rows, not from the checkboxes.
            if (op != "cancel") foreach (var id in items) softwareSelection.Remove(id);
            // Resetting the catalog key forces a catalog redraw, so the boxes of newly queued
            // programs disable at once.
            if (!finished && tab == 9 && request == softwareRequest) { softwareCatalogKey = null; ShowSoftware(response); }
        }
        catch (Exception e) { if (!finished && tab == 9 && request == softwareRequest) softwareStatus.Text = e.Message; }
        finally { softwareBusy = false; if (!finished && tab == 9) { UpdateSoftwareButtons(); nextSoftwareRead = DateTime.MinValue; } }
    }

    static string CheckedTelegramLink(Dictionary<string, object> state)
    {
        string link = Data.L(state, "link", "");
        if (!Data.B(state, "enabled")) return null;
        var link_m = Regex.Match(link, @"\Atg://proxy\?server=127\.0\.0\.1&port=([0-9]{1,5})&secret=dd[a-f0-9]{32}\z");
        int port;
        if (!link_m.Success || !int.TryParse(link_m.Groups[1].Value, out port) || port < 1024 || port > 65535) return null;
        return link;
    }
    /// <summary>
    /// Reads the open command registered for the tg protocol. It accepts only a quoted absolute
    /// path to Telegram.exe, an optional -workdir "dir" argument, and a trailing %1 or %L
    /// placeholder. The start info launches the exe directly with only the -workdir argument and no
    /// link; anything else returns null.
    /// </summary>
    static ProcessStartInfo ColdTelegram()
    {
        const uint assocF_IsProtocol = 0x1000, assocStr_Command = 1; uint length = 32768;
        var value = new StringBuilder((int)length);
        // A non-zero result means no association could be read, and the method gives up.
        if (AssocQueryString(assocF_IsProtocol, assocStr_Command, "tg", "open", value, ref length) != 0) return null;
        var match = Regex.Match(value.ToString(), @"\A""(?<exe>[A-Z]:[\\/][^""]*[\\/]Telegram\.exe)""(?:\s+(?<args>-workdir\s+""(?<dir>[A-Z]:[\\/][^""]*)""))?\s+(?:--\s+)?""?%[1L]""?\s*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return null;
        var exe = match.Groups["exe"].Value; var dir = match.Groups["dir"].Value;
        // Both the executable and any given working directory must exist on disk.
        if (!File.Exists(exe) || (dir.Length > 0 && !Directory.Exists(dir))) return null;
        return new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe),
            Arguments = match.Groups["args"].Value };
    }
    static bool TelegramRunning(string exe)
    {
        // Matches only processes in the caller's session whose main module path equals exe;
        // processes whose module can't be read are skipped.
        int session; using (var current = Process.GetCurrentProcess()) session = current.SessionId;
        foreach (var p in Process.GetProcessesByName("Telegram")) using (p)
            try { if (p.SessionId == session && string.Equals(p.MainModule.FileName, Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) return true; }
            catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { }
        return false;
    }
    /// <summary>
    /// True only when the window is in the foreground, visible and not minimized, and belongs to a
    /// Telegram process in this session whose full executable path matches the handler's. Any
    /// failure while looking it up gives false.
    /// </summary>
    static bool ActiveTelegram(IntPtr window, ProcessStartInfo handler)
    {
        if (handler == null || window == IntPtr.Zero || GetForegroundWindow() != window || !IsWindowVisible(window) || IsIconic(window)) return false;
        uint processId; GetWindowThreadProcessId(window, out processId); if (processId == 0) return false;
        try { using (var owner = Process.GetProcessById((int)processId))
            using (var current = Process.GetCurrentProcess())
                return owner.SessionId == current.SessionId && owner.ProcessName.Equals("Telegram", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFullPath(owner.MainModule.FileName), Path.GetFullPath(handler.FileName), StringComparison.OrdinalIgnoreCase);
        } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (System.ComponentModel.Win32Exception) { return false; } }
    static string TelegramStamp { get { return Path.Combine(Edition.DesktopProfile, "telegram-offered"); } }
    static bool ReserveTelegramOffer(string stamp) { Directory.CreateDirectory(Path.GetDirectoryName(stamp));
        // CreateNew creates the stamp atomically, so only one caller gets true; an existing stamp
        // gives false and other IO errors propagate.
        try { using (new FileStream(stamp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) return true; }
        catch (IOException) when (File.Exists(stamp)) { return false; } }
    /// <summary>
    /// Returns false only when ready fails before the stamp exists, so the caller can try again
    /// later. ready is checked again after reserving; if it fails then, the stamp stays and the
    /// offer is never delivered.
    /// </summary>
    static bool OfferOnce(string stamp, Func<bool> ready, Action deliver)
    {
        if (File.Exists(stamp)) return true;
        if (!ready()) return false;
        if (ReserveTelegramOffer(stamp) && ready()) deliver();
        return true;
    }
    async Task<bool> OpenTelegram(string link)
    {
        // openingTelegram blocks re-entry and also holds off the automatic offer while this method
        // waits.
        if (link == null || finished) return false; if (openingTelegram) return false; openingTelegram = true;
        // Without a tg command key in the registry, nothing could handle the link.
        try { using (var app = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"tg\shell\open\command")) { if (app == null) return false; }
            var handler = ColdTelegram();
            // A client that isn't running is started cold and polled every 250 ms for up to 60
            // seconds until it has a main window and is input-idle. The wait ends early if the
            // window closes, the link changes or the client exits.
            if (handler != null && !TelegramRunning(handler.FileName)) {
                using (var client = Process.Start(handler)) {
                    if (client == null) return false; var started = Stopwatch.StartNew(); bool ready = false;
                    while (started.Elapsed < TimeSpan.FromSeconds(60)) {
                        await Task.Delay(250);
                        if (finished || CheckedTelegramLink(telegramView) != link || client.HasExited) return false;
                        client.Refresh(); if (client.MainWindowHandle != IntPtr.Zero && client.WaitForInputIdle(0)) { ready = true; break; }
                    }
                    if (!ready || client.HasExited) return false;
                }
            }
            // Checked again after the awaits, since the agent may have changed or disabled the
            // link meanwhile.
            if (finished || CheckedTelegramLink(telegramView) != link) return false;
            // Reserving the stamp stops a later automatic offer; a failed write is ignored, and
            // offeredTelegram still blocks it for this run.
            try { offeredTelegram = true; ReserveTelegramOffer(TelegramStamp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose(); return true;
        } catch (System.ComponentModel.Win32Exception) { return false; } catch (InvalidOperationException) { return false;
        } catch (UnauthorizedAccessException) { return false; } catch (System.Security.SecurityException) { return false;
        } finally { openingTelegram = false; }
    }
    /// <summary>
    /// Stores the latest agent state in telegramView, which pending waits read to detect a changed
    /// link.
    /// </summary>
    void UpdateTelegram(Dictionary<string, object> state)
    {
        telegramView = state;
        var link = CheckedTelegramLink(state);
        // The status controls may not exist; in that case the automatic offer below is still
        // considered.
        if (telegramStatus != null) { var update = Data.L(state, "update", "");
            telegramStatus.Text = Data.L(state, "message", "Ожидаем ответ агента") + (update.Length > 0 ? "\nВерсия " + update + " готова к следующему запуску" : "");
            telegramOpen.IsEnabled = link != null && !openingTelegram; telegramCopy.IsEnabled = link != null; telegramToggle.IsEnabled = state != null;
            telegramToggle.Content = Data.B(state, "enabled") ? "Выключить прокси" : "Включить прокси"; }
        // Runs the automatic offer at most once per two-second probe window and never when
        // Edition.IsFixture is set.
        if (link != null && !offeredTelegram && !openingTelegram && !Edition.IsFixture &&
            (!telegramProbe.IsRunning || telegramProbe.Elapsed >= TimeSpan.FromSeconds(2))) OfferTelegram(link);
    }
    void OfferTelegram(string link)
    {
        // The offer is made only if the window in front right now belongs to the registered
        // Telegram executable. offeredTelegram becomes true once the stamp exists; a false result
        // lets a later update retry, and a caught exception leaves it unchanged.
        telegramProbe.Restart(); openingTelegram = true;
        try {
            var window = GetForegroundWindow(); var handler = ColdTelegram();
            offeredTelegram = OfferOnce(TelegramStamp, delegate { return !finished && CheckedTelegramLink(telegramView) == link && ActiveTelegram(window, handler); },
                delegate { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })?.Dispose(); });
        } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (System.ComponentModel.Win32Exception) { }
        catch (InvalidOperationException) { } catch (System.Security.SecurityException) { }
        finally { openingTelegram = false; }
    }
}
}
