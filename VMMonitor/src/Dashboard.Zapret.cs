/*
 * Builds the settings boxes for the Telegram proxy and for zapret, and runs the zapret helper's
 * lifecycle over a named pipe. StartZapret arms a timer and a network-change hook. ConnectZapret
 * creates the pipe server, starts the helper (installing it elevated when needed) and waits for it
 * to connect. SendZapretState then writes one-byte mode and command codes, while ReadZapret feeds
 * each incoming text line through Data.Parse into ApplyZapretFrame. Shared fields such as
 * zapretPipe, sentMode, connecting, reconnectAt, reconnectMinutes and the pending flags tie these
 * together. When the pipe closes or fails, zapretPipe is cleared and a backoff deadline is set,
 * which the timer later acts on.
 */
using Microsoft.Win32;
using QRCoder;
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using VMMonitor.Zapret;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace VMMonitor {
 internal sealed partial class Dashboard : Window {
  // ── Zapret helper ─────────────────────────────────────
  /// <summary>
  /// zapretStarted makes StartZapret run once; zapretEnabled is false while the zapret.disabled marker exists.
  /// </summary>
  bool zapretStarted, zapretEnabled;
  /// <summary>
  /// Pipe server the worker connects to; null while no helper is attached.
  /// </summary>
  NamedPipeServerStream zapretPipe;
  /// <summary>
  /// connecting is set while ConnectZapret runs; the pending flags wait to go out as 'u' and 't'.
  /// </summary>
  bool connecting, pendingUpdate, pendingTest;
  TextBlock zapretLabel;
  Button zapretToggle, zapretTests;
  /// <summary>
  /// Results rows of the last overlay frame (strategy name to text); null hides them.
  /// </summary>
  Dictionary<string, object> zapretResults;
  string zapretNotice = "";
  /// <summary>
  /// Last mode byte sent ('a', 'p', 'd' or '?' for a network-check pause); '\0' since the last connect.
  /// </summary>
  char sentMode;
  /// <summary>
  /// confirmingPause waits for the worker to report the VPN pause; networkSettled is true after a final working frame.
  /// </summary>
  bool confirmingPause, networkSettled;
  /// <summary>
  /// Why zapret is being started again, merged into the notice of the first outcome; null when none is pending.
  /// </summary>
  string startReason;
  /// <summary>
  /// Id of the agent's suggestion already written to the pipe as an 'm' frame.
  /// </summary>
  string dispatched;
  /// <summary>
  /// Discord clients running when a skippable sweep began; restarted with a clean cache once a configuration applies.
  /// </summary>
  string[] scanDiscord;

  /// <summary>
  /// Body of the telegram/enable and telegram/disable posts: an empty JSON object.
  /// </summary>
  sealed class Operation { }

  /// <summary>
  /// Buttons read telegramView when clicked, so they act on the latest view; UpdateTelegram runs
  /// last to fill the status and captions from the current view.
  /// </summary>
  void AddTelegramSettings() {
   StackPanel panel = Column();
   Heading(panel, "Прокси для Telegram", "Работает на этом ПК, в том числе при включённом VPN.");
   telegramStatus = Look.Label("", 13, Look.Accent, false);
   telegramStatus.TextWrapping = TextWrapping.Wrap;
   panel.Children.Add(telegramStatus);
   WrapPanel row = Row();
   // A false result from OpenTelegram shows a manual fallback warning, unless the window is
   // already finishing.
   telegramOpen = AsyncButton("Подключить в Telegram", async delegate { if (!await OpenTelegram(CheckedTelegramLink(telegramView)) && !finished) Warn("Скопируйте ссылку и откройте её в Telegram Desktop на этом ПК."); });
   // CheckedTelegramLink can yield null, and then the clipboard is left untouched.
   telegramCopy = Look.Button("Скопировать ссылку", delegate { string link = CheckedTelegramLink(telegramView); if (link != null) Clipboard.SetText(link); });
   // The endpoint flips on the current "enabled" flag: enabled sends telegram/disable, otherwise
   // telegram/enable. The view returned by the request replaces the displayed one.
   telegramToggle = AsyncButton("", async delegate { UpdateTelegram(await agent.Request("telegram/" + (Data.B(telegramView, "enabled") ? "disable" : "enable"), new Operation(), false, CancellationToken.None)); });
   row.Children.Add(telegramOpen); row.Children.Add(telegramCopy); row.Children.Add(telegramToggle);
   panel.Children.Add(row);
   page.Children.Add(Look.Box(panel, 20));
   UpdateTelegram(telegramView);
  }

  /// <summary>
  /// Only whether this marker file exists is checked; its presence means the user turned zapret
  /// off, and its content is never read.
  /// </summary>
  static string DisabledFile { get { return System.IO.Path.Combine(Edition.DesktopProfile, "zapret.disabled"); } }

  /// <summary>
  /// Point-to-point adapters always count. A specific virtual-LAN adapter is excluded before the
  /// generic keyword test, first by description and then by name, so its "VPN" wording does not
  /// cause a pause. The description is tested before the name, so a keyword match there returns
  /// true whatever the name is. Null name or description is treated as empty.
  /// </summary>
  static bool VpnAdapter(string name, string description, NetworkInterfaceType type) {
   if (type == NetworkInterfaceType.Ppp) return true;
   if (Regex.IsMatch(description ?? "", @"^\s*(?:Famatech\s+)?Radmin\s*VPN(?:\s+Ethernet\s+Adapter)?(?:\s+#?\d+)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return false;
   if (Regex.IsMatch(description ?? "", @"wireguard|wintun|openvpn|tap-windows|tailscale|vpn|happ|sing-box|nekoray|hiddify|amnezia|\btun\d*\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
   if (Regex.IsMatch(name ?? "", @"^\s*Radmin\s*VPN(?:\s+#?\d+)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return false;
   return Regex.IsMatch(name ?? "", @"wireguard|wintun|openvpn|tap-windows|tailscale|vpn|happ|sing-box|nekoray|hiddify|amnezia|\btun\d*\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  }

  static bool VpnActive() {
   // Any up adapter classed as a VPN that has a unicast address is enough. Otherwise the per-user
   // proxy is checked, and only a loopback proxy leads on to the process scan.
   foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) if (adapter.OperationalStatus == OperationalStatus.Up && VpnAdapter(adapter.Name, adapter.Description, adapter.NetworkInterfaceType) && adapter.GetIPProperties().UnicastAddresses.Count > 0) return true;
   using (RegistryKey proxy = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) {
    if (!(Equals(proxy?.GetValue("ProxyEnable"), 1) && Regex.IsMatch(proxy.GetValue("ProxyServer") as string ?? "", @"(?:^|=)(?:127\.0\.0\.1|localhost|\[::1\]):", RegexOptions.IgnoreCase))) return false;
   }
   string[] names = { "vpn4ik", "happ", "v2rayN", "nekoray", "Hiddify", "sing-box", "xray", "mihomo" };
   foreach (string name in names) {
    Process[] processes = Process.GetProcessesByName(name);
    // Handles are disposed at once because only the count matters.
    foreach (Process process in processes) process.Dispose();
    if (processes.Length > 0) return true;
   }
   return false;
  }

  void StartZapret() {
   // Runs once per window, and fixture editions never start the helper.
   if (zapretStarted || Edition.IsFixture) return;
   zapretStarted = true;
   zapretEnabled = !File.Exists(DisabledFile);
   vpnWatch.Tick += delegate {
    // Reconnects only when zapret is enabled, no pipe exists, no attempt is in flight and the
    // backoff deadline has passed. allowInstall is false here, so the timer never raises an
    // elevation prompt. Otherwise the current mode is pushed, which is how VPN changes get polled.
    if (zapretEnabled && zapretPipe == null && !connecting && DateTime.UtcNow >= reconnectAt) ConnectZapret(false);
    else SendZapretState();
    ExchangeZapret();
   };
   NetworkChange.NetworkAddressChanged += OnZapretAddressChange;
   vpnWatch.Start();
   // When disabled, it still connects quietly without installing, so a running helper receives
   // 'd'. A missing helper is then not reported.
   if (zapretEnabled) ConnectZapret();
   else { SetZapretStatus("Zapret выключен"); ConnectZapret(false, true); }
  }

  void OnZapretAddressChange(object sender, EventArgs e) {
   // Address changes arrive on another thread, so the call is marshalled to the dispatcher, which
   // owns the shared fields; it is skipped once shutdown has begun.
   if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(SendZapretState));
  }

  void AddZapretSettings() {
   StackPanel panel = Column();
   Heading(panel, "Zapret", "Автоматический подбор конфигурации для Discord и YouTube. Во время VPN работа приостанавливается.");
   zapretLabel = Look.Label("", 13, Look.Accent, false);
   zapretLabel.TextWrapping = TextWrapping.Wrap;
   panel.Children.Add(zapretLabel);
   internetDetails = Look.Label("", 13, Look.Muted, false);
   internetDetails.TextWrapping = TextWrapping.Wrap;
   panel.Children.Add(internetDetails);
   WrapPanel actions = Row();
   // The new state is persisted through the marker file before the flag flips, and disabling also
   // drops a queued diagnostic. Reconnecting while a pipe is live only sends state, so the helper
   // learns of the change.
   zapretToggle = AsyncButton("", async delegate {
    if (zapretEnabled) File.WriteAllText(DisabledFile, "off");
    else File.Delete(DisabledFile);
    zapretEnabled = !zapretEnabled;
    if (!zapretEnabled) pendingTest = false;
    Captions();
    if (zapretEnabled || zapretPipe != null) await ConnectZapret();
    else SetZapretStatus("Zapret выключен");
   });
   actions.Children.Add(zapretToggle);
   // The flag is consumed as a 'u' byte by SendZapretState once connected.
   actions.Children.Add(AsyncButton("Проверить обновления zapret", async delegate { pendingUpdate = true; await ConnectZapret(); }));
   // The flag is sent as 't' on the next state write.
   zapretTests = AsyncButton("Повторить диагностику", async delegate { pendingTest = true; await ConnectZapret(); });
   actions.Children.Add(zapretTests);
   panel.Children.Add(actions);
   page.Children.Add(Look.Box(panel, 20));
   Captions(); UpdateInternetDetails();
  }

  void Captions() {
   if (zapretToggle != null) zapretToggle.Content = zapretEnabled ? "Выключить zapret" : "Включить zapret";
   // Diagnostics are allowed only while enabled and when the frame's selection is "auto" or
   // absent.
   if (zapretTests != null) zapretTests.IsEnabled = zapretEnabled && (Data.L(zapretFrame, "selection", "") == "auto" || !zapretFrame.ContainsKey("selection"));
   // Joins the status, details and update lines, dropping empty ones and duplicates.
   if (zapretLabel != null) zapretLabel.Text = string.Join("\n", new[] { zapretStatus, zapretDetails, zapretUpdate }.Where(line => line.Length > 0).Distinct().ToArray());
  }

  void SetZapretStatus(string title, Dictionary<string, object> results = null, bool busy = false) {
   // Calls after the window finishes are ignored.
   if (finished) return;
   zapretStatus = title; zapretResults = results;
   // Example: {"general (ALT)": "ok"} renders as "ALT ok".
   zapretDetails = results == null ? "" : string.Join("   ·   ", results.Select(k => k.Key.Replace("general (", "").TrimEnd(')') + " " + k.Value).ToArray());
   // Without results the overlay hides at once; a busy state keeps it until a later frame;
   // otherwise it stays for 5 seconds.
   zapretVisibleUntil = results == null ? DateTime.MinValue : busy ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(5);
   Captions(); RenderOverlay();
  }

  void ShowZapretNotice(string text) {
   zapretNotice = text; noticeUntil = DateTime.UtcNow.AddSeconds(6); RenderOverlay();
  }

  void SendZapretMode(NamedPipeServerStream pipe, char mode) {
   // Writes only on a mode change. '?' goes to the helper as 'p', but sentMode keeps '?' so that
   // notices and the later start reason can tell a network-check pause from a VPN pause.
   if (sentMode == mode) return;
   char previous = sentMode;
   pipe.WriteByte((byte)(mode == '?' ? 'p' : mode)); sentMode = mode;
   // Each change resets the settled flag, waits for pause confirmation only for 'p', drops any
   // pending start reason and hides the results overlay.
   networkSettled = false; confirmingPause = mode == 'p'; startReason = null;
   zapretVisibleUntil = DateTime.MinValue;
   if (mode == 'p') ShowZapretNotice("VPN подключён. Приостанавливаем zapret.");
   else if (mode == '?') ShowZapretNotice("Проверяем состояние сети. Приостанавливаем zapret.");
   else if (mode == 'd') {
    if (previous != '\0') ShowZapretNotice("Zapret выключен в настройках.");
   } else {
    startReason = previous == 'p' ? "VPN отключён." : previous == 'd' ? "Zapret включён в настройках." : previous == '?' ? "Состояние сети восстановлено." : "VM Monitor запущен.";
    // previous is '\0' for the first mode after a connect, so a start is silent then. Example: 'p'
    // followed by 'a' shows the "VPN отключён." start notice.
    if (previous != '\0') ShowZapretNotice(startReason + " Запускаем zapret.");
   }
  }

  void ApplyZapretFrame(Dictionary<string, object> status) {
   string title = Data.L(status, "title", "");
   bool overlay = Data.B(status, "overlay");
   bool updater = Data.B(status, "update");
   bool busy = Data.B(status, "busy");
   if (updater) zapretUpdate = title;
   // Settled only for a final, non-update, non-skippable frame whose title begins with one of
   // these prefixes.
   networkSettled = !busy && !updater && !Data.B(status, "skippable") && (title.StartsWith("Zapret работает") || title.StartsWith("Ручной режим") || title.StartsWith("Подбор пропущен") || title.StartsWith("Рабочий вариант не подтверждён"));
   if (confirmingPause && !updater && !busy && !overlay && Data.L(status, "active", "").Length == 0 && title.Contains("VPN")) { ShowZapretNotice("VPN подключён. Zapret приостановлен."); confirmingPause = false; }
   // After a resume, the start reason is merged with the first outcome (a working config, or one
   // of the failure titles) into one notice and then cleared.
   if (sentMode == 'a' && startReason != null && !updater && !busy) {
    string active = Data.L(status, "active", "");
    if (active.Length > 0 && (title.StartsWith("Zapret работает · ") || title.StartsWith("Ручной режим · "))) { ShowZapretNotice(startReason + " Zapret работает · " + active); startReason = null; }
    else if (!overlay && active.Length == 0 && (title.StartsWith("Не удалось") || title.StartsWith("Нет связи") || title.StartsWith("Zapret остановлен") || title.StartsWith("Выбранная конфигурация") || title.StartsWith("Zapret используется"))) {
     ShowZapretNotice(startReason + " " + title); startReason = null;
    }
   }
   // A skippable frame in active mode snapshots the running Discord clients once. A later frame
   // with "applied" set restarts them. The applied check runs before the clearing line, so a
   // non-skippable applied frame still uses the snapshot.
   if (sentMode == 'a' && Data.B(status, "skippable") && scanDiscord == null) scanDiscord = DiscordCache.Running();
   if (Data.B(status, "applied") && sentMode == 'a' && scanDiscord != null && scanDiscord.Length > 0) { string[] clients = scanDiscord; scanDiscord = null; RefreshDiscord(clients); }
   if (!Data.B(status, "skippable")) scanDiscord = null;
   zapretFrame = status;
   status.TryGetValue("results", out object raw);
   // Results show only for overlay frames in active mode, and missing results become an empty
   // dictionary so the overlay still appears.
   SetZapretStatus(title, (!overlay || sentMode != 'a') ? null : raw as Dictionary<string, object> ?? new Dictionary<string, object>(), busy || Data.B(status, "skippable"));
   // A frame that reports an active config resets the backoff to one minute.
   if (Data.L(status, "active", "").Length > 0) reconnectMinutes = 1;
  }

  async Task RefreshDiscord(string[] clients) {
   try {
    ShowZapretNotice("Конфигурация применена. Перезапускаем Discord и очищаем кэш.");
    // The Discord work runs off the UI thread, and its errors become a notice instead of
    // propagating.
    await Task.Run(delegate { DiscordCache.Refresh(clients); });
    if (!finished) ShowZapretNotice("Кэш Discord очищен · Discord запущен");
   } catch (Exception error) {
    if (!finished) ShowZapretNotice("Обслуживание Discord · " + error.Message);
   }
  }

  void SendZapretState() {
   // Works on a snapshot of the field. Precedence is disabled, then VPN pause, then active.
   // Pending bytes are cleared only after they are written.
   NamedPipeServerStream pipe = zapretPipe;
   if (pipe == null || !pipe.IsConnected || finished) return;
   try {
    char mode = !zapretEnabled ? 'd' : VpnActive() ? 'p' : 'a';
    SendZapretMode(pipe, mode);
    if (pendingUpdate) { pipe.WriteByte((byte)'u'); pendingUpdate = false; }
    if (pendingTest) { pipe.WriteByte((byte)'t'); pendingTest = false; }
   } catch (IOException) {
    // Disposing the pipe ends ReadZapret's loop, and its cleanup then clears zapretPipe and
    // schedules a retry.
    pipe.Dispose();
   } catch (NetworkInformationException) {
    // A failed adapter enumeration pauses with the '?' mode.
    try { SendZapretMode(pipe, '?'); } catch (IOException) { pipe.Dispose(); }
   }
  }

  internal static NamedPipeServerStream ZapretChannel(string sid) {
   PipeSecurity security = new PipeSecurity();
   // Denies network logons; only the given user SID and LocalSystem get access. The pipe allows
   // one instance, in byte mode.
   security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
   foreach (string identity in new[] { sid, "S-1-5-18" })
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(identity), PipeAccessRights.FullControl, AccessControlType.Allow));
   return new NamedPipeServerStream(WorkerTask.Channel(Edition.Key, sid), PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
  }

  void RetryZapretLater() {
   // The delay uses the current value, which then doubles up to 30. From 1, retries come after 1,
   // 2, 4, 8, 16, 30, 30 minutes.
   reconnectAt = DateTime.UtcNow.AddMinutes(reconnectMinutes);
   reconnectMinutes = Math.Min(30, reconnectMinutes * 2);
  }

  async Task ConnectZapret(bool allowInstall = true, bool quietIfMissing = false) {
   if (Edition.IsFixture || finished) return;
   if (zapretPipe?.IsConnected == true) { SendZapretState(); return; }
   // The connecting flag allows only one attempt at a time.
   if (connecting) return;
   connecting = true;
   NamedPipeServerStream pipe = null;
   try {
    if (!quietIfMissing) SetZapretStatus("Запускаем сетевой помощник zapret");
    string sid = WindowsIdentity.GetCurrent().User.Value;
    string exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WorkerTask.FileName);
    // The pipe exists before the helper starts, so the helper can find it. Resetting sentMode
    // forces the first mode write and marks it as the first after connecting.
    pipe = zapretPipe = ZapretChannel(sid); sentMode = '\0'; dispatched = null; zapretFrame = new Dictionary<string, object>();
    bool running = await Task.Run(() => WorkerTask.TryRun(exe, Edition.Key, sid, false));
    if (finished) return;
    if (!running) {
     // A quiet start while disabled with no pending update just returns; the finally block still
     // disposes the pipe.
     if (quietIfMissing && !zapretEnabled && !pendingUpdate) return;
     // Timer-driven attempts never install, and the failure goes to the catch block and its
     // backoff.
     if (!allowInstall && !quietIfMissing) throw new IOException("Помощник недоступен. Повторите запуск в настройках.");
     SetZapretStatus("Windows запрашивает разрешение для сетевого драйвера zapret", busy: true);
     int exit = await Task.Run(delegate {
      var start = new ProcessStartInfo(exe, "--install VMMonitor " + sid);
      start.UseShellExecute = true; start.Verb = "runas";
      start.WorkingDirectory = Environment.SystemDirectory; start.WindowStyle = ProcessWindowStyle.Hidden;
      using (Process process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
     });
     if (exit != 0) throw new IOException("Не удалось зарегистрировать сетевой помощник.");
    }
    Task connection = pipe.WaitForConnectionAsync();
    // Waits at most 15 seconds for the helper.
    if (await Task.WhenAny(connection, Task.Delay(15000)) != connection) throw new IOException("Сетевой помощник не ответил.");
    await connection;
    reconnectAt = DateTime.MaxValue;
    // ReadZapret takes ownership of the pipe, and nulling the local keeps finally from disposing
    // it.
    SendZapretState(); ReadZapret(pipe); pipe = null;
   } catch (Exception error) {
    // Timer-driven failures back off. User-started ones stop automatic retries until the next
    // click.
    if (!allowInstall) RetryZapretLater();
    else reconnectAt = DateTime.MaxValue;
    // Native code 1223 is shown as a declined Windows prompt.
    if (!finished) { Win32Exception denied = error as Win32Exception; SetZapretStatus(denied != null && denied.NativeErrorCode == 1223 ? "Разрешение Windows отклонено · повтор доступен в настройках" : "Zapret остановлен · " + error.Message); }
   } finally {
    // Clears the shared field only if it still holds this pipe.
    if (pipe != null) { pipe.Dispose(); if (zapretPipe == pipe) zapretPipe = null; }
    connecting = false;
   }
  }

  async Task ReadZapret(NamedPipeServerStream pipe) {
   try {
    // leaveOpen is true, so the pipe is disposed only in finally.
    using (StreamReader reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true)) {
     for (string frame; (frame = await reader.ReadLineAsync()) != null && !finished;) ApplyZapretFrame(Data.Parse(frame));
    }
    // End of stream gets its own message unless a stop was already reported.
    if (!finished && !zapretStatus.StartsWith("Zapret остановлен")) SetZapretStatus("Помощник zapret завершил работу · повторим запуск автоматически");
   } catch (Exception error) {
    if (!finished) SetZapretStatus("Zapret остановлен · " + error.Message);
   } finally {
    pipe.Dispose();
    // Only the current pipe's reader resets state, so a stale reader cannot clear a newer pipe.
    // The backoff it sets is later used by the timer.
    if (zapretPipe == pipe) { zapretPipe = null; networkSettled = false; RetryZapretLater(); }
   }
  }

  sealed class CpuSensorFailure : IOException {
   internal readonly string State;
   internal readonly int? Code;
   /// <summary>
   /// When a code is given, the message gains a "Код N." sentence; State and Code stay available to
   /// handlers.
   /// </summary>
   internal CpuSensorFailure(string state, string reason, int? code = null) : base(code.HasValue ? reason + " Код " + code.Value + "." : reason) {
    State = state; Code = code;
   }
  }

  /// <summary>
  /// Groups a gesture name, a sequence number, a settings snapshot and a final flag into one
  /// record.
  /// </summary>
  sealed class LocalEdit {
   internal string Gesture;
   internal int Sequence;
   internal OverlaySettings Settings;
   internal bool Final;
  }
 }
}
