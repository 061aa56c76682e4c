/*
 * Handles several dashboard duties over one shared agent connection: cancelling a power timer and
 * clearing its overlay, refreshing the usage history graph, the transfer page that sends picked
 * files to the single paired phone and lists transfers, and the protected-folder page together
 * with an elevated audit helper reached through a named pipe. Each async method captures a counter
 * (statusRequest, fileRequest, folderVersion) or the current range and tab before awaiting. It
 * applies its result only if those are unchanged and finished is still false, so replies that
 * arrive after navigation are dropped. Finish tears everything down and is meant to run last, and
 * Quit marks finished before shutting the shell down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Input;
using QRCoder;
using Forms = System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime;

namespace VMMonitor
{
    sealed partial class Dashboard : Window
    {
        // ── Files ─────────────────────────────────────────────
        /// <summary>
        /// Sequence number of the newest files read; only that read may draw, report an error or
        /// clear readingFiles.
        /// </summary>
        int fileRequest;
        bool readingFiles, sendingFiles;
        /// <summary>
        /// Id of the single paired device that picked files go to, or null when there is none.
        /// </summary>
        string fileDeviceId;
        /// <summary>
        /// Inbox folder from the last files reply; OpenInbox opens it only when it is rooted.
        /// </summary>
        string inboxPath;
        TextBlock noRecipient, recipientName, fileError, noTransfers;
        Button sendFiles, linkRecipient, enableTransfers, openInbox;
        StackPanel transferRows;

        // ── Folder protection ────────────────────────────────
        /// <summary>
        /// The audit helper's session: the pipe this dashboard serves and the line reader and
        /// writer on it; all null while no helper is connected.
        /// </summary>
        NamedPipeServerStream folderPipe;
        StreamWriter folderWriter;
        StreamReader folderReader;
        /// <summary>
        /// Bumped by FolderPage and by each change, so folder replies requested earlier are ignored.
        /// </summary>
        int folderVersion;
        StackPanel folderList;
        Button folderAdd;
        TextBlock folderNotice, folderAudit;
        /// <summary>
        /// The folders reply last drawn into folderList; null forces the next reply to be drawn.
        /// </summary>
        Dictionary<string, object> folderState;
        /// <summary>
        /// auditDeclined keeps polls from starting the helper until EnableFolderAudit;
        /// pollingFolders, folderReading and folderWriting each keep one run of their kind at a time.
        /// </summary>
        bool auditDeclined, pollingFolders, folderReading, folderWriting;
        DateTime nextFolderPoll, nextFolderRead;
        /// <summary>
        /// The latest write attempt, shown on the overlay until folderAuditNoticeUntil (UTC).
        /// </summary>
        string folderAuditNotice;
        DateTime folderAuditNoticeUntil;

        /// <summary>
        /// Asks the agent to cancel timer id. Unless the dashboard finished meanwhile, it then
        /// bumps statusRequest so a status reply already in flight no longer counts as current. It
        /// also resets nextStatus to DateTime.MinValue, the same way the other next* fields here
        /// are cleared to make their next check due.
        /// </summary>
        internal async Task CancelPowerTimer(string id)
        {
            await agent.Request("power/cancel", new { id }, false, System.Threading.CancellationToken.None);
            if (finished) return;
            statusRequest++;
            // The overlay is cleared only for the timer being cancelled; cancelling another id
            // leaves the sample and active timer shown. The comparison runs after the await, so it
            // uses whatever timer is active once the agent replies.
            if (PowerTimerId == id)
            {
                showSample = false;
                sampleHold.Stop();
                activeTimer = null;
                RenderOverlay();
            }
            nextStatus = DateTime.MinValue;
        }
        /// <summary>
        /// activeTimer is read once into a local so the null check and the id lookup see the same
        /// object; yields null when no timer is active.
        /// </summary>
        internal string PowerTimerId
        {
            get { var timer = activeTimer; return timer != null ? Data.L(timer, "id")
: null; }
        }
        /// <summary>
        /// Loads a fresh hardware snapshot, then the history samples for the current range.
        /// historyBusy keeps a single refresh running, and the early exit leaves nextHistory
        /// unchanged.
        /// </summary>
        async Task RefreshHistory()
        {
            if (historyBusy) return;
            historyBusy = true;
            // Range and the skip-empty setting are captured before awaiting, so the reply can be
            // matched against the settings it was requested with.
            var requested = range;
            var skipEmpty = Data.SkipEmptyGraphs;
            // Schedules the next refresh before the requests start: 4 seconds for live, 12 for
            // hour, 90 for any other range. A failing request therefore still waits that long
            // before the next try.
            nextHistory = DateTime.UtcNow.AddSeconds(range == "live" ? 4 : range == "hour" ?
                12 : 90);
            try
            {
                hardware = await agent.Request("snapshot");
                // Details are requested only when the snapshot reports history_details, and
                // online_only is added only on top of details. With skipEmpty set but no details,
                // the query stays as history?range=hour&buckets=144 for the hour range.
                var details = Data.B(hardware, "history_details") ? "&details=1" : string.Empty;
                if (details.Length > 0 && skipEmpty) details += "&online_only=1";
                var result = await agent.Request("history?range=" + requested + "&buckets=144" + details);
                // If the range or skip setting changed during the awaits, the reply is discarded
                // and nextHistory is cleared so a refresh for the new settings is due at once.
                // hardware has already been replaced by the snapshot either way.
                if (requested != range || skipEmpty != Data.SkipEmptyGraphs || finished)
                {
                    nextHistory = DateTime.MinValue;
                    return;
                }
                history = Data.Rows(result, "samples");
                // The samples are stored regardless of tab, but drawing and warnings happen only
                // while tab 0 is showing.
                if (tab == 0) DrawHistory();
            }
            catch (Exception ex)
            {
                if (!finished && tab == 0) Warn(ex.Message);
            }
            finally
            {
                historyBusy = false;
            }
        }
        /// <summary>
        /// finished is set first so continuations that resume later skip their UI work. stop is
        /// cancelled before agent is disposed and is disposed only after it, so the token handed to
        /// pending requests stays valid while the agent shuts down.
        /// </summary>
        public void Finish()
        {
            finished = true;
            peerAssist?.Close();
            CloseLiveWindow();
            CloseFolderAudit();
            CloseCpuSensors();
            cpuLiveDeadline.Stop();
            tick.Stop();
            vpnWatch.Stop();
            // The handler is detached only when zapretStarted says it was attached.
            if (zapretStarted) NetworkChange.NetworkAddressChanged -= OnZapretAddressChange;
            zapretPipe?.Dispose();
            hudDeadline.Stop();
            sampleHold.Stop();
            thermalAlarm.Dispose();
            thermalTestAlarm.Dispose();
            retiring?.Close();
            powerOverlay?.Close();
            sample?.Close();
            stop.Cancel();
            agent.Dispose();
            stop.Dispose();
        }
        /// <summary>
        /// finished is set before shutdown so async continuations resuming during shutdown leave
        /// the UI alone.
        /// </summary>
        void Quit() { finished = true; Shell.Shutdown(); }
        /// <summary>
        /// Builds the transfer page: the send panel, inbox header, error line and transferRows.
        /// Bumping fileRequest makes any RefreshFiles still awaiting ignore its reply. fileCards is
        /// cleared because its views were added to the previous transferRows, and readingFiles is
        /// reset so the new page can start a read at once.
        /// </summary>
        void Files()
        {
            fileRequest++;
            readingFiles = false; fileCards.Clear();
            var commands = Column();
            Heading(commands, "Отправить на телефон"); noRecipient = Look.Label("Для передачи файлов привяжите телефон к этому компьютеру.", 14,
                Look.Muted, false); noRecipient.Margin = new Thickness(0, 8, 0, 0);
            commands.Children.Add(noRecipient);
            var actions = Row();
            recipientName = Look.Label("", 14,
                Look.Paper, false); recipientName.VerticalAlignment = VerticalAlignment.Center;
            recipientName.Margin = new Thickness(0, 0, 14, 6);
            // All three action buttons are always created; UpdateFileRecipients then decides from
            // status which are visible.
            sendFiles = Look.Button("Выбрать файлы…", async () => await ChooseFiles(), true);
            linkRecipient = Look.Button("Привязать телефон", () => { Navigate(1); }, true);
            enableTransfers = AsyncButton("Разрешить управление…", ToggleControl, false);
            actions.Children.Add(recipientName); actions.Children.Add(sendFiles);
            actions.Children.Add(linkRecipient); actions.Children.Add(enableTransfers);
            commands.Children.Add(actions);
            var goal = Look.Label("Если нет прямой связи с телефоном по локальной сети, ПК сразу загружает файл на сервер. Копия хранится до трёх суток. Лимит временного хранилища — 25 ГиБ на привязанный ПК. После отказа или подтверждённого получения серверная копия удаляется.", 13,
                Look.Muted, false);
            goal.TextWrapping = TextWrapping.Wrap;
            goal.Margin = new Thickness(0, 6, 0, 0);
            commands.Children.Add(goal);
            page.Children.Add(Look.Box(commands, 20));
            var header = new DockPanel
            { Margin = new Thickness(0, 6, 0, 10) };
            openInbox = Look.Button("Открыть полученные", OpenInbox, false);
            openInbox.ToolTip = "Открыть папку полученных файлов в Проводнике";
            openInbox.Margin = new Thickness(12, 0, 0, 0);
            // Stays disabled until DrawTransfers receives a rooted inbox path.
            openInbox.IsEnabled = false;
            DockPanel.SetDock(openInbox, Dock.Right);
            header.Children.Add(openInbox);
            var title = Look.Label("Передачи", 20,
                Look.Paper, true);
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title); page.Children.Add(header);
            fileError = Look.Label("", 13,
                Look.Gold, false);
            fileError.Margin = new Thickness(0, 0, 0, 8);
            fileError.Visibility = Visibility.Collapsed;
            page.Children.Add(fileError);
            noTransfers = Look.Label("Загрузка списка передач…", 14, Look.Muted, false);
            page.Children.Add(noTransfers);
            transferRows = Column(); page.Children.Add(transferRows);
            UpdateFileRecipients();
            // The list is read only when running; otherwise noTransfers keeps its loading text.
            if (running) _ = RefreshFiles();
        }
        /// <summary>
        /// Derives the send panel from status. A recipient exists only when exactly one device is
        /// paired, and sending also needs control_enabled. One device with control off shows its
        /// name, the enable-control button and the hint to allow control. Two devices leave
        /// fileDeviceId null, show the hint to keep one device and relabel the link button. A
        /// status with no devices key shows the waiting text and hides the link button.
        /// </summary>
        void UpdateFileRecipients()
        {
            var devices = Data.Rows(status, "devices");
            fileDeviceId = devices.Count == 1 ? Data.L(devices[0], "id") : null;
            var available = !string.IsNullOrEmpty(fileDeviceId);
            // loaded separates a status that has not arrived yet from one whose device list is
            // empty.
            var loaded = status.ContainsKey("devices");
            var canControl = Data.B(status, "control_enabled");
            recipientName.Text = available ? "Получатель  ·  " + Data.L(devices[0],
                "name", "Телефон") : "";
            recipientName.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            noRecipient.Text = !loaded ? "Ожидание сведений о привязанных устройствах…" : available ? "Для обмена файлами разрешите управление с привязанного телефона." :
                devices.Count > 1 ? "Для обмена файлами оставьте одно устройство в списке привязанных телефонов." : "Для передачи файлов привяжите телефон к этому компьютеру.";
            noRecipient.Visibility = available && canControl ? Visibility.Collapsed : Visibility.Visible;
            linkRecipient.Visibility = loaded && !available ? Visibility.Visible : Visibility.Collapsed;
            linkRecipient.Content = devices.Count > 1 ? "Открыть устройства" : "Привязать телефон";
            // The automation name follows the relabelled content so assistive tools announce the
            // current label.
            AutomationProperties.SetName(linkRecipient, (string)linkRecipient.Content);
            sendFiles.Visibility = available && canControl ? Visibility.Visible : Visibility.Collapsed;
            // Disabled while sendingFiles is set, so a second dialog cannot start during a send
            // batch.
            sendFiles.IsEnabled = available && canControl && !sendingFiles;
            enableTransfers.Visibility = available && !canControl ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Sends the picked files one after another to the device captured before the dialog
        /// opened, so a status change during the batch does not redirect it. Re-entry is refused,
        /// and nothing is sent when control is off or there is no single recipient.
        /// </summary>
        async Task ChooseFiles()
        {
            var deviceId = fileDeviceId;
            if (sendingFiles || !Data.B(status, "control_enabled") || string.IsNullOrEmpty(deviceId)) return;
            var dialog = new OpenFileDialog
            {
                Title = "Выберите файлы для передачи на телефон",
                Multiselect = true,
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = "Все файлы (*.*)|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;
            sendingFiles = true;
            UpdateFileRecipients();
            var errors = new List<string>();
            try
            {
                // A failure on one file is recorded with its file name and the loop moves on. If
                // the dashboard has finished, the whole batch stops and no warning is shown.
                foreach (var path in dialog.FileNames)
                {
                    try
                    {
                        await agent.Request("files/send", new { path, device_id = deviceId,
                            allow_spool = true }, false, stop.Token);
                    }
                    catch (Exception ex)
                    {
                        if (finished) return;
                        errors.Add(Path.GetFileName(path) + " — " + ex.Message);
                    }
                }
                // Forces a refresh even if a read is already running so the new transfers appear;
                // skipped once the user has left tab 6.
                if (tab == 6) await RefreshFiles(true);
            }
            finally
            {
                // sendingFiles is always cleared, even on an early return. The panel and the
                // combined error list are touched only while tab 6 is still showing, so errors are
                // dropped after navigation.
                sendingFiles = false;
                if (!finished && tab == 6)
                {
                    UpdateFileRecipients();
                    if (errors.Count > 0) Warn(string.Join("\n", errors));
                }
            }
        }
        /// <summary>
        /// Opens the inbox folder through the shell, creating it first if it is missing. Nothing
        /// happens unless the agent supplied a rooted path, and any failure becomes a warning.
        /// </summary>
        void OpenInbox()
        {
            try
            {
                if (string.IsNullOrEmpty(inboxPath) || !Path.IsPathRooted(inboxPath)) return;
                Directory.CreateDirectory(inboxPath);
                Process.Start(new ProcessStartInfo(inboxPath) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) { Warn(ex.Message); }
        }
        /// <summary>
        /// Sends a per-transfer action from a card, then reloads the list whether or not the action
        /// succeeded, so the cards match the agent's state.
        /// </summary>
        async Task ManageFile(string id, string action)
        {
            try
            {
                await agent.Request("files/manage", new { id, action }, false, stop.Token);
            }
            catch (Exception ex)
            {
                if (!finished && tab == 6) Warn(ex.Message);
            }
            if (!finished && tab == 6) await RefreshFiles(true);
        }
        /// <summary>
        /// Each call takes a new fileRequest number, and only the newest request may draw results
        /// or the error or clear readingFiles. If read 5 is in flight and a forced read makes it 6,
        /// read 5 is ignored on return and readingFiles stays set until read 6 ends.
        /// </summary>
        async Task RefreshFiles(bool force = false)
        {
            if (readingFiles && !force) return;
            var request = ++fileRequest;
            readingFiles = true;
            try
            {
                var result = await agent.Request("files", null, false, stop.Token);
                if (!finished && tab == 6 && request == fileRequest)
                {
                    fileError.Visibility = Visibility.Collapsed;
                    DrawTransfers(result);
                }
            }
            catch (Exception ex)
            {
                if (!finished && tab == 6 && request == fileRequest)
                {
                    fileError.Text = "Не удалось обновить список. " + ex.Message;
                    fileError.Visibility = Visibility.Visible;
                    // The error replaces the empty-list text, and existing cards stay as they
                    // were.
                    noTransfers.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                if (request == fileRequest) readingFiles = false;
            }
        }
        /// <summary>
        /// Reconciles transferRows with the agent's list by id. Cards whose id disappeared are
        /// removed, new ids get a card, and every card is updated and moved to its list position,
        /// so existing views are reused rather than rebuilt.
        /// </summary>
        void DrawTransfers(Dictionary<string, object> result)
        {
            inboxPath = Data.L(result, "inbox");
            openInbox.IsEnabled = Path.IsPathRooted(inboxPath);
            var transfers = Data.Rows(result, "transfers");
            noTransfers.Text = "Передач пока нет.";
            noTransfers.Visibility = transfers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The ToArray copy lets cards be removed from fileCards while walking its keys.
            var ids = new HashSet<string>(transfers.Select(row => Data.L(row, "id")));
            foreach (var id in fileCards.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                transferRows.Children.Remove(fileCards[id].View);
                fileCards.Remove(id);
            }
            var devices = Data.Rows(status, "devices");
            var index = 0;
            foreach (var row in transfers)
            {
                var id = Data.L(row, "id");
                if (!fileCards.TryGetValue(id, out var card))
                {
                    // The callback captures this transfer's id, so the card's buttons call
                    // ManageFile for that transfer.
                    card = new FileTransferCard(action => ManageFile(id, action));
                    fileCards.Add(id, card);
                }
                var device = devices.FirstOrDefault(item => Data.L(item, "id") ==
                    Data.L(row, "device_id"));
                // Card actions are allowed only when exactly one device is paired, that device is
                // the transfer's device, and control is enabled.
                card.Update(row, Data.L(device, "name", "Телефон"),
                    devices.Count == 1 && device != null && Data.B(status, "control_enabled"));
                // Only cards out of place are moved, so unchanged rows are not detached on every
                // refresh. For old order A,B and new order B,A, B is moved to 0, after which A
                // already sits at 1.
                if (transferRows.Children.IndexOf(card.View) != index)
                {
                    transferRows.Children.Remove(card.View);
                    transferRows.Children.Insert(index, card.View);
                }
                index++;
            }
        }
        /// <summary>
        /// Clears the declined flag and per-folder failures, makes the next poll due immediately,
        /// and starts one.
        /// </summary>
        void EnableFolderAudit()
        { auditDeclined = false; failedAudits.Clear(); nextFolderPoll = DateTime.MinValue; _ = PollFolderAudit(); }
        /// <summary>
        /// Disposes the pipe and forgets both path sets. The next poll with active folders then
        /// opens a new helper session and re-adds every folder.
        /// </summary>
        void CloseFolderAudit()
        {
            folderPipe?.Dispose();
            folderPipe = null; folderWriter = null; folderReader = null;
            auditedPaths.Clear(); recordedAudits.Clear();
        }
        /// <summary>
        /// Creates a pipe named with a random nonce and starts the helper elevated with that nonce.
        /// It waits up to 15 seconds for the connection, then loads the paths the helper already
        /// audits into recordedAudits. folderPipe is assigned before the helper starts, so a
        /// failure here leaves the pipe for the caller's cleanup.
        /// </summary>
        async Task OpenFolderAudit()
        {
            var nonce = Guid.NewGuid().ToString("N");
            var security = new PipeSecurity();
            // Inheritance is blocked and inherited rules are dropped, so only the two rules below
            // apply: network logons are denied and the current user gets full control.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
            using (var identity = WindowsIdentity.GetCurrent())
                security.AddAccessRule(new PipeAccessRule(identity.User,
                    PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            var pipe = folderPipe = new NamedPipeServerStream("VMMonitor.FolderAudit." + nonce,
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
            var helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMMonitorFolderAudit.exe");
            // runas with UseShellExecute asks Windows for elevation. If the user refuses,
            // Process.Start throws a Win32Exception that PollFolderAudit turns into a status
            // message.
            var start = new ProcessStartInfo(helper, "--session " + nonce)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            // Process.Start runs on the thread pool so the UI thread is not blocked during the
            // elevation prompt. Disposing the Process handle does not stop the helper.
            using (await Task.Run(() => Process.Start(start)))
            {
                var connection = pipe.WaitForConnectionAsync();
                // After 15 seconds without a client an IOException is thrown, and the pending
                // connect is ended when the caller's cleanup disposes the pipe.
                if (await Task.WhenAny(connection, Task.Delay(15000)) != connection)
                    throw new IOException("Помощник аудита не подключился.");
                await connection;
            }
            var encoding = new UTF8Encoding(false);
            // Reader and writer leave the pipe open when disposed. UTF-8 without a BOM and
            // AutoFlush send each written line at once.
            folderReader = new StreamReader(pipe, encoding, false, 4096, true);
            folderWriter = new StreamWriter(pipe, encoding, 4096, true) { AutoFlush = true };
            var response = ArrayOf(await FolderAuditRequest("list", null), "entries");
            if (response != null) foreach (var item in response.OfType<string>()) recordedAudits.Add(item);
        }
        /// <summary>
        /// Performs one exchange: writes op and path as one serialized line and reads exactly one
        /// line back, waiting up to three minutes. A reply is matched to its request only by order,
        /// so calls must not overlap; pollingFolders keeps PollFolderAudit to one run at a time.
        /// </summary>
        async Task<Dictionary<string, object>> FolderAuditRequest(string op, string path)
        {
            await folderWriter.WriteLineAsync(Data.Serialize(new { op, path }));
            var pending = folderReader.ReadLineAsync();
            if (await Task.WhenAny(pending, Task.Delay(TimeSpan.FromMinutes(3))) != pending)
                throw new IOException("Истекло время ожидания аудита Windows.");
            var line = await pending;
            // A null line means the helper closed its end of the pipe.
            if (line == null) throw new IOException("Помощник аудита остановлен.");
            return Data.Parse(line);
        }
        /// <summary>
        /// Keeps the helper's audited paths in step with the agent's active folders and reads
        /// recent events. Each run fetches folders, opens the helper if needed, removes inactive
        /// paths, adds new ones, then polls. A run comes at most every 2 seconds with a session
        /// open and every 3 without, and never in the fixture edition.
        /// </summary>
        async Task PollFolderAudit()
        {
            if (pollingFolders || finished || Edition.IsFixture || DateTime.UtcNow < nextFolderPoll) return;
            pollingFolders = true;
            nextFolderPoll = DateTime.UtcNow.AddSeconds(folderPipe == null ? 3 : 2);
            try
            {
                var folders = await agent.Request("folders");
                if (finished)
                    return;
                var targets = new HashSet<string>(Data.Rows(folders, "folders")
                    .Where(r => Data.L(r, "state") == "active")
                    .Select(r => Data.L(r, "path")), StringComparer.OrdinalIgnoreCase);
                // Failures for folders that are no longer active are forgotten, so protecting such
                // a folder again later retries it.
                foreach (var path in failedAudits.Keys.Except(targets, StringComparer.OrdinalIgnoreCase).ToArray())
                    failedAudits.Remove(path);
                if (folderPipe == null)
                {
                    // No helper is started when nothing is active or the user has declined, and
                    // the status text is then left unchanged.
                    if (targets.Count == 0 || auditDeclined) return;
                    FolderAuditStatus = "Ожидаем разрешение Windows на уведомления.";
                    await OpenFolderAudit();
                }
                // recordedAudits includes paths the helper listed at connect time, so leftovers
                // from an earlier session are removed too. A path is forgotten only once the
                // helper confirms removal; otherwise it is retried on the next poll.
                foreach (var stale in recordedAudits.Except(targets, StringComparer.OrdinalIgnoreCase).ToArray())
                {
                    var removed = await FolderAuditRequest("remove", stale);
                    if (Data.B(removed, "available") || Data.L(removed, "status") == "removed")
                    { auditedPaths.Remove(stale); recordedAudits.Remove(stale); }
                }
                // Folders that already failed are skipped until EnableFolderAudit clears them or
                // they stop being active.
                foreach (var target in targets.Where(p => !auditedPaths.Contains(p) && !failedAudits.ContainsKey(p)))
                {
                    var added = await FolderAuditRequest("add", target);
                    if (Data.B(added, "available")) { auditedPaths.Add(target); recordedAudits.Add(target); }
                    else failedAudits[target] = Data.L(added, "status") == "not_folder_owner" ?
                        "для аудита нужен владелец папки" : "Windows не разрешила аудит";
                }
                // With no active folders, the session closes after the removals above have run.
                if (targets.Count == 0)
                {
                    CloseFolderAudit();
                    FolderAuditStatus = "Нет папок для уведомлений.";
                    return;
                }
                var response = await FolderAuditRequest("poll", null);
                // Status priority is listed per-folder failures first, then an unavailable poll,
                // then whether events have been observed.
                if (failedAudits.Count != 0)
                    FolderAuditStatus = "Оповещения недоступны для этих папок.\n" + string.Join("\n",
                        failedAudits.Select(p => p.Key + " · " + p.Value));
                else if (!Data.B(response, "available"))
                    FolderAuditStatus = "Оповещения недоступны. Windows не предоставляет события отказа.";
                else
                    FolderAuditStatus = Data.B(response, "observed") ? "Windows передаёт события о заблокированных изменениях." : "Аудит настроен. Подтверждённые отказы ожидаются.";
                // Takes the latest event with a process whose path falls inside an active folder.
                // A match is the folder itself or a path below it plus a backslash, so for C:\Data
                // the path C:\Data\a.txt matches and C:\DataOld does not.
                var recent = Data.Rows(response, "events").LastOrDefault(r =>
                    !string.IsNullOrEmpty(Data.L(r, "process")) && targets.Any(p =>
                        Data.L(r, "path").Equals(p, StringComparison.OrdinalIgnoreCase) ||
                        Data.L(r, "path").StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase)));
                if (recent != null)
                {
                    var source = targets.First(p => Data.L(recent, "path").Equals(p, StringComparison.OrdinalIgnoreCase) ||
                        Data.L(recent, "path").StartsWith(p + "\\", StringComparison.OrdinalIgnoreCase));
                    // Long folder paths are cut to the last name, and a name still over 50
                    // characters becomes 47 characters plus an ellipsis, so a 60-character name
                    // ends at 48.
                    if (source.Length > 50) source = Path.GetFileName(source);
                    if (source.Length > 50) source = source.Substring(0, 47) + "…";
                    folderAuditNotice = Data.L(recent, "process") + " пытался изменить папку «" +
                        source + "».\nЧтобы разрешить изменения, уберите папку во вкладке «Защита папок».";
                    // The notice stays on the overlay for 12 seconds.
                    folderAuditNoticeUntil = DateTime.UtcNow.AddSeconds(12); RenderOverlay();
                }
            }
            catch (Exception ex)
            {
                // auditOpen is true for any failure after OpenFolderAudit created the pipe, a
                // refused elevation included. Auditing is then marked declined, so later polls do
                // not start the helper until EnableFolderAudit. An agent failure with no pipe
                // leaves auditDeclined as it was.
                var auditOpen = folderPipe != null;
                CloseFolderAudit();
                if (auditOpen) auditDeclined = true;
                // Native error code 1223 gets the permission message; other errors show their own
                // message.
                FolderAuditStatus = ex is Win32Exception win && win.NativeErrorCode == 1223 ?
                    "Оповещения недоступны. Требуется разрешение Windows." :
                    "Оповещения недоступны. " + ex.Message;
            }
            finally { pollingFolders = false; }
        }
        /// <summary>
        /// Bumping folderVersion makes earlier replies stale. Clearing folderState forces the list
        /// to be drawn into the new folderList even if the response is unchanged.
        /// </summary>
        void FolderPage()
        {
            folderVersion++; folderState = null;
            var add = Column(); Heading(add, "Защищённые папки", "Защита ограничивает запись, переименование и удаление папки и её содержимого на этом ПК.");
            folderAdd = Look.Button("Выбрать папку на ПК",
                ChooseProtectedFolder, true);
            folderAdd.HorizontalAlignment = HorizontalAlignment.Left; add.Children.Add(folderAdd);
            folderNotice = Look.Label("Получаем список…", 13, Look.Muted, false);
            add.Children.Add(folderNotice); folderList = Column(); add.Children.Add(folderList);
            page.Children.Add(Look.Box(add, 20));
            var audit = Column(); Heading(audit, "Попытки изменить защищённые файлы");
            folderAudit = Look.Label(FolderAuditStatus, 13, Look.Muted, false);
            audit.Children.Add(folderAudit);
            // The label copies FolderAuditStatus right after the poll starts; later changes show
            // up when RefreshFolderPage runs.
            var auditButton = Look.Button("Включить уведомления о попытках", () =>
            { EnableFolderAudit(); folderAudit.Text = FolderAuditStatus; }, false);
            auditButton.HorizontalAlignment = HorizontalAlignment.Left;
            audit.Children.Add(auditButton); page.Children.Add(Look.Box(audit, 20));
            nextFolderRead = DateTime.MinValue;
            _ = RefreshFolderPage();
        }
        /// <summary>
        /// The audit status is copied to the page on every call, even during a read or write. The
        /// folder list is then read at most once at a time, with the next read scheduled 3 seconds
        /// ahead.
        /// </summary>
        async Task RefreshFolderPage()
        {
            folderAudit.Text = FolderAuditStatus;
            if (folderReading || folderWriting) return;
            var version = folderVersion;
            folderReading = true;
            nextFolderRead = DateTime.UtcNow.AddSeconds(3);
            try
            {
                var result = await agent.Request("folders", null, false, stop.Token);
                if (!finished && tab == 8 && version == folderVersion)
                    ShowFolderState(result);
            }
            catch (Exception ex)
            { if (!finished && tab == 8 && version == folderVersion) folderNotice.Text = ex.Message; }
            finally { folderReading = false; }
        }
        /// <summary>
        /// Missing or unknown states fall to the generic label.
        /// </summary>
        static string FolderStateLabel(string state)
        {
            switch (state)
            {
                case "applying": return "Применяется защита";
                case "active": return "Защита включена";
                case "removing": return "Снимается защита";
                case "recovery": return "Требуется восстановление прав";
                case "error": return "Ошибка защиты";
                default: return "Состояние уточняется";
            }
        }
        /// <summary>
        /// folderAdd and the empty-list text follow every response, disabled while a write runs or
        /// any folder is applying or removing. The list and its remove buttons are rebuilt only
        /// when the serialized response differs from the last one shown.
        /// </summary>
        void ShowFolderState(Dictionary<string, object> response)
        {
            var rows = Data.Rows(response, "folders");
            var busy = folderWriting || rows.Any(r => Data.L(r, "state") == "applying" ||
                Data.L(r, "state") == "removing");
            folderAdd.IsEnabled = !busy;
            folderNotice.Text = rows.Count == 0 ? "Защищённых папок пока нет." : "";
            if (folderState != null && Data.Serialize(folderState) == Data.Serialize(response))
                return;
            folderState = response; folderList.Children.Clear();
            foreach (var row in rows)
            {
                var path = Data.L(row, "path");
                var state = Data.L(row, "state");
                var card = Column(); Heading(card, path);
                var detail = Data.L(row, "detail");
                card.Children.Add(Look.Label(FolderStateLabel(state) + (detail.Length > 0 ? " · " + detail : ""), 13,
                    Look.Muted, false));
                // Each remove button captures its own row's path.
                var button = Look.Button("Снять защиту", () => ChangeProtectedFolder("remove", path), false);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.IsEnabled = !busy; card.Children.Add(button);
                folderList.Children.Add(Look.Box(card, 20));
            }
        }
        /// <summary>
        /// The dialog is disposed after use, and only an OK result proceeds.
        /// </summary>
        void ChooseProtectedFolder()
        {
            using (var dialog = new Forms.FolderBrowserDialog
            {
                Description = "Выберите папку для защиты",
                ShowNewFolderButton = false
            })
                if (dialog.ShowDialog() == Forms.DialogResult.OK) ChangeProtectedFolder("add", dialog.SelectedPath);
        }
        /// <summary>
        /// A button callback, so it is async void, with agent errors caught below. After
        /// confirmation it bumps folderVersion so an in-flight read is ignored, disables the list
        /// and add button, and sends the change.
        /// </summary>
        async void ChangeProtectedFolder(string op, string path)
        {
            if (folderWriting) return;
            var protectFolder = op == "add";
            var action = protectFolder ? "Защитить папку?" : "Снять защиту?";
            if (!Confirm(this, path + "\n\n" + (protectFolder ? "Windows ограничит запись и удаление в этой папке." : "Windows снимет ограничения, добавленные при включении защиты."),
                action)) return;
            var version = ++folderVersion;
            folderWriting = true;
            folderList.IsEnabled = folderAdd.IsEnabled = false;
            try
            {
                var result = await agent.Request("folders", new { op, path }, false, stop.Token);
                if (!finished && tab == 8 && version == folderVersion)
                {
                    // folderWriting is cleared before drawing so ShowFolderState judges busy from
                    // folder states alone.
                    folderWriting = false; ShowFolderState(result);
                }
            }
            catch (Exception ex)
            { if (!finished && tab == 8 && version == folderVersion) Warn(ex.Message); }
            finally
            {
                // Even after an error, the list is re-enabled and a read is forced so the page
                // catches up, and folderAdd regains its state from that read. On another tab only
                // folderWriting is reset.
                folderWriting = false;
                if (!finished && tab == 8)
                {
                    folderList.IsEnabled = true;
                    nextFolderRead = DateTime.MinValue;
                    await RefreshFolderPage();
                }
            }
        }
    }
}
