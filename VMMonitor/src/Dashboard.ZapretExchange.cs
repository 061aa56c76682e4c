/*
 * Runs one status exchange with the local agent. It sends VPN detection, bypass readiness and the
 * last acknowledged suggestion in a "zapret" request, then refreshes the internet details, the
 * UpdateTelegram view and the overlay from the reply. When the bypass pipe is connected and the
 * reply carries a new suggestion id with a selection, the selection is written to the pipe as a
 * framed message. Its id is then kept in dispatched, so each suggestion is sent once.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QRCoder;

namespace VMMonitor {
	internal sealed partial class Dashboard : Window {
		// ── Agent exchange ────────────────────────────────────
		/// <summary>
		/// Set while an exchange is in flight, so the 2 s timer never overlaps two of them.
		/// </summary>
		bool exchanging;
		/// <summary>
		/// The agent's internet view ({running, phase, result, traffic}); null when the reply has none.
		/// </summary>
		Dictionary<string, object> internetView;
		/// <summary>
		/// Line under the zapret settings that shows internetView; null until Settings builds it.
		/// </summary>
		TextBlock internetDetails;

		async Task ExchangeZapret() {
			// The exchanging flag drops calls that arrive while one is in flight, and once
			// finished is set no further exchange runs.
			if (exchanging || finished) return;
			exchanging = true;
			try {
				bool? network = null;
				// A failed VPN check is reported as null instead of aborting the exchange.
				try { network = VpnActive(); } catch (Exception) {}
				Dictionary<string, object> data = await agent.Request("zapret", new
				{
					vpn = network,
					settled = !zapretEnabled || networkSettled,
					state = zapretFrame,
					title = zapretStatus,
					ack = dispatched,
					available = zapretEnabled && zapretPipe?.IsConnected == true
				});
				// finished is checked again because it can change while the request is awaited.
				if (finished) return;
				internetView = data.TryGetValue("internet", out object view) ? view as Dictionary<string, object> : null;
				UpdateInternetDetails();
				UpdateTelegram(Map(data, "telegram"));
				RenderOverlay();
				if (!zapretEnabled || zapretPipe?.IsConnected != true) return;
				string suggestion = Data.L(data, "id", "");
				string selection = Data.L(data, "selection", "");
				// An empty id clears dispatched, so a later suggestion that reuses an earlier id
				// is forwarded again.
				if (string.IsNullOrEmpty(suggestion)) dispatched = null;
				else if (suggestion != dispatched && !string.IsNullOrEmpty(selection)) {
					byte[] profile = Encoding.UTF8.GetBytes(selection);
					if (profile.Length <= 255) {
						// The frame is 'm', a one-byte length, then the UTF-8 bytes, so a 3-byte
						// selection gives a 5-byte frame. A selection over 255 bytes can't fit the
						// length byte, so it is not sent and dispatched stays unchanged.
						byte[] frame = new byte[profile.Length + 2]; frame[0] = (byte)'m'; frame[1] = (byte)profile.Length;
						Buffer.BlockCopy(profile, 0, frame, 2, profile.Length);
						zapretPipe.Write(frame, 0, frame.Length);
						dispatched = suggestion;
					}
				}
			} catch (Exception) {} finally { exchanging = false; }
		}

		/// <summary>
		/// A running measurement shows its phase, otherwise the last result with its time, server
		/// and rates; with neither the line is hidden.
		/// </summary>
		void UpdateInternetDetails() {
			if (internetDetails == null) return;
			Dictionary<string, object> result = Map(internetView, "result");
			internetDetails.Text = Data.B(internetView, "running")
				? "Измеряем скорость интернета · " + Data.L(internetView, "phase", "")
				: result == null ? "" : "Последнее измерение · " + Data.LocalTime(Data.N(result, "at", 0)).ToString("dd.MM HH:mm")
					+ " · " + Data.L(result, "server", "") + " · " + InternetRates(result);
			internetDetails.Visibility = internetDetails.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
