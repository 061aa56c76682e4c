/*
 * Restarts chat client installs with their caches emptied. Running lists the executables of client
 * processes in the current Windows session whose path matches the per-user install layout of one
 * of three channels. Refresh takes such paths and kills the matching processes. It then deletes
 * the Cache, Code Cache and GPUCache folders under the channel's roaming data folder and starts
 * the executable again if it is not running afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VMMonitor {
	internal static class DiscordCache {
		static readonly string[] Channels = new[] { "Discord", "DiscordPTB", "DiscordCanary" };
		static readonly int Session = Process.GetCurrentProcess().SessionId;
		/// <summary>
		/// Reparse points such as junctions and symbolic links are detected, so deletion never
		/// follows a link into another location.
		/// </summary>
		static bool Linked(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
		/// <summary>
		/// Accepts only a process in this session whose executable is
		/// &lt;LocalAppData&gt;\&lt;name&gt;\app-*\&lt;name&gt;.exe, compared case-insensitively.
		/// Reading MainModule of an exited or inaccessible process throws, and that yields null.
		/// </summary>
		static string ClientPath(Process p, string name) {
			try {
				if (p.SessionId != Session) return null;
				string path = p.MainModule.FileName;
				DirectoryInfo app = Directory.GetParent(path);
				string discord = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name);
				return string.Equals(app.Parent?.FullName, discord, StringComparison.OrdinalIgnoreCase) && app.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(path).Equals(name + ".exe", StringComparison.OrdinalIgnoreCase) ? path : null;
			} catch (InvalidOperationException) { return null; } catch (Win32Exception) { return null; }
		}
		internal static string[] Running() {
			List<string> clients = new List<string>();
			foreach (string channel in Channels) foreach (Process process in Process.GetProcessesByName(channel)) using (process) {
				string path = ClientPath(process, channel);
				if (path != null) clients.Add(path);
			}
			// Several processes share one executable, so duplicate paths are collapsed
			// case-insensitively.
			return clients.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		}
		static void Clear(DirectoryInfo folder) {
			if (!folder.Exists || Linked(folder.FullName)) return;
			foreach (FileInfo file in folder.GetFiles()) file.Delete();
			// Linked subfolders are removed as links without entering them. Real ones are emptied
			// recursively first, because their own Delete needs an empty folder.
			foreach (DirectoryInfo child in folder.GetDirectories()) if (Linked(child.FullName)) child.Delete(); else Clear(child);
			folder.Delete();
		}
		internal static void Refresh(string[] clients) {
			foreach (string client in clients) {
				string channel = Path.GetFileNameWithoutExtension(client);
				// Only paths that name a known channel and still exist are handled.
				if (!Channels.Contains(channel, StringComparer.OrdinalIgnoreCase) || !File.Exists(client)) continue;
				try {
					foreach (Process process in Process.GetProcessesByName(channel)) using (process) {
						if (!string.Equals(ClientPath(process, channel), client, StringComparison.OrdinalIgnoreCase)) continue;
						try {
							process.Kill();
							// InvalidOperationException means the process already exited, so it is
							// ignored. A process still alive after 4 s aborts this client with an
							// IOException and skips the cache clearing.
							if (!process.WaitForExit(4000)) throw new IOException("Discord ещё работает");
						} catch (InvalidOperationException) {}
					}
					string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), channel);
					if (Directory.Exists(roaming) && !Linked(roaming)) foreach (string folder in new[] { "Cache", "Code Cache", "GPUCache" }) Clear(new DirectoryInfo(Path.Combine(roaming, folder)));
				} finally {
					// The finally block restarts the client even when killing or clearing failed,
					// unless an instance from that path is already running. The exception still
					// propagates afterwards and ends the loop.
					if (!Running().Contains(client, StringComparer.OrdinalIgnoreCase)) {
						ProcessStartInfo info = new ProcessStartInfo(client);
						info.UseShellExecute = false;
						info.WorkingDirectory = Path.GetDirectoryName(client);
						Process.Start(info)?.Dispose();
					}
				}
			}
		}
	}
}
