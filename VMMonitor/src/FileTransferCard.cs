/*
 * Shows one file transfer as a card and turns repeated status rows into text, progress and
 * buttons. The owner builds the card with a callback and calls Update with each new row. Update
 * picks the phase label and takes progress from the direct offset or from the server-copy
 * progress. It feeds the offset to Rate, which keeps timing samples between calls to show speed,
 * remaining time and slow-transfer warnings. The pause, cancel and allow-server-copy buttons pass
 * action strings to the callback through Change, which lets only one action run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VMMonitor {
	internal sealed class FileTransferCard {
		public readonly Border View;
		readonly TextBlock name = Look.Label("", 17, Look.Paper, true), phase = Look.Label("", 12, Look.Paper), route = Look.Label("", 13, Look.Muted), amount = Look.Label("", 12, Look.Muted), note = Look.Label("", 13, Look.Gold);
		readonly ProgressBar progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4, BorderThickness = new Thickness(0), Background = Look.Brush(Aureolin.Line), Foreground = Look.Brush(Look.Accent), Margin = new Thickness(0, 13, 0, 7) };
		readonly WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 9, 0, 0) };
		readonly Button pause, cancel, allowSpool;
		readonly Func<string, System.Threading.Tasks.Task> manage;
		/// <summary>
		/// Timestamped offsets, in seconds, covering roughly the last 55 s; they drive the stall
		/// and slow-speed checks.
		/// </summary>
		readonly List<(double At, double Offset)> samples = new List<(double, double)>();
		/// <summary>
		/// activeSeconds and confirmedBytes sum time and progress between close samples and give
		/// the displayed speed. targetPercent starts at -1, so the first update is never animated.
		/// </summary>
		double activeSeconds, confirmedBytes, targetPercent = -1;
		bool working;
		string state;
		public FileTransferCard(Func<string, System.Threading.Tasks.Task> manage) {
			this.manage = manage;
			StackPanel body = new StackPanel();
			DockPanel header = new DockPanel();
			phase.VerticalAlignment = VerticalAlignment.Center; phase.Margin = new Thickness(10, 0, 0, 0); DockPanel.SetDock(phase, Dock.Right);
			header.Children.Add(phase); header.Children.Add(name); body.Children.Add(header);
			route.Margin = new Thickness(0, 4, 0, 0); body.Children.Add(route); body.Children.Add(progress);
			amount.FontFamily = Aureolin.Mono; body.Children.Add(amount);
			note.Margin = new Thickness(0, 7, 0, 0); body.Children.Add(note);
			// The state is read at click time, so the same button resumes a paused transfer and
			// pauses a running one.
			pause = Look.Button("Пауза", async () => await Change(state == "paused" ? "resume" : "pause"), false);
			cancel = Look.Button("Отменить", async () => await Change("cancel"), false);
			allowSpool = Look.Button("Разрешить серверную копию", async () => await Change("allow_spool"), false);
			foreach (Button button in new[] { pause, cancel, allowSpool }) { button.Padding = new Thickness(11, 5, 11, 5); button.Margin = new Thickness(0, 0, 6, 0); actions.Children.Add(button); }
			allowSpool.ToolTip = "Если телефон вне локальной сети, файл будет храниться на сервере до получения, отказа или истечения 72 часов с создания передачи.";
			body.Children.Add(actions); View = Look.Box(body, 16);
		}
		async System.Threading.Tasks.Task Change(string action) {
			// working and the disabled panel stop a second click from sending another action
			// before the first finishes. The finally block re-enables them even if the callback
			// throws.
			if (working) return;
			working = true; actions.IsEnabled = false;
			try { await manage(action); } finally { working = false; actions.IsEnabled = true; }
		}
		/// <summary>
		/// Uses binary units: 1_572_864 bytes gives 1.5 МиБ, and 1023 gives 1023 Б.
		/// </summary>
		static string Bytes(double value) { return value >= 1_073_741_824 ? (value / 1_073_741_824).ToString("0.##") + " ГиБ" : value >= 1_048_576 ? (value / 1_048_576).ToString("0.#") + " МиБ" : value >= 1024 ? (value / 1024).ToString("0.#") + " КиБ" : value.ToString("0") + " Б"; }
		/// <summary>
		/// Rounds up within the largest fitting unit: 61 s gives 2 мин, and 0.2 s gives 1 с.
		/// </summary>
		static string Duration(double seconds) { return seconds >= 86_400 ? Math.Ceiling(seconds / 86_400).ToString() + " дн." : seconds >= 3600 ? Math.Ceiling(seconds / 3600).ToString() + " ч" : seconds >= 60 ? Math.Ceiling(seconds / 60).ToString() + " мин" : Math.Max(1, Math.Ceiling(seconds)).ToString() + " с"; }
		string Rate(double offset, double size, double now, out string warning) {
			warning = "";
			// Samples exist only while the state is active. The running totals survive a pause, so
			// the speed resumes from the earlier figures.
			if (state != "active") { samples.Clear(); return ""; }
			if (samples.Count > 0) {
				var previous = samples[samples.Count - 1];
				// A backward offset means the transfer restarted, so the totals reset. A gap over
				// 6 s between updates drops the samples but keeps the totals, adding nothing for
				// that gap.
				if (offset < previous.Offset) { activeSeconds = confirmedBytes = 0; samples.Clear(); }
				else if (now - previous.At > 6) samples.Clear(); else { activeSeconds += now - previous.At; confirmedBytes += offset - previous.Offset; }
			}
			samples.Add((now, offset));
			while (samples.Count > 2 && now - samples[1].At >= 55) samples.RemoveAt(0);
			var sample = samples[0];
			if (now - sample.At >= 55) {
				// Average over that window, in bytes per second.
				double total = (offset - sample.Offset) / (now - sample.At);
				if (offset == sample.Offset) warning = "Передача приостановилась. Проверьте соединение устройств.";
				else if (total < 32_768 && size - offset > total * 60) warning = "Скорость передачи остаётся низкой. Проверьте соединение устройств.";
			}
			// No speed is shown before 2 s of counted activity.
			if (activeSeconds < 2) return "";
			double rate = confirmedBytes / activeSeconds;
			string speed = "  ·  " + Bytes(rate) + "/с";
			// For example, 10 MiB over 5 s gives 2 МиБ/с, and with 20 MiB left the remaining time
			// is 10 s.
			return rate > 0 && size > offset ? speed + "  ·  осталось ≈ " + Duration((size - offset) / rate) : speed;
		}
		public void Update(Dictionary<string, object> row, string device, bool canManageRecipient) {
			state = Data.L(row, "state", "");
			// size is kept at 0 or above, and offset is clamped to the range 0 to size.
			double size = Math.Max(0, Data.N(row, "size", 0)), offset = Math.Min(size, Math.Max(0, Data.N(row, "offset", 0)));
			Dictionary<string, object> cloud = row.TryGetValue("cloud", out object box) ? box as Dictionary<string, object> : null;
			string cloudPhase = Data.L(cloud, "phase", "");
			string cloudNote = Data.L(cloud, "note", "");
			// An outgoing queued file without a hash is still being prepared, so it is shown as an
			// indeterminate bar.
			bool preparing = state == "queued" && Data.L(row, "direction", "") == "to_phone" && string.IsNullOrEmpty(Data.L(row, "sha256", ""));
			switch (state) {
				case "queued": phase.Text = preparing ? "Подготовка файла" : "В очереди"; break;
				case "active": phase.Text = "Передаётся"; break;
				case "paused": phase.Text = "На паузе"; break;
				case "complete": phase.Text = "Готово"; break;
				case "canceled": phase.Text = "Отменено"; break;
				case "failed": phase.Text = "Ошибка"; break;
				default: phase.Text = "Ожидание"; break;
			}
			// Server-copy phases override the label only while the transfer is queued or active.
			if (state == "queued" || state == "active") {
				if (cloudPhase == "offering") phase.Text = "Ожидание места на сервере";
				// While the file uploads to the server, progress comes from the uploaded count
				// instead of the direct offset.
				if (cloudPhase == "uploading") { phase.Text = "Отправка на сервер"; offset = Data.N(cloud, "uploaded", 0); }
				if (cloudPhase == "queued" || cloudPhase == "active") {
					phase.Text = cloudPhase == "queued" ? "На сервере · ожидает телефон" : "Телефон получает с сервера";
					// Progress is the larger of the direct offset and the bytes received from the
					// server.
					offset = Math.Max(offset, Data.N(cloud, "received", 0));
					long expires = (long)Data.N(cloud, "expires_at", 0);
					// 253402300799 is the largest value FromUnixTimeSeconds accepts, and larger
					// ones would throw.
					if (cloudNote == "" && expires > 0 && expires <= 253402300799L) cloudNote = "Хранится до " + DateTimeOffset.FromUnixTimeSeconds(expires).LocalDateTime.ToString("g");
				}
				if (cloudPhase == "paused") phase.Text = "Серверная передача на паузе";
				// 26843545600 bytes is 25 GiB; a larger file gets this note in place of any server
				// note.
				if (size > 26843545600d) cloudNote = "Файл доступен для прямой передачи при подключении телефона.";
			}
			phase.Foreground = Look.Brush(state == "failed" ? Look.Red : state == "active" ? Look.Accent : Look.Muted);
			name.Text = Data.L(row, "name", "Файл");
			route.Text = (Data.L(row, "direction", "") == "to_pc") ? device + "  →  Этот компьютер" : "Этот компьютер  →  " + device;
			// A completed transfer always shows 100 regardless of offset.
			double percent = state == "complete" ? 100 : size > 0 ? 100 * offset / size : 0;
			if (targetPercent != percent) {
				double previous = progress.Value;
				progress.Value = percent;
				// Forward moves on an active transfer animate for 220 ms from the old value.
				// FillBehavior.Stop lets the set Value show once the animation ends, and any other
				// change cancels a running animation.
				if (targetPercent >= 0 && percent > previous && SystemParameters.ClientAreaAnimation && state == "active") progress.BeginAnimation(ProgressBar.ValueProperty, new DoubleAnimation(previous, percent, TimeSpan.FromMilliseconds(220)) { FillBehavior = FillBehavior.Stop });
				else progress.BeginAnimation(ProgressBar.ValueProperty, null);
				targetPercent = percent;
			}
			progress.IsIndeterminate = preparing; AutomationProperties.SetName(progress, "Прогресс передачи " + name.Text);
			// Time comes from Stopwatch in seconds, so it keeps rising even if the wall clock
			// changes.
			var speed = Rate(offset, size, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, out string limitWarning);
			amount.Text = state == "complete" ? Bytes(size) : Math.Floor(percent).ToString() + " %  ·  " + Bytes(offset) + " из " + Bytes(size) + speed;
			// Failed rows show the error, and queued or active rows prefer a server note over the
			// rate warning.
			note.Text = state == "failed" ? Data.L(row, "error", "") : (state == "queued" || state == "active") ? (cloudNote != "" ? cloudNote : limitWarning) : limitWarning;
			note.Visibility = note.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			actions.Visibility = (state == "queued" || state == "active" || state == "paused") ? Visibility.Visible : Visibility.Collapsed;
			pause.Content = state == "paused" ? "Продолжить" : "Пауза"; AutomationProperties.SetName(pause, pause.Content + " — " + name.Text);
			AutomationProperties.SetName(cancel, "Отменить передачу — " + name.Text);
			// The server-copy button appears only when canManageRecipient is true and the
			// can_allow_spool check on the row passes.
			allowSpool.Visibility = canManageRecipient && Data.B(row, "can_allow_spool") ? Visibility.Visible : Visibility.Collapsed;
			AutomationProperties.SetName(allowSpool, "Разрешить серверную копию — " + name.Text);
			// Finished states hide the bar and add space above the amount line instead.
			bool compact = state == "complete" || state == "failed" || state == "canceled";
			progress.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
			amount.Margin = new Thickness(0, compact ? 7 : 0, 0, 0);
		}
	}
}
