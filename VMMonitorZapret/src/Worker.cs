/*
 * Runs as a background process that keeps one network-unblocking configuration working and reports
 * to a client over a named pipe. Main checks the arguments, connects to the pipe and confirms its
 * owner, then Run starts Commands, which reads one-byte commands, and loops on Cycle. Commands and
 * the loop share mode, check, scan, skip, canSkip, requested and retiring under gate, and a
 * command cancels the running pass through operation so the loop picks it up at once. Cycle either
 * installs an update, stops the engine, runs a manual configuration, applies a fallback after a
 * skip, re-checks the saved choice, or sweeps every configuration through Diagnose. Choices
 * persist in files that share one per-channel path and differ by suffix, and every status goes out
 * as one JSON line through Report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;

namespace VMMonitor.Zapret
{
    internal sealed class Worker
    {
        /// <summary>
        /// Returns an identifier that differs between boots: the boot counter that Windows keeps
        /// in the registry, prefixed with "boot-", or, without it, today's UTC date, which then
        /// stays the same for the whole day.
        /// </summary>
        private static string BootId()
        {
            using (var control = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
            {
                return "boot-" + (control?.GetValue("BootId")?.ToString() ?? DateTime.UtcNow.Date.ToString("yyyyMMdd"));
            }
        }

        /// <summary>
        /// Together with sid, this builds the channel name that the pipe and the state file paths
        /// are derived from.
        /// </summary>
        private readonly string edition;
        private readonly string sid;
        private readonly string packages;
        private readonly string state;
        private readonly StreamWriter output;
        private readonly Engine engine = new Engine();
        /// <summary>
        /// Guards the fields that Commands writes on its own task: check, scan, skip, canSkip,
        /// mode, requested, retiring and operation.
        /// </summary>
        private readonly object gate = new object();
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private CancellationTokenSource operation;
        /// <summary>
        /// Pending request for an update check; Run takes it and clears it at the start of each
        /// pass.
        /// </summary>
        private bool check;
        /// <summary>
        /// Pending request for a full sweep; Run clears it only on a pass in mode 'a', so a request
        /// made in mode 'p' survives until auto mode returns.
        /// </summary>
        private bool scan;
        private bool servicesClean;
        private bool retiring;
        /// <summary>
        /// Holds '\0' until the first mode command arrives, then 'a', 'p' or 'd'; Run does no work
        /// in the '\0' state.
        /// </summary>
        private char mode;
        /// <summary>
        /// Exclusive handle on the engine lock file, held only while this worker owns the engine in
        /// mode 'a'.
        /// </summary>
        private FileStream ownership;
        private FlowsealPackage pack;
        /// <summary>
        /// Package the saved selection belongs to; the saved choice is reused only while pack has
        /// the same version.
        /// </summary>
        private FlowsealPackage savedPack;
        private string selected;
        /// <summary>
        /// Counts failed checks of the saved selection; reaching 2 in Cycle falls through to a new
        /// sweep.
        /// </summary>
        private int failures;
        private string manual;
        private string requested;
        /// <summary>
        /// Number of targets the saved selection reached, from the third line of the selection
        /// file; later checks must reach at least this many.
        /// </summary>
        private int coverage = 1;
        private string lastVersion;
        /// <summary>
        /// Version whose sweep found no confirmed configuration; automatic sweeps are skipped for
        /// it until a request, a manual choice or a network recovery clears it.
        /// </summary>
        private string blockedVersion;
        private bool offline;
        private bool skip;
        private bool canSkip;
        private string boot;
        private bool bootPending;
        /// <summary>
        /// The three sweep fields keep a partial sweep across cancelled passes, so Diagnose resumes
        /// when sweepVersion still equals the package version.
        /// </summary>
        private string sweepVersion;
        /// <summary>
        /// Last recorded sweep results and their version (lastVersion); Report shows them only
        /// while the current package has that version.
        /// </summary>
        private Dictionary<string, string> previous = new Dictionary<string, string>();
        private Dictionary<string, string> sweepResults;
        private Dictionary<string, Score> sweepScores;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        internal Worker(string edition, string sid, StreamWriter output)
        {
            this.edition = edition;
            this.sid = sid;
            this.output = output;
            packages = Path.Combine(WorkerTask.Storage, "packages");
            state = Path.Combine(WorkerTask.Storage, WorkerTask.Channel(edition, sid) + ".selection");
        }

        /// <summary>
        /// Writes one JSON object as a line. When no results are passed, the stored ones are shown
        /// only for their own version, and best is filled only when the saved selection belongs to
        /// the current package. The overlay flag is set by notify, by passed results or by an open
        /// skip.
        /// </summary>
        private void Report(string title, Dictionary<string, string> results = null,
                            bool busy = false, bool update = false, bool applied = false,
                            bool notify = false)
        {
            output.WriteLine(json.Serialize(new
            {
                title,
                busy,
                update,
                applied,
                skippable = canSkip,
                overlay = notify || results != null || canSkip,
                results = results ?? (pack?.Version == lastVersion ? previous : null),
                catalog = pack == null ? null : pack.Strategies.Keys.ToArray(),
                version = pack?.Version,
                selection = manual ?? "auto",
                best = savedPack?.Version == pack?.Version ? selected : null,
                active = engine.Active
            }));
        }

        /// <summary>
        /// Ends a sweep, whether it finished or was skipped: it discards the partial progress and
        /// writes the boot id, so the next Load sees the boot as already handled and bootPending
        /// stays false.
        /// </summary>
        private void EndSweep()
        {
            lock (gate) { canSkip = false; skip = false; }
            sweepVersion = null;
            WriteState(state + ".boot", boot);
            bootPending = false;
        }

        /// <summary>
        /// Writes to a ".new" file first and then replaces or moves it into place, so an
        /// interrupted write leaves the previous content in the target file.
        /// </summary>
        private static void WriteState(string path, string content)
        {
            string pending = path + ".new";
            File.WriteAllText(pending, content);
            if (File.Exists(path)) File.Replace(pending, path, null);
            else File.Move(pending, path);
        }

        /// <summary>
        /// Stops the engine and closes the lock file so another instance can take ownership.
        /// </summary>
        private void Release()
        {
            engine.Stop();
            ownership?.Dispose();
            ownership = null;
        }

        /// <summary>
        /// Restores state from disk. The package comes first from the seed, then from a stored
        /// version whose directory exists, then from the selection file, but only when no version
        /// is stored.
        /// </summary>
        internal void Load()
        {
            boot = BootId();
            // A missing or different boot file means this boot has not been swept yet.
            bootPending = !File.Exists(state + ".boot") ||
                          File.ReadAllText(state + ".boot") != boot;
            // Services count as cleaned only if the clean-boot marker names this boot. Without the
            // marker, a boot that has already been swept counts as clean.
            servicesClean = File.Exists(state + ".clean-boot") ?
                File.ReadAllText(state + ".clean-boot") == boot : !bootPending;
            pack = FlowsealPackage.Seed(packages);

            if (File.Exists(state + ".manual")) manual = File.ReadAllText(state + ".manual");
            if (File.Exists(state + ".version"))
            {
                string version = File.ReadAllText(state + ".version");
                if (FlowsealPackage.ValidVersion(version) &&
                    Directory.Exists(Path.Combine(packages, version)))
                    pack = new FlowsealPackage(Path.Combine(packages, version), version);
            }
            if (File.Exists(state + ".scores"))
            {
                try
                {
                    // The scores file holds a two-element array of the version and a separately
                    // serialized dictionary; see Record for the matching write.
                    var stored = json.Deserialize<string[]>(File.ReadAllText(state + ".scores"));
                    if (stored != null && stored.Length == 2)
                    {
                        previous = json.Deserialize<Dictionary<string, string>>(stored[1]);
                        lastVersion = stored[0];
                    }
                }
                catch (ArgumentException) { }
            }
            if (!File.Exists(state)) return;

            string[] lines = File.ReadAllLines(state);
            // The selection file holds the version, the configuration name and an optional target
            // count, for example "X", "general", "2". Any other line count or an invalid version
            // leaves no saved selection.
            if ((lines.Length != 2 && lines.Length != 3) ||
                !FlowsealPackage.ValidVersion(lines[0])) return;
            try
            {
                var saved = new FlowsealPackage(Path.Combine(packages, lines[0]), lines[0]);
                // A name missing from that package's strategies drops the saved selection.
                if (!saved.Strategies.ContainsKey(lines[1])) return;
                savedPack = saved;
                selected = lines[1];
                if (!File.Exists(state + ".version")) pack = saved;
                // Only the text "2" raises coverage; any other third line leaves it at 1.
                if (lines.Length == 3 && lines[2] == "2") coverage = 2;
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Persists the winning configuration for the current package as the three lines that Load
        /// expects.
        /// </summary>
        private void Save(string winner, int targets)
        {
            coverage = targets;
            WriteState(state, string.Join(Environment.NewLine,
                pack.Version, winner, targets.ToString()));
            selected = winner;
            savedPack = pack;
        }

        /// <summary>
        /// Serializes the dictionary into a string and wraps it with the version in an array, which
        /// Load reverses in two steps.
        /// </summary>
        private void Record(Dictionary<string, string> scores)
        {
            previous = scores;
            lastVersion = pack.Version;
            WriteState(state + ".scores",
                json.Serialize(new[] { pack.Version, json.Serialize(scores) }));
        }

        /// <summary>
        /// Probes connectivity. When the network comes back after an outage, it clears
        /// blockedVersion so a version that failed while offline gets a new sweep. failures resets
        /// in both outcomes.
        /// </summary>
        private async Task<bool> Online(CancellationToken token)
        {
            if (await StandardTests.Online(token))
            {
                if (offline)
                {
                    blockedVersion = null;
                    failures = 0;
                }
                offline = false;
                return true;
            }

            offline = true;
            failures = 0;
            Report("Нет связи с google.ru и google.com · подбор приостановлен");
            return false;
        }

        /// <summary>
        /// Restarts the last saved configuration after a sweep gives up. It does nothing when no
        /// selection was ever saved.
        /// </summary>
        private async Task Restore(CancellationToken token)
        {
            if (selected == null || savedPack == null) return;
            Report("Возвращаем zapret · " + selected, busy: true);
            bool restored = await engine.Start(savedPack, selected, token);
            Report(restored ? "Zapret работает · " + selected :
                   "Не удалось вернуть " + selected);
        }

        /// <summary>
        /// Sweeps in two phases. First it starts and tests each configuration whose entry is still
        /// pending or was interrupted mid-test, and ranks the usable scores. Then it re-tests the
        /// ranked entries in order and saves the first one that passes again. It returns true only
        /// when a configuration is saved.
        /// </summary>
        private async Task<bool> Diagnose(CancellationToken token)
        {
            if (sweepVersion != pack.Version)
            {
                // A new package version or a forced sweep (sweepVersion set to null by Cycle)
                // starts every entry at the pending marker.
                sweepResults = pack.Strategies.Keys.ToDictionary(k => k, k => "ожидает");
                sweepScores = new Dictionary<string, Score>();
                sweepVersion = pack.Version;
            }
            lock (gate) canSkip = true;
            var results = sweepResults;
            var ranked = sweepScores;
            foreach (string name in pack.Strategies.Keys)
            {
                // Entries that already have a result are skipped, so a sweep cancelled by a
                // command resumes where it stopped.
                if (results[name] != "ожидает" && results[name] != "проверяем") continue;
                // The engine is stopped before each probe, so a failed probe shows a network
                // outage rather than a bad configuration.
                engine.Stop();
                if (!await Online(token))
                {
                    await Restore(token);
                    return false;
                }
                results[name] = "проверяем";
                Report("Ищем конфигурацию zapret · " + name, results, busy: true);
                if (await engine.Start(pack, name, token))
                {
                    Score score = await StandardTests.Run(pack, token);
                    // If the engine exited during the tests, the score is discarded and the entry
                    // is marked as stopped.
                    if (engine.Running)
                    {
                        results[name] = score.Display + " " + score.Ok + "/" +
                                        (score.Ok + score.Errors);
                        if (score.Usable) ranked[name] = score;
                    }
                    else results[name] = "остановлен";
                }
                else results[name] = engine.Failure;
                Report("Диагностика zapret · " + name, results);
            }

            if (!await Online(token))
            {
                engine.Stop();
                await Restore(token);
                return false;
            }
            // Ranks by coverage, then passed tests, then ping, and puts the current selection
            // first among equal ones. For example, A (coverage 2, ok 5) and B (coverage 2, ok 7)
            // give B first.
            foreach (var entry in ranked.OrderByDescending(row => row.Value.Coverage)
                .ThenByDescending(row => row.Value.Ok)
                .ThenByDescending(row => row.Value.PingOk)
                .ThenByDescending(row => row.Key == selected))
            {
                // Does not restart the configuration when it is already running, which is usually
                // the last one tested.
                if (!engine.Matches(pack, entry.Key) &&
                    !await engine.Start(pack, entry.Key, token))
                {
                    results[entry.Key] = engine.Failure;
                    continue;
                }
                Score confirmed = await StandardTests.Run(pack, token);
                if (!engine.Running || !confirmed.Usable)
                {
                    results[entry.Key] = "не прошёл повторную проверку";
                    continue;
                }
                Save(entry.Key, confirmed.Coverage);
                Record(results);
                EndSweep();
                Report("Zapret работает · " + selected, results, applied: true);
                return true;
            }
            // No entry passed again: the previous choice is restored and this version is blocked
            // from further automatic sweeps.
            engine.Stop();
            await Restore(token);
            Record(results);
            blockedVersion = pack.Version;
            EndSweep();
            Report("Рабочий вариант не подтверждён · повтор при восстановлении сети или по запросу",
                   results);
            return false;
        }

        /// <summary>
        /// Runs one pass for the given mode and returns the number of seconds before the next pass,
        /// or -1 to wait until a command arrives.
        /// </summary>
        internal async Task<int> Cycle(char current, bool update, bool diagnose,
                                       CancellationToken token)
        {
            string choice;
            // Takes the pending manual request under the lock so that a request arriving at the
            // same moment is not lost.
            lock (gate) { choice = requested; requested = null; }
            if (choice != null)
            {
                // "auto" forces a sweep only when it actually leaves manual mode.
                if (choice == "auto")
                {
                    if (manual != null)
                    {
                        manual = null;
                        File.Delete(state + ".manual");
                        diagnose = true;
                    }
                }
                else if (pack.Strategies.ContainsKey(choice))
                {
                    WriteState(state + ".manual", choice);
                    manual = choice;
                }
                failures = 0;
                blockedVersion = null;
            }
            // Forces Diagnose to start with fresh results instead of resuming.
            if (diagnose || choice != null) sweepVersion = null;
            // On the first automatic pass after a boot, the sweep can be skipped by the 's'
            // command.
            if (bootPending && current == 'a' && manual == null)
                lock (gate) canSkip = true;
            if (current == 'a')
            {
                if (ownership == null)
                {
                    try
                    {
                        // FileShare.None lets only one process hold the file. A second instance
                        // gets IOException, puts its pending update and sweep requests back, and
                        // tries again after 60 seconds.
                        ownership = new FileStream(Path.Combine(WorkerTask.Storage, "engine.lock"),
                            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    }
                    catch (IOException)
                    {
                        lock (gate) { check |= update; scan |= diagnose; }
                        Report("Zapret используется другим экземпляром VM Monitor");
                        return 60;
                    }
                }
                // Leftover services are removed once per boot and the clean-boot marker records
                // it. On failure the requests are put back and the exception reaches Run, which
                // reports it and retries in 60 seconds.
                if (!servicesClean)
                {
                    token.ThrowIfCancellationRequested();
                    Report("Очищаем службы Zapret перед запуском · Remove Service", busy: true,
                        notify: true);
                    try
                    {
                        engine.Stop();
                        Engine.RemoveServices(packages, title => Report(title, busy: true,
                            notify: true));
                        WriteState(state + ".clean-boot", boot);
                        servicesClean = true;
                    }
                    catch { lock (gate) { check |= update; scan |= diagnose; } throw; }
                }
            }

            // A pending skip postpones the update: check is set again so the next pass performs
            // it.
            if (skip && update)
            {
                lock (gate) check = true;
                update = false;
            }
            // The update is limited to 45 seconds by a linked token. Cancellation of the pass
            // itself puts check back and rethrows. Any other failure, including that timeout, is
            // reported, and the pass continues with the old package.
            if (update)
            {
                Report("Проверяем обновления zapret", busy: true, update: true);
                try
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(45));
                        pack = await pack.Latest(packages,
                            title => Report(title, busy: true, update: true), timeout.Token);
                    }
                    WriteState(state + ".version", pack.Version);
                    Report("Установлен zapret " + pack.Version, update: true);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    lock (gate) check = true;
                    throw;
                }
                catch (Exception x) when (!token.IsCancellationRequested)
                {
                    Report("Обновление zapret недоступно · " + x.Message, update: true);
                }
            }

            token.ThrowIfCancellationRequested();
            // Outside auto mode the engine is released. In mode 'p' a sweep request is kept in
            // scan so it runs once mode 'a' returns.
            if (current != 'a')
            {
                if (diagnose && current == 'p') lock (gate) scan = true;
                Release();
                Report(current == 'p'
                    ? (diagnose ? "Диагностика zapret начнётся после отключения VPN" :
                       "Zapret остановлен · подключён VPN")
                    : "Zapret выключен");
                return -1;
            }

            // Manual mode starts the chosen configuration unless it is already running and never
            // tests it.
            if (manual != null)
            {
                if (!pack.Strategies.ContainsKey(manual))
                {
                    engine.Stop();
                    Report("Выбранная конфигурация отсутствует в выпуске · " + manual);
                    return -1;
                }
                if (engine.Matches(pack, manual) || await engine.Start(pack, manual, token))
                    Report("Ручной режим · " + manual);
                else Report("Не удалось запустить " + manual + " · " + engine.Failure);
                return -1;
            }

            // The fallback is the saved selection if the package still has it, else the best
            // partial sweep score, else "general" if present, else the first configuration. The
            // stored coverage comes from that score, from the saved value, or is 1.
            if (skip)
            {
                var provisional = sweepScores?.OrderByDescending(x => x.Value.Coverage)
                    .ThenByDescending(x => x.Value.Ok).FirstOrDefault();
                string fallback = selected != null && pack.Strategies.ContainsKey(selected)
                    ? selected
                    : provisional?.Key ?? (pack.Strategies.ContainsKey("general") ? "general" :
                                           pack.Strategies.Keys.First());
                EndSweep();
                if (engine.Matches(pack, fallback) || await engine.Start(pack, fallback, token))
                {
                    Save(fallback, provisional?.Key == fallback ? provisional.Value.Value.Coverage :
                                   fallback == selected ? coverage : 1);
                    Report("Подбор пропущен · zapret работает · " + fallback);
                }
                else
                {
                    blockedVersion = pack.Version;
                    Report("Подбор пропущен · не удалось запустить " + fallback);
                }
                return 60;
            }

            // The steady state, when no sweep is due or in progress: check the saved selection of
            // the current package.
            if (!bootPending && !diagnose && sweepVersion == null && selected != null &&
                pack.Version == savedPack?.Version)
            {
                if (!engine.Matches(pack, selected))
                {
                    // Records whether the engine process exited, as opposed to never having been
                    // started with this configuration.
                    bool crashed = engine.Exited;
                    if (await engine.Start(pack, selected, token))
                    {
                        // A fresh start, or the first crash, is accepted without testing and the
                        // crash is counted. Another crash while failures is non-zero needs a test
                        // that reaches the saved coverage.
                        if (!crashed || failures == 0)
                        {
                            if (crashed) failures++;
                            Report("Zapret работает · " + selected);
                            return 60;
                        }
                        if (!await Online(token)) return 60;
                        Score restored = await StandardTests.Run(pack, token);
                        if (engine.Running && restored.Coverage >= coverage)
                        {
                            failures = 0;
                            Report("Zapret работает · " + selected);
                            return 60;
                        }
                    }
                    else Report("Не удалось запустить " + selected + " · " + engine.Failure);
                }
                else
                {
                    // The periodic health check. The next delay subtracts the test time, so a
                    // 20-second test returns 40 and keeps passes about 60 seconds apart, with a
                    // minimum of 1.
                    var elapsed = Stopwatch.StartNew();
                    if (!await Online(token)) return 60;
                    Score score = await StandardTests.Run(pack, token);
                    if (engine.Running && score.Coverage >= coverage)
                    {
                        failures = 0;
                        Report("Zapret работает · " + selected + " · " + score.Ok + "/" +
                               (score.Ok + score.Errors));
                        return Math.Max(1, 60 - (int)elapsed.Elapsed.TotalSeconds);
                    }
                    Report("Проверка " + selected + " не пройдена");
                }
                // The first failed check retries after 60 seconds; the second falls through to a
                // sweep.
                if (++failures < 2) return 60;
            }

            // Does not sweep while offline, or when this version already failed and no sweep was
            // requested.
            if (!await Online(token) || (!diagnose && blockedVersion == pack.Version)) return 60;
            failures = 0;
            await Diagnose(token);
            return 60;
        }

        /// <summary>
        /// Reads commands: one byte each, and 'm' is followed by a length byte of 1 to 255 and that
        /// many UTF-8 bytes. A zero length or a short read ends the loop. Unknown bytes and
        /// repeated mode bytes are ignored, and each accepted command cancels the running pass.
        /// </summary>
        private async Task Commands(Stream pipe)
        {
            var header = new byte[1];
            try
            {
                while (await pipe.ReadAsync(header, 0, 1) == 1)
                {
                    char command = (char)header[0];
                    string value = null;
                    if (command == 'm')
                    {
                        if (await pipe.ReadAsync(header, 0, 1) != 1 || header[0] == 0) break;
                        var bytes = new byte[header[0]];
                        int offset = 0;
                        while (offset < bytes.Length)
                        {
                            int n = await pipe.ReadAsync(bytes, offset, bytes.Length - offset);
                            if (n == 0) break;
                            offset += n;
                        }
                        if (offset != bytes.Length) break;
                        value = Encoding.UTF8.GetString(bytes);
                    }
                    lock (gate)
                    {
                        if (command == 'x') { retiring = true; break; }
                        if (command == 'u') check = true;
                        else if (command == 'm') { requested = value; scan = false; }
                        else if (command == 's')
                        {
                            // Skip is accepted only while a sweep is open in auto mode.
                            if (!canSkip || mode != 'a') continue;
                            skip = true;
                            scan = false;
                        }
                        else if (command == 't') scan = true;
                        else if (command == 'a' || command == 'p' || command == 'd')
                        {
                            if (mode == command) continue;
                            // The first mode command after startup also triggers an update check.
                            if (mode == 0) check = true;
                            mode = command;
                            // Leaving auto mode stops the engine at once instead of waiting for
                            // the pass to end.
                            if (command != 'a') engine.Stop();
                        }
                        else continue;
                        operation?.Cancel();
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                // A closed pipe or 'x' cancels the lifetime token, which ends Run's loop.
                lock (gate) { lifetime.Cancel(); operation?.Cancel(); engine.Stop(); }
            }
        }

        /// <summary>
        /// Starts the command reader before Load so that commands are accepted during startup, then
        /// runs one pass per loop iteration under a token that Commands can cancel.
        /// </summary>
        private async Task Run(Stream pipe)
        {
            var reader = Commands(pipe);
            try
            {
                Load();
                while (!lifetime.IsCancellationRequested)
                {
                    bool update;
                    char current;
                    bool diagnose;
                    using (var pass = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                    {
                        // Takes a consistent snapshot of the mode and the requests for this pass.
                        lock (gate)
                        {
                            operation = pass;
                            current = mode;
                            update = check;
                            check = false;
                            diagnose = scan;
                            if (current == 'a') scan = false;
                        }
                        try
                        {
                            int delay = -1;
                            if (current != '\0')
                            {
                                try
                                {
                                    delay = await Cycle(current, update, diagnose, pass.Token);
                                    // Cleared so that a completed pass does not queue the sweep
                                    // again in the cancellation handler.
                                    diagnose = false;
                                }
                                catch (Exception x) when (!pass.IsCancellationRequested)
                                {
                                    Release();
                                    Report("Zapret остановлен · " + x.Message);
                                    delay = current == 'a' ? 60 : -1;
                                }
                            }
                            // A delay of -1 waits until a command cancels the pass.
                            await Task.Delay(delay == -1 ? Timeout.Infinite : delay * 1000,
                                             pass.Token);
                        }
                        catch (OperationCanceledException) when (pass.IsCancellationRequested)
                        {
                            await Task.Yield();
                            lock (gate)
                            {
                                // The engine and lock are kept across passes in auto mode and
                                // released when the mode changes or the worker shuts down.
                                if (mode != 'a' || lifetime.IsCancellationRequested) Release();
                                // An interrupted sweep request is queued again unless the mode
                                // became 'd' or the user skipped.
                                if (diagnose && mode != 'd' && !skip) scan = true;
                                // A mode change or a new manual request closes the skip window.
                                if (mode != 'a' || requested != null)
                                {
                                    canSkip = false;
                                    skip = false;
                                }
                            }
                        }
                        finally { lock (gate) { operation = null; } }
                    }
                }
            }
            finally { Release(); }
            await reader;

            // After an 'x' command, every state file is deleted and the registration is removed.
            if (retiring)
            {
                foreach (string name in new[] { "", ".version", ".manual", ".scores",
                    ".boot", ".clean-boot" })
                    File.Delete(state + name);
                WorkerTask.Remove(edition, sid);
                Report("Удалена регистрация сетевого помощника");
            }
        }

        /// <summary>
        /// Takes an action, one of two edition names and a user SID. It returns 2 for bad
        /// arguments, 3 when the pipe owner does not match the SID, 1 on error and 0 otherwise.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 3 || (args[1] != "VMMonitor" && args[1] != "VMMonitorHOME"))
                    return 2;
                // Puts the SID into canonical form; an invalid SID throws, and Main returns 1.
                string sid = new SecurityIdentifier(args[2]).Value;
                if (args[0] == "--install")
                {
                    WorkerTask.Install(args[1], sid);
                    return 0;
                }
                if (args[0] != "--run") return 2;
                // Identification level lets the server identify this client but not act as it.
                using (var client = new NamedPipeClientStream(".", WorkerTask.Channel(args[1], sid),
                           PipeDirection.InOut, PipeOptions.Asynchronous,
                           TokenImpersonationLevel.Identification))
                {
                    client.Connect(8000);
                    if (!PipeOwner.Matches(client, sid)) return 3;
                    // UTF-8 without a byte-order mark, AutoFlush so each status line is sent at
                    // once, and the pipe is left open for Dispose of client.
                    using (var stream = new StreamWriter(client, new UTF8Encoding(false), 4096, true)
                    { AutoFlush = true })
                    {
                        try
                        {
                            WorkerJob.Attach();
                            new Worker(args[1], sid, stream).Run(client).GetAwaiter().GetResult();
                        }
                        catch (Exception x)
                        {
                            // A fatal error is sent as one last status line before the process
                            // exits with 1.
                            stream.WriteLine(new JavaScriptSerializer().Serialize(new { title = "Zapret остановлен · " + x.Message }));
                            return 1;
                        }
                    }
                }
                return 0;
            }
            catch (Exception) { return 1; }
        }
    }
}
