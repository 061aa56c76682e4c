/*
 * Drives the monitoring overlay from agent data and builds the program-limits page of the
 * dashboard. A long-polling watcher pulls overlay events from the agent, and ReceiveOverlay reads
 * each one's activity frame and settings. RenderOverlay then merges activity rows, notices,
 * Internet results, disk scans, folder notices and a critical-temperature preview into one
 * dictionary for a single reused overlay window, and arms a one-shot timer for the next expiry.
 * Local drag edits are applied at once through SetOverlay, queued per gesture and streamed by
 * SendOverlay, while revision numbers stop older watcher events from overwriting them. The limits
 * page checks CPU and memory caps against agent-supplied ranges and asks the agent to launch a
 * chosen program with them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace VMMonitor {
    /// <summary>
    /// The desktop dashboard kept alive in tray mode.
    /// </summary>
    internal sealed partial class Dashboard : Window {
        // ── Overlay activity ──────────────────────────────────
        /// <summary>
        /// The last accepted frames: activity, the game_heat frame and the disk scan; null when
        /// the agent sent none. observedAt is the frame's UTC time that every window counts from.
        /// </summary>
        Dictionary<string, object> activity, gameHeatActivity, diskScan;
        bool gameMode;
        DateTime observedAt = DateTime.UtcNow;
        /// <summary>
        /// The thermal episode id from the agent; null when the frame had no heat_episode_key.
        /// </summary>
        string heatEpisode;
        /// <summary>
        /// The critical-temperature preview row and the UTC moment the preview ends.
        /// </summary>
        Dictionary<string, object> thermalTestRow;
        DateTime thermalTestUntil;
        /// <summary>
        /// UTC ends of the saved zapret result and of the managed notice in the overlay.
        /// </summary>
        DateTime zapretVisibleUntil, noticeUntil;
        /// <summary>
        /// The shutdown timer from the last status (id, deadline, started_at), or null.
        /// </summary>
        Dictionary<string, object> activeTimer;

        // ── Overlay window ────────────────────────────────────
        /// <summary>
        /// The one live window sits in powerOverlay while a timer shows and in sample otherwise;
        /// retiring is a hidden window still playing its dismissal.
        /// </summary>
        PowerTimerOverlay powerOverlay, sample, retiring;
        bool placingOverlay, smoothPosition, renderQueued;
        /// <summary>
        /// showSample shows the sample card, holdSample ends it after sampleHold; the preview
        /// shows previewMetrics until previewFoldAt, then previewHeat.
        /// </summary>
        bool showSample, holdSample;
        DateTime previewFoldAt;
        static readonly Dictionary<string, object> previewMetrics = new Dictionary<string, object> {
            {"expanded",true}, {"rows", new[]{ DemoRow("cpu",100,87), DemoRow("ram",64,null), DemoRow("disk",38,null), DemoRow("gpu",92,71) }} };
        static readonly Dictionary<string, object> previewHeat = new Dictionary<string, object> {
            {"expanded",false}, {"rows", new[]{ DemoRow("cpu",100,87), DemoRow("gpu",92,71) }} };

        // ── Overlay settings sync ─────────────────────────────
        /// <summary>
        /// currentGesture is the open drag gesture; pending is its queued edit not yet sent.
        /// lastGestureMs keeps gesture ids rising.
        /// </summary>
        LocalEdit currentGesture, pending;
        long lastGestureMs;
        bool sendingOverlay, watchingOverlay;
        /// <summary>
        /// The newest settings event seen; SendOverlay applies it once the local edit ends.
        /// </summary>
        Dictionary<string, object> latestOverlayEvent;
        OverlayPositionPicker overlayPicker;
        /// <summary>
        /// The dashboard's own disk-scan line on the overlay page; null until that page is built.
        /// </summary>
        TextBlock scanText;
        ProgressBar scanProgress;

        // ── Tray ──────────────────────────────────────────────
        bool trayControlEnabled, trayPairPending;

        /// <summary>
        /// Reads key as Unix milliseconds and returns that UTC moment, or fallback when the value
        /// is missing, not a number or out of DateTime's range.
        /// </summary>
        private static DateTime FrameTimeUtc(Dictionary<string, object> message, string key, DateTime fallback) {
            double milliseconds = Data.N(message, key, double.NaN);
            if (double.IsNaN(milliseconds) || milliseconds < -62135596800000 || milliseconds > 253402300799999) return fallback;
            return DateTimeOffset.FromUnixTimeMilliseconds((long)milliseconds).UtcDateTime;
        }

        /// <summary>
        /// Formats a speed-test result as download, upload (Мбит/с) and ping (мс); parts the
        /// result lacks are left out.
        /// </summary>
        private static string InternetRates(Dictionary<string, object> result) {
            var parts = new List<string>();
            double down = Data.N(result, "down", double.NaN), up = Data.N(result, "up", double.NaN), ping = Data.N(result, "ping", double.NaN);
            if (!double.IsNaN(down)) parts.Add("↓ " + down.ToString("0.#", CultureInfo.InvariantCulture) + " Мбит/с");
            if (!double.IsNaN(up)) parts.Add("↑ " + up.ToString("0.#", CultureInfo.InvariantCulture) + " Мбит/с");
            if (!double.IsNaN(ping)) parts.Add(ping.ToString("0", CultureInfo.InvariantCulture) + " мс");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Caption for a disk_scan map: the scanned path and the percent done when known. Example:
        /// {path "C:\", percent 42.4} gives "Сканирование диска C:\ · 42 %".
        /// </summary>
        internal static string ScanCaption(Dictionary<string, object> scan) {
            string path = Data.L(scan, "path", "");
            double percent = Data.N(scan, "percent", double.NaN);
            return "Сканирование диска" + (path.Length > 0 ? " " + path : "")
                + (double.IsNaN(percent) ? "" : " · " + Math.Round(Math.Max(0, Math.Min(100, percent))).ToString(CultureInfo.InvariantCulture) + " %");
        }

        /// <summary>
        /// A thin 0–100 bar in the overlay's disk colour.
        /// </summary>
        internal static ProgressBar ScanBar() {
            return new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, Width = 306,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4),
                Foreground = Look.Brush("#70E3BB"), Background = Look.Brush("#33FFFFFF"), BorderThickness = new Thickness(0) };
        }

        /// <summary>
        /// Shows the scan's percent, or an indeterminate bar while the percent is unknown.
        /// </summary>
        internal static void UpdateScanBar(ProgressBar bar, Dictionary<string, object> scan) {
            double percent = Data.N(scan, "percent", double.NaN);
            bar.IsIndeterminate = double.IsNaN(percent);
            if (!bar.IsIndeterminate) bar.Value = Math.Max(0, Math.Min(100, percent));
        }

        /// <summary>
        /// Mirrors diskScan on the overlay page: the line shows only while a scan runs.
        /// </summary>
        private void UpdateScanPanel() {
            if (scanText == null) return;
            bool scanning = Data.L(diskScan, "state", "") == "scanning";
            scanText.Visibility = scanProgress.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
            if (!scanning) return;
            scanText.Text = ScanCaption(diskScan);
            UpdateScanBar(scanProgress, diskScan);
        }

        /// <summary>
        /// Returns false when the message carries no overlay_activity key or when its frame number
        /// is not newer than the last accepted one. A frame number that does not parse is accepted
        /// without moving lastOverlayFrame. Example: with lastOverlayFrame 41, frame 41 is rejected
        /// and frame 42 is accepted and stored.
        /// </summary>
        private bool ReadActivity(Dictionary<string, object> message) {
            object updated;
            if (!message.TryGetValue("overlay_activity", out updated)) return false;
            long frame;
            // The ordering check runs before any field is overwritten, so a stale or duplicate
            // frame leaves the disk scan, game mode and activity exactly as they were.
            if (long.TryParse(Data.L(message, "overlay_frame", ""), out frame)) {
                if (frame <= lastOverlayFrame) return false;
                lastOverlayFrame = frame;
            }
            diskScan = Map(message, "disk_scan");
            UpdateScanPanel();
            gameMode = Data.B(message, "game_mode");
            // A value that is not a dictionary becomes null here, and VisibleRows then returns
            // null for that frame.
            activity = updated as Dictionary<string, object>;
            gameHeatActivity = Map(message, "game_heat");
            // heatEpisode is null only when the key is absent, so an absent key and an empty key
            // stay distinguishable for the thermal alarm.
            heatEpisode = message.ContainsKey("heat_episode_key")
                ? Data.L(message, "heat_episode_key", "") : null;
            // observedAt anchors every visibility window that VisibleRows computes from second
            // offsets; the current UTC time is passed as the fallback.
            observedAt = FrameTimeUtc(message, "overlay_frame_utc_ms", DateTime.UtcNow);
            CheckCpuReaderNeeded(message);
            return true;
        }

        /// <summary>
        /// Builds a sample activity row whose fixed history ends with the given load, at thermal
        /// level 0, so it carries no alarm.
        /// </summary>
        private static Dictionary<string, object> DemoRow(string key, int load, int? temperature) {
            return new Dictionary<string, object> { {"key",key}, {"load",load}, {"temp",temperature}, {"level",0}, {"history", new int[]{22,45,30,50,68,load}} };
        }

        /// <summary>
        /// In game mode with game heat enabled, the game_heat frame is tried first without
        /// game-load filtering. Only when it yields nothing is the regular frame filtered as a
        /// game-load frame, and that second call overwrites next.
        /// </summary>
        private Dictionary<string, object> VisibleActivity(DateTime now, out DateTime next) {
            if (gameMode && gameHeatEnabled) {
                Dictionary<string,object> gameFrame = VisibleRows(gameHeatActivity, now, false, out next);
                if (gameFrame != null) return gameFrame;
            }
            return VisibleRows(activity, now, gameMode, out next);
        }

        /// <summary>
        /// Filters one frame down to the rows still due on screen at now, and writes to next the
        /// earliest moment the result would change. Every window is an offset in seconds from
        /// observedAt, and the input frame and its rows are never modified; changed rows are
        /// copies.
        /// </summary>
        private Dictionary<string, object> VisibleRows(Dictionary<string, object> frame, DateTime now,
                bool gameLoad, out DateTime next) {
            DateTime detailEnds = observedAt.AddSeconds(Data.N(frame, "detail_seconds", 0));
            double visibleSeconds = Data.N(frame, "visible_seconds", double.NaN);
            // A missing visible_seconds means 45 s. A key that is present but reads as NaN means
            // the frame never expires. Any other value is capped at 60 s; for example, 90 gives
            // observedAt + 60 s.
            DateTime visibleEnds = double.IsNaN(visibleSeconds) && frame != null
                && frame.ContainsKey("visible_seconds")
                ? DateTime.MaxValue
                : observedAt.AddSeconds(double.IsNaN(visibleSeconds) ? 45 : Math.Min(60, visibleSeconds));
            next = visibleEnds;
            // next is already set to visibleEnds when null is returned, so the caller still gets a
            // deadline.
            if (frame == null || now >= next) return null;
            var visible = new List<Dictionary<string, object>>();
            // Only keys listed after the colon in the profile may show a load graph.
            string[] enabled = overlaySettings.Profile.Split(':')[1].Split(',');
            // With an endless frame, temperature rows fall back to a 45 s lifetime instead of
            // staying forever.
            DateTime coolRow = visibleEnds == DateTime.MaxValue ? observedAt.AddSeconds(45) : visibleEnds;
            // An endless frame keeps its notice for 6 s; otherwise the notice lives as long as the
            // frame.
            DateTime noticeEnds = visibleEnds == DateTime.MaxValue
                ? observedAt.AddSeconds(6) : visibleEnds;
            // Keep any still-valid pre-game notice visible for its remaining
            // lifetime when collapsed detail rows replace this same frame.
            bool shownNotice = !gameLoad && now < noticeEnds && Data.L(frame, "notice", "").Length > 0;
            if (shownNotice && noticeEnds < next) next = noticeEnds;
            bool active = false;
            foreach (var row in Data.Rows(frame, "rows")) {
                string key = Data.L(row, "key", "");
                // Rows whose key has no overlay label are dropped entirely, whatever their load or
                // temperature.
                if (!OverlaySettings.Labels.ContainsKey(key)) continue;
                if (gameLoad && key == "disk") continue;
                // A row's own detail_seconds overrides the frame-wide detail window.
                DateTime rowDetail = row.ContainsKey("detail_seconds")
                    ? observedAt.AddSeconds(Data.N(row, "detail_seconds", 0)) : detailEnds;
                // Without cool_seconds, an expanded frame sets the deadline to observedAt, which
                // hides plain temperature rows at once. A collapsed frame uses coolRow.
                DateTime rowTemperature = row.ContainsKey("cool_seconds")
                    ? observedAt.AddSeconds(Data.N(row, "cool_seconds", 0))
                    : (Data.B(frame, "expanded") ? observedAt : coolRow);
                // An explicit saturated flag wins; otherwise a load of 100 or more counts as
                // saturated.
                bool rowSaturated = row.ContainsKey("saturated")
                    ? Data.B(row, "saturated") : Data.N(row, "load", 0) >= 100;
                bool loadVisible = Array.Exists(enabled, settingKey => settingKey == key)
                    && rowSaturated && now < rowDetail;
                // Thermal rows have no time limit of their own and stay as long as the frame does.
                // They never appear in game-load filtering.
                bool thermalRow = !gameLoad && Data.N(row, "level", 0) > 0;
                // thermalEnds only decides when the temperature reading on a thermal row goes
                // stale; the alarm row itself remains.
                DateTime thermalEnds = row.ContainsKey("fresh_seconds")
                    ? observedAt.AddSeconds(Data.N(row, "fresh_seconds", 0)) : coolRow;
                bool tempVisible = !gameLoad && !thermalRow && now < rowTemperature
                    && Data.L(row, "temp", "").Length > 0;
                // A row with no visible load graph, no thermal alarm and no live temperature is
                // dropped.
                if (!loadVisible && !thermalRow && !tempVisible) continue;
                // next becomes the earliest pending deadline. Example: frame ends at +45 s, row
                // detail at +10 s, temperature at +30 s, so next is +10 s, and the re-render then
                // drops the graph.
                if (loadVisible && rowDetail < next) next = rowDetail;
                if (thermalRow && Data.L(row, "temp", "").Length > 0 && now < thermalEnds
                    && thermalEnds < next) next = thermalEnds;
                if (tempVisible && rowTemperature < next) next = rowTemperature;
                // Outside game load, a thermal row whose reading is stale keeps its alarm level
                // but has temp cleared. In game load, level and imminent are reset so no thermal
                // alarm is raised from that frame.
                Dictionary<string,object> visibleRow = !gameLoad
                    ? thermalRow && now >= thermalEnds
                        ? new Dictionary<string, object>(row) { ["temp"] = null }
                    : row
                    : new Dictionary<string, object>(row) { ["level"] = 0, ["imminent"] = false };
                // A single visible load graph marks the result as expanded.
                if (loadVisible) {
                    active = true;
                    visible.Add(visibleRow);
                } else {
                    // Once the saturated row's detail window ends, keep only
                    // the remaining temperature row without the load graph.
                    visible.Add(new Dictionary<string, object>(visibleRow) { ["load"] = null, ["history"] = null });
                }
            }
            // Null tells callers that nothing from this frame is shown, unless a notice alone
            // keeps it alive.
            if (visible.Count == 0 && !shownNotice) return null;
            // The result copies every other frame key, replacing only rows and expanded.
            var result = new Dictionary<string, object>(frame) { ["rows"] = visible, ["expanded"] = active };
            if (gameLoad) result["game_load"] = true;
            // An expired notice is removed from the copy so the window stops drawing it.
            if (!shownNotice) result.Remove("notice");
            return result;
        }

        /// <summary>
        /// While editing is true, RenderOverlay hides the overlay and cancels any running
        /// critical-temperature preview.
        /// </summary>
        internal void PlaceOverlay(bool editing) {
            placingOverlay = editing;
            RenderOverlay();
        }

        private void PreviewCriticalTemperature() {
            DateTime now = DateTime.UtcNow;
            // A running preview is not restarted; a regular critical alarm
            // takes precedence over a simultaneous preview.
            if (thermalTestUntil > now) return;
            // A live critical row (severity 2) in the visible activity blocks the preview, and the
            // user is warned instead.
            if (overlaySettings.Enabled) {
                DateTime ignored;
                if (Data.Rows(VisibleActivity(now, out ignored), "rows").Exists(
                    row => ThermalAlarm.Severity(row) == 2)) {
                    Warn("Сейчас оверлей показывает критическую температуру по данным датчика. "
                        + "Тест будет доступен после охлаждения.");
                    return;
                }
            }
            // Preview one degree below the lowest reported CPU critical
            // threshold, falling back to 100 °C when none is known.
            double critical = Data.Rows(Map(hardware, "thermal"), "sensors")
                .Where(row => Data.L(row, "component", "") == "cpu" && new[]{"package","core","die"}
                    .Contains(Data.L(row, "sensor", "")))
                .Select(row => Data.N(row, "critical_c", double.NaN))
                .Where(value => value > 1 && !double.IsInfinity(value))
                .DefaultIfEmpty(100.0).Min();
            // The preview row has the same shape as an activity row at level 2, marked imminent
            // with 1 °C headroom, so the window draws it as a real alarm.
            thermalTestRow = new Dictionary<string, object> { {"key","cpu"}, {"temp",
                (critical - 1).ToString("0.#", CultureInfo.InvariantCulture)}, {"level",2},
                {"imminent",true}, {"headroom_c",1} };
            // RenderOverlay arms its deadline timer to this moment, which ends the preview without
            // further calls.
            thermalTestUntil = now.AddSeconds(6);
            RenderOverlay();
        }

        /// <summary>
        /// Builds the overlay content in priority order. Each layer that adds something creates the
        /// dictionary when it is null and pulls visibleNext earlier, so the final timer fires at
        /// the first expiry of any layer.
        /// </summary>
        private void RenderOverlay() {
            // Any pending deadline is cancelled first; it is re-armed at the end only when
            // something still expires.
            hudDeadline.Stop();
            DateTime timeNow = DateTime.UtcNow, visibleNext;
            Dictionary<string, object> visibleActivity = VisibleActivity(timeNow, out visibleNext);
            // thermalLevel counts only rows actually visible. gameHeatLevel is taken from the raw
            // cached frame, so the alarm can still sound when those rows are hidden.
            int thermalLevel = Data.Rows(visibleActivity, "rows").ConvertAll(ThermalAlarm.Severity)
                .DefaultIfEmpty(0).Max();
            int gameHeatLevel = Data.Rows(gameMode
                ? gameHeatActivity : activity, "rows").ConvertAll(ThermalAlarm.Severity)
                .DefaultIfEmpty(0).Max();
            // With the overlay disabled the graph/disk/remaining modules are never
            // shown, even while collapsed activity detail remains cached.
            if (!overlaySettings.Enabled) visibleActivity = null;
            bool zapretNoticeVisible = !gameMode && timeNow < zapretVisibleUntil;
            // Configuration hints use the same managed notice pane, but are disabled while gaming.
            bool noticeVisible = !gameMode && timeNow < noticeUntil;
            // An installation/review notice may coexist with the saved zapret result.
            bool zapretVisible = zapretNoticeVisible || noticeVisible;
            if (zapretVisible) {
                // With both notices active, the pane closes at whichever ends first.
                DateTime displayEnds = zapretNoticeVisible ? zapretVisibleUntil : noticeUntil;
                if (noticeVisible && noticeUntil < displayEnds) displayEnds = noticeUntil;
                if (visibleActivity == null) { visibleActivity = new Dictionary<string, object>(); visibleNext = displayEnds; }
                else if (displayEnds < visibleNext) visibleNext = displayEnds;
                visibleActivity["zapret"] = noticeVisible ? zapretNotice : zapretStatus;
                if (zapretNoticeVisible) {
                    // When both are shown and the notice does not already contain the saved
                    // status, the two texts are joined on separate lines.
                    if (noticeVisible && !zapretNotice.Contains(zapretStatus))
                        visibleActivity["zapret"] = zapretNotice + "\n" + zapretStatus;
                    visibleActivity["zapret_results"] = zapretDetails;
                    visibleActivity["zapret_rows"] = zapretResults;
                    visibleActivity["skippable"] = Data.B(zapretFrame, "skippable");
                }
            }

            Dictionary<string, object> traffic = internetView != null
                && internetView.TryGetValue("traffic", out var trafficValue)
                ? trafficValue as Dictionary<string, object>
                : null;
            // A completed measurement remains briefly visible while no zapret notice is shown.
            bool measuring = Data.B(internetView, "running");
            Dictionary<string, object> result = Map(internetView, "result");
            // Unix timestamps: the measurement result remains comparable across shell launches and resets.
            double ageSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Data.N(result, "at", 0);
            // The result shows for 10 s after its "at" time. Example: at = now − 3 s gives age 3,
            // so it ends 7 s from now. A negative age hides it.
            bool internetResultVisible = !gameMode && !zapretVisible && !measuring
                && result != null && ageSeconds >= 0 && ageSeconds < 10;
            if (internetResultVisible) {
                // Setting zapretVisible keeps the overlay shown even when it is disabled, and
                // skips the traffic layer below.
                zapretVisible = true;
                DateTime endsAt = timeNow.AddSeconds(10 - ageSeconds);
                if (visibleActivity == null) { visibleActivity = new Dictionary<string, object>(); visibleNext = endsAt; }
                else if (endsAt < visibleNext) visibleNext = endsAt;
                visibleActivity["zapret"] = Data.L(result, "server", "") + "\n"
                    + InternetRates(result);
            }
            // An Internet speed test owns the zapret slot and preempts periodic traffic telemetry.
            if (!gameMode && !zapretVisible && (measuring
                    || Data.L(traffic, "label", "").Length > 0)) {
                // Traffic and measurement phase are re-checked every 4 s, since their source has
                // no deadline of its own.
                DateTime endsAt = timeNow.AddSeconds(4);
                if (visibleActivity == null) { visibleActivity = new Dictionary<string,object>(); visibleNext = endsAt; }
                else if (endsAt < visibleNext) visibleNext = endsAt;
                // A running measurement forces the overlay visible; a plain traffic label only
                // shows when something else already makes it visible.
                zapretVisible = measuring;
                visibleActivity["zapret"] = measuring
                    ? Data.L(internetView, "phase", "")
                    : Data.L(traffic, "label", "") + " · "
                      + Data.L(traffic, "percent", "") + "% измеренной скорости";
                if (!measuring) visibleActivity["traffic"] = traffic;
            }
            // Disk usage appears on the normal Overlay only after the user selects it.
            if (!gameMode && overlaySettings.Enabled && Array.Exists(overlaySettings.Profile.Split(':')[1].Split(','), key => key == "disk")
                && Data.L(diskScan, "state", "") == "scanning") {
                // The disk scan layer adds a 4 s recheck only when it creates the dictionary
                // itself.
                if (visibleActivity == null) { visibleActivity = new Dictionary<string,object>(); visibleNext = timeNow.AddSeconds(4); }
                visibleActivity["disk_scan"] = diskScan;
            }
            // A non-null timer ID keeps the overlay shown while it is enabled, and it selects the
            // powerOverlay slot below.
            string visibleTimer = PowerTimerId;
            // A newly built folder survey explains an add/remove failure.
            if (!gameMode && overlaySettings.Enabled && timeNow < folderAuditNoticeUntil) {
                if (visibleActivity == null) { visibleActivity = new Dictionary<string,object>(); visibleNext = folderAuditNoticeUntil; }
                else if (folderAuditNoticeUntil < visibleNext) visibleNext = folderAuditNoticeUntil;
                visibleActivity["folder_notice"] = folderAuditNotice;
            }
            // Overlay placement or a live critical alarm ends the preview.
            if (placingOverlay || (overlaySettings.Enabled && thermalLevel == 2))
                thermalTestUntil = DateTime.MinValue;
            bool thermalTesting = timeNow < thermalTestUntil;
            // The preview replaces every row with the single preview row, collapses detail and
            // drops process and notice, leaving the other layers in place.
            if (thermalTesting) {
                visibleNext = visibleActivity == null || thermalTestUntil < visibleNext
                    ? thermalTestUntil : visibleNext;
                visibleActivity = visibleActivity == null
                    ? new Dictionary<string, object>()
                    : new Dictionary<string, object>(visibleActivity);
                visibleActivity["critical_preview"] = true;
                visibleActivity["expanded"] = false;
                visibleActivity["rows"] = new[]{ thermalTestRow };
                visibleActivity.Remove("process");
                visibleActivity.Remove("notice");
            } else thermalTestAlarm.Observe(0, false, null);
            // Placement editing always hides the overlay. Otherwise a preview or a notice shows it
            // even when it is disabled.
            bool visible = !placingOverlay && (thermalTesting || zapretVisible
                || (overlaySettings.Enabled && (visibleTimer != null
                    || visibleActivity != null || showSample)));
            // At most one live window exists; it sits in powerOverlay when a timer is shown and in
            // sample otherwise.
            PowerTimerOverlay window = powerOverlay ?? sample;
            // When the window is hidden, it moves to retiring and any older retiring window
            // closes. When enabled and not placing, it plays its dismissal; placing or a disabled
            // overlay closes it at once.
            if (!visible) {
                thermalAlarm.Observe(gameHeatLevel, false, heatEpisode);
                if (window != null) {
                    powerOverlay = sample = null;
                    retiring?.Close();
                    retiring = window;
                    if (!placingOverlay && overlaySettings.Enabled)
                        window.Dismiss(window.TimerId != null);
                }
                if (placingOverlay || !overlaySettings.Enabled) retiring?.Close();
                return;
            }
            // Reuse an exiting window when resuming its grace period, avoiding a
            // second transparent surface and the old fade/new show flicker.
            if (window == null && retiring != null && retiring.ResumeFade()) { window = retiring; retiring = null; }
            // freshWindow decides whether Show must be called after the content is set.
            bool freshWindow = window == null;
            // Switching between a timer and the live hardware graph must not
            // restart the window dismissal animation.
            if (window == null) {
                retiring?.Close();
                // A new window starts with the current timer's deadline and start time, both read
                // as 0 when no timer is active.
                window = new PowerTimerOverlay(visibleTimer,
                    (long)Data.N(activeTimer, "deadline", 0),
                    (long)Data.N(activeTimer, "started_at", 0), overlaySettings);
                // IOException from the pipe is swallowed so the skip action cannot throw out of
                // the window's callback.
                window.SkipZapret = () => { try { zapretPipe?.WriteByte(115); } catch (IOException) {} };
                // A fade-retired window may later be resumed by replacing its
                // reference. Read the reference at close time, never store the
                // window that this event originally belonged to.
                PowerTimerOverlay created = window;
                window.Closed += (_,__) => { if (powerOverlay == created) powerOverlay = null;
                    if (sample == created) sample = null; if (retiring == created) retiring = null; };
            }
            else window.SetTimer(visibleTimer,
                (long)Data.N(activeTimer, "deadline", 0),
                (long)Data.N(activeTimer, "started_at", 0));
            // Exactly one of sample and powerOverlay refers to the window after this, according to
            // whether a timer is shown.
            sample = visibleTimer == null ? window : null;
            powerOverlay = visibleTimer != null ? window : null;
            window.Apply(overlaySettings, smoothPosition);
            // The sample preview applies only when nothing live is shown and a profile exists. It
            // shows previewMetrics until previewFoldAt, which SetOverlay sets 1350 ms ahead, then
            // previewHeat.
            bool preview = showSample && visibleActivity == null && overlaySettings.HasProfile;
            bool expanded = preview && timeNow < previewFoldAt;
            window.Activity(preview ? (expanded ? previewMetrics : previewHeat) : visibleActivity,
                preview ? expanded : Data.B(visibleActivity, "expanded"),
                visibleTimer != null || (showSample && visibleActivity == null), overlaySettings);
            if (freshWindow) window.Show();
            // The live alarm is told the heat is visible only when real rows are drawn, not during
            // a preview.
            bool liveHeatVisible = thermalLevel > 0 && overlaySettings.Enabled
                && window.IsVisible && !preview && !thermalTesting;
            // With no visible thermal row, the game heat level still drives the alarm as not
            // visible.
            thermalAlarm.Observe(thermalLevel > 0 ? thermalLevel
                : gameHeatLevel, liveHeatVisible, heatEpisode);
            if (thermalTesting) thermalTestAlarm.Observe(2,
                window.IsVisible, "preview");
            // The managed window no longer polls hiding alarms. Re-render once
            // when freshness or a hover cooldown crosses its exact deadline.
            if ((visibleActivity != null && visibleNext != DateTime.MaxValue) || expanded) {
                if (expanded) visibleNext = previewFoldAt;
                hudDeadline.Interval = TimeSpan.FromMilliseconds(
                    Math.Max(15, (visibleNext - timeNow).TotalMilliseconds));
                hudDeadline.Start();
            }
        }

        /// <summary>
        /// True while a drag gesture is open or edits are still being sent; incoming settings must
        /// not overwrite the local value then.
        /// </summary>
        private bool LocallyEditing { get { return currentGesture != null || sendingOverlay; } }
        /// <summary>
        /// Guarded so the timer handlers are attached and the watcher is started only once.
        /// </summary>
        private void StartOverlayEvents() {
            if (watchingOverlay) return;
            watchingOverlay = true;
            hudDeadline.Tick += (_, __) => RenderOverlay();
            sampleHold.Tick += (_, __) => HideSample();
            WatchOverlay();
        }
        /// <summary>
        /// Long-polls overlay events from the agent. Starting at cursor −1 fetches the current
        /// state, and each response's revision becomes the next cursor.
        /// </summary>
        private async Task WatchOverlay() {
            CancellationToken cancellation = stop.Token;
            long cursor = -1;
            while (!cancellation.IsCancellationRequested) {
                try {
                    Dictionary<string, object> response = await agent.Request(
                        "overlay/events?after=" + cursor.ToString(CultureInfo.InvariantCulture),
                        null, false, cancellation);
                    if (finished) break;
                    long revision;
                    if (!long.TryParse(Data.L(response, "revision", ""), out revision))
                        throw new InvalidOperationException("Отсутствует версия настроек таймера.");
                    // The agent is the revision and frame source and restarts both at zero.
                    // Accept the regression instead of treating the shell's
                    // old high-water mark as authoritative.
                    if (revision < cursor) {
                        overlayRevision = lastOverlayFrame = -1;
                        latestOverlayEvent = null;
                    }
                    cursor = revision;
                    ReceiveOverlay(response);
                } catch (Exception) when (!cancellation.IsCancellationRequested) {
                    // Keep only an already-started grace period alive on agent
                    // failure; a watcher retry/start must not extend a removed
                    // window indefinitely.
                    if (!LocallyEditing && sample != null && !sampleHold.IsEnabled) sampleHold.Start();
                    try { await Task.Delay(1100, cancellation); }
                    catch (OperationCanceledException) { break; }
                } catch (Exception) when (cancellation.IsCancellationRequested) { break; }
            }
        }
        /// <summary>
        /// Activity is read from every event. Settings apply only with a higher revision; while
        /// editing locally, the revision and event are stored for SendOverlay, and the applied
        /// branch returns because SetOverlay queues its own render.
        /// </summary>
        private void ReceiveOverlay(Dictionary<string, object> message) {
            long revision;
            if (!long.TryParse(Data.L(message, "revision", ""), out revision)) return;
            bool activityChanged = ReadActivity(message);
            if (revision > overlayRevision) {
                OverlaySettings settings = OverlaySettings.Read(message);
                if (settings != null) {
                    overlayRevision = revision; latestOverlayEvent = message;
                    // An optimistic local edit is not replaced by its own or an
                    // older event. After completion, the newest observed event
                    // is applied by SendOverlay.
                    if (!LocallyEditing) { SetOverlay(settings, Data.B(message, "sample"), false,
                        Data.B(message, "preview")); return; }
                }
            }
            if (activityChanged) RenderOverlay();
        }
        /// <summary>
        /// Pushes the current settings and monitors into the picker only when the dashboard is
        /// visible on tab 7.
        /// </summary>
        private void SyncPicker() { if (tab == 7 && DashboardVisible) overlayPicker?.Sync(overlaySettings, overlayMonitors); }
        /// <summary>
        /// The state changes immediately, but the render runs once at Render priority however many
        /// calls arrive before it.
        /// </summary>
        private void SetOverlay(OverlaySettings value, bool display, bool hold, bool smooth = false) {
            overlaySettings = value; smoothPosition = smooth;
            // The fold time is set only when the sample first appears, so a stream of events does
            // not keep the preview expanded.
            if (display && !showSample) previewFoldAt = DateTime.UtcNow.AddMilliseconds(1350);
            showSample = display; holdSample = hold;
            // Coalesce a burst of streamed drag events to one normal render.
            if (renderQueued) return;
            renderQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => {
                renderQueued = false;
                if (finished) return;
                SyncPicker(); RenderOverlay();
                // The hold timer restarts from zero on each render that requests holding, then
                // HideSample ends the sample.
                sampleHold.Stop(); if (holdSample) sampleHold.Start();
            }));
        }
        private void HideSample() { sampleHold.Stop(); showSample = false; if (!finished) RenderOverlay(); }
        /// <summary>
        /// Applies the edit on screen at once, then queues it for the agent under the current
        /// gesture ID.
        /// </summary>
        private void EditOverlay(OverlaySettings value, bool final) {
            if (finished) return;
            SetOverlay(value, true, final, false);
            // One adjustment gesture has one ID; a final event closes only
            // that exact gesture.
            if (currentGesture == null) {
                // Gesture times are strictly increasing. Example: if the clock reads 1000 again
                // after lastGestureMs 1000, the new value is 1001. The ID is that value as 12 hex
                // digits followed by 20 GUID characters.
                lastGestureMs = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastGestureMs + 1);
                currentGesture = new LocalEdit { Gesture = lastGestureMs.ToString("x12") + Guid.NewGuid().ToString("N").Substring(0, 20) };
            }
            // Each gesture has at most one queued entry not yet sent. Later edits overwrite its
            // settings, so a fast drag sends only the newest position, with a sequence number that
            // rises per edit.
            if (pending == null || pending.Gesture != currentGesture.Gesture)
                overlayEdits.Enqueue(pending = new LocalEdit { Gesture = currentGesture.Gesture });
            pending.Settings = value;
            pending.Final = final; pending.Sequence = ++currentGesture.Sequence;
            // Closing the gesture makes the next edit start a new ID.
            if (final) currentGesture = null;
            if (!sendingOverlay) SendOverlay();
        }
        /// <summary>
        /// Drains the edit queue one request at a time. Preview frames go out as phase "preview"
        /// and the final one as "commit".
        /// </summary>
        private async Task SendOverlay() {
            sendingOverlay = true;
            CancellationToken cancellation = stop.Token;
            bool failed = false;
            try { while (overlayEdits.Count > 0 && !finished) {
                LocalEdit edit = overlayEdits.Dequeue();
                // Clearing pending makes later edits queue a new entry instead of changing the one
                // being sent.
                if (pending == edit) pending = null;
                OverlaySettings value = edit.Settings;
                try {
                    Dictionary<string, object> response = await agent.Request("overlay/live", new {
                        x=value.X,y=value.Y,monitor=value.Monitor,
                        opacity=value.Opacity,theme=value.Theme,profile=value.Profile,
                        gesture=edit.Gesture,seq=edit.Sequence,phase=edit.Final ? "commit" : "preview"
                    }, false, cancellation);
                    if (!finished) ReceiveOverlay(response);
                    failed = false;
                } catch (Exception exception) when (!finished) {
                    // Intermediate frames expire by overlap. Only the final
                    // gesture reports save failure and then restores agent state.
                    if (edit.Final) { failed = true; Warn("Настройки таймера не сохранены. " + exception.Message); }
                }
                // Keep latest-position semantics, but bound the stream rate.
                if (!edit.Final && pending?.Final != true) await Task.Delay(55, cancellation);
            } }
            catch (Exception) when (finished || cancellation.IsCancellationRequested) {}
            finally { sendingOverlay = false;
                // Once no gesture is open, the newest settings event seen during the edit is
                // applied. After a failure the sample is held and the agent state is fetched
                // again.
                if (!finished && currentGesture == null) {
                    OverlaySettings latest = latestOverlayEvent == null ? null : OverlaySettings.Read(latestOverlayEvent);
                    if (latest != null) SetOverlay(latest, Data.B(latestOverlayEvent, "sample"), failed);
                    if (failed) RestoreOverlay();
                } }
        }
        /// <summary>
        /// Refetches the full overlay state and applies it, ignoring any error; an edit that
        /// started meanwhile takes precedence.
        /// </summary>
        private async Task RestoreOverlay() { try {
            Dictionary<string, object> response = await agent.Request("overlay/events?after=-1", null, false, stop.Token);
            if (finished || LocallyEditing) return;
            ReceiveOverlay(response);
            // After a failed save, the stream may already contain the same
            // effective value. Do not leave the optimistic failed value behind
            // merely because that revision is not greater than the high-water
            // mark used to suppress older watcher events.
            long revision;
            if (long.TryParse(Data.L(response, "revision", ""), out revision) && revision == overlayRevision) {
                OverlaySettings applied = OverlaySettings.Read(response);
                if (applied != null) SetOverlay(applied, Data.B(response, "sample"), false, false);
            }
        } catch (Exception) {} }

        /// <summary>Reuse one phone-assist wizard instead of stacking duplicates.</summary>
        private void OpenPeerAssist() {
            // Closed clears the field, so the next call creates a fresh window.
            if (peerAssist == null) { peerAssist = new PeerAssistWindow(agent);
                peerAssist.Closed += (_,__) => peerAssist = null; peerAssist.Show();
            }
            else { if (peerAssist.WindowState == System.Windows.WindowState.Minimized)
                peerAssist.WindowState = System.Windows.WindowState.Normal;
            peerAssist.Activate(); }
        }

        /// <summary>
        /// Null arguments keep the stored flags. A pending phone pairing replaces the normal text,
        /// and the tray text is assigned only when it changes.
        /// </summary>
        private void RefreshTray(bool? controlEnabled = null, bool? pairPending = null) {
            if (Shell.Tray == null) return;
            if (controlEnabled != null) trayControlEnabled = controlEnabled.Value;
            if (pairPending != null) trayPairPending = pairPending.Value;
            string control = trayControlEnabled ? "Управление разрешено" : "Управление выключено";
            string text = trayPairPending
                ? "VM monitoring · Откройте запрос на привязку телефона"
                : "VM monitoring · " + control + " · лимиты: " + activeLimitCount;
            if (Shell.Tray.Text != text) Shell.Tray.Text = text;
        }

        internal async Task RefreshTrayOnHover() {
            // Skipped while the dashboard is open or limits are loading; otherwise fetched at most
            // once every 20 s.
            if (!running || finished || DashboardVisible || loadingLimits || DateTime.UtcNow < nextLimits) return;
            nextLimits = DateTime.UtcNow.AddSeconds(20);
            await FetchLimits(false);
        }

        /// <summary>
        /// Builds the limits page: a refresh and stop bar, a launch form with CPU and memory
        /// fields, then containers that RenderResources fills with program and video card rows.
        /// </summary>
        private void ResourceLimits() {
            StackPanel panel = Column();
            Heading(panel, "Программы и видеокарты",
                "Лимиты CPU и памяти действуют на экземпляры программ, которые вы запустили через VM Monitor. Мощность GPU задаётся для всей видеокарты.");
            resourcesStamp = Look.Label("", 12, Look.Muted, false);
            panel.Children.Add(resourcesStamp);
            WrapPanel actions = Row();
            actions.Children.Add(AsyncButton("Обновить", () => FetchLimits(true), false));
            actions.Children.Add(AsyncButton("Остановить управление и снять лимиты…", async () => {
                // Nothing is stopped unless the user confirms.
                if (!Confirm(this, "Остановить удалённое управление, снять ограничения программ и восстановить мощность GPU?", "Остановить управление")) return;
                await StopControl();
            }, false));
            panel.Children.Add(actions);
            page.Children.Add(Look.Box(panel, 20));

            StackPanel launch = Column();
            Heading(launch, "Запустить программу с лимитами",
                "CPU — от 10 до 95 % всей вычислительной мощности. Память — от 256 до 32768 МиБ. Ноль снимает соответствующее ограничение. При нехватке памяти программа может завершиться с ошибкой.");
            WrapPanel fields = Row();
            TextBox cpu = NumberInput(fields, "CPU, %", "0");
            TextBox ram = NumberInput(fields, "Память, МиБ", "0");
            launch.Children.Add(fields);
            Button pick = AsyncButton("Выбрать EXE и запустить…", async () => {
                // The limits are read before the file dialog, so invalid input fails before a file
                // is chosen.
                var limits = ReadLimits(cpu, ram);
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog {
                    Title = "Выбрать программу для запуска",
                    Filter = "Программы Windows (*.exe)|*.exe",
                    DefaultExt = ".exe", CheckFileExists = true, CheckPathExists = true, Multiselect = false
                };
                if (dialog.ShowDialog(this) != true) return;
                // The extension is checked again on the full path, and the user must confirm path
                // and limits before the agent starts the program.
                string path = Path.GetFullPath(dialog.FileName);
                if (!string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Выберите исполняемый файл .exe.");
                string prompt = path + "\n\n" + Describe(limits.Item1, limits.Item2) + "\n\nVM Monitor запустит новый экземпляр с обычными правами текущего пользователя. Ограничения будут применены к этому экземпляру программы. При нехватке памяти возможны ошибки.";
                if (!Confirm(this, prompt, "Запустить выбранную программу?")) return;
                await agent.Request("resources/start", new { path = path, cpu = limits.Item1,
                    ram = limits.Item2 }, false, default(CancellationToken));
                // The list is refreshed so the new instance appears with its limits.
                await FetchLimits(true);
            }, true);
            pick.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            launch.Children.Add(pick);
            page.Children.Add(Look.Box(launch, 20));
            workloadRows = Column(); gpuRows = Column();
            page.Children.Add(workloadRows); page.Children.Add(gpuRows);
            RenderResources();
            // Resetting nextLimits lets the next tray hover fetch limits at once.
            nextLimits = DateTime.MinValue;
        }
        /// <summary>
        /// Adds a captioned text box limited to 6 characters. It selects its content on focus, so
        /// typing replaces the value.
        /// </summary>
        private static TextBox NumberInput(Panel parent, string caption, string value) {
            StackPanel field = Column();
            field.Margin = new System.Windows.Thickness(0, 0, 12, 8);
            field.Children.Add(Look.Label(caption, 13, Look.Muted, false));
            TextBox box = new TextBox {
                Text = value, Width = 110, MaxLength = 6, Margin = new System.Windows.Thickness(0, 4, 0, 0)
            };
            AutomationProperties.SetName(box, caption);
            box.GotKeyboardFocus += (_,__) => box.SelectAll();
            field.Children.Add(box); parent.Children.Add(field);
            return box;
        }
        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators. 0 is always accepted and means
        /// no limit. Example with range 10–95: "0" and "50" pass, while "5", "96" and "-5" throw.
        /// </summary>
        private static int ReadNumber(TextBox field, string label, int min, int max) {
            int value;
            if (!int.TryParse(field.Text, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                    || (value != 0 && (value < min || value > max)))
                throw new InvalidOperationException(label + " · введите 0 или значение от " + min + " до " + max + ".");
            return value;
        }
        /// <summary>
        /// The ranges come from the agent's resource data, with defaults of 10–95 % and 256–32768
        /// MiB when values are missing.
        /// </summary>
        private Tuple<int,int> ReadLimits(TextBox cpu, TextBox ram) {
            int cpuLimit = ReadNumber(cpu, "CPU, %", (int) Data.N(resources, "cpu_min", 10),
                (int) Data.N(resources, "cpu_max", 95));
            int ramLimit = ReadNumber(ram, "Память, МиБ", (int) Data.N(resources, "ram_min", 256),
                (int) Data.N(resources, "ram_max", 32768));
            return Tuple.Create(cpuLimit, ramLimit);
        }
        /// <summary>
        /// Formats the limits for the confirmation prompt, with 0 shown as no limit.
        /// </summary>
        private static string Describe(int cpu, int ram) {
            return "CPU " + (cpu == 0 ? "без лимита" : cpu + " %") + "    ·    Память "
                + (ram == 0 ? "без лимита" : ram + " МиБ");
        }
    }
}
