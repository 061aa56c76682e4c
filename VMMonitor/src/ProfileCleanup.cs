/*
 * Removes the app's per-user data during uninstall in a fixed order. The agent first restores
 * settings through its own executable and only then loses its databases, certificates, logs and
 * proxy copies. Next the helper registration is withdrawn over a channel and auto-start is turned
 * off, and last the desktop flags and staged update files go. Every folder is checked with
 * OrdinaryDirectory before use and emptied only of names the code lists or recognises, and
 * RemoveIfEmpty then drops a folder only when nothing else is left, so unknown files keep their
 * folder. Any failure throws and stops the later steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace VMMonitor {
    internal static class ProfileCleanup {
        /// <summary>
        /// Walks from the given folder up through each parent to the drive root and answers false
        /// if any level is missing or is a reparse point such as a junction or symbolic link, so a
        /// folder reached through a link is skipped rather than cleaned.
        /// </summary>
        static bool OrdinaryDirectory(string path) {
            for (var directory = new DirectoryInfo(path); directory != null; directory = directory.Parent) {
                if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes only a plain existing file; a missing name is ignored and a file that is itself
        /// a reparse point is left in place.
        /// </summary>
        static void RemoveFile(string folder, string name) {
            var file = new FileInfo(Path.Combine(folder, name));
            if (file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
        }

        /// <summary>
        /// Deletes the folder only when it holds no files or subfolders; any leftover entry keeps
        /// it.
        /// </summary>
        static void RemoveIfEmpty(string folder) {
            if (Directory.GetFileSystemEntries(folder).Length == 0) Directory.Delete(folder);
        }

        static void RemoveLauncherCopies(string updates) {
            var root = Path.Combine(updates, "launcher");
            if (!OrdinaryDirectory(root)) return;
            foreach (var directory in new DirectoryInfo(root).EnumerateDirectories()) {
                // Only subfolders named by exactly 64 hexadecimal characters are touched; any
                // other name, or a linked subfolder, is skipped.
                if (directory.Name.Length != 64 || !directory.Name.All(Uri.IsHexDigit) || !OrdinaryDirectory(directory.FullName)) continue;
                RemoveFile(directory.FullName, "VMMonitorLauncher.exe");
                RemoveFile(directory.FullName, "VMMonitorLauncher.exe.config");
                // A .part file counts only when the name before the extension parses as a GUID in
                // N form, 32 hex digits with no dashes, such as
                // 0123456789abcdef0123456789abcdef.part.
                foreach (var file in directory.EnumerateFiles("*.part")) {
                    Guid stage;
                    if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "N", out stage)) RemoveFile(directory.FullName, file.Name);
                }
                RemoveIfEmpty(directory.FullName);
            }
            RemoveIfEmpty(root);
        }

        /// <summary>
        /// Without the helper executable beside the app this does nothing, and if TryRun reports
        /// false it returns quietly without an error.
        /// </summary>
        static void RetireZapret() {
            var user = WindowsIdentity.GetCurrent().User.Value;
            var companion = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Zapret.WorkerTask.FileName);
            if (!File.Exists(companion)) return;
            // The channel is opened before the helper is launched, so it is already waiting when
            // the helper connects.
            using (var channel = Dashboard.ZapretChannel(user)) {
                if (!Zapret.WorkerTask.TryRun(companion, Edition.Key, user, true)) return;
                // The helper must connect within 15 s; after the command byte it must answer
                // within 10 s with a line containing the confirmation text, and a timeout, a
                // closed stream or any other reply throws.
                if (!channel.WaitForConnectionAsync().Wait(15000)) throw new IOException("Сетевой помощник не ответил при удалении.");
                channel.WriteByte(120);
                using (var reader = new StreamReader(channel)) {
                    var completion = reader.ReadLineAsync();
                    if (!completion.Wait(10000) || completion.Result == null || !completion.Result.Contains("Удалена регистрация")) {
                        throw new IOException("Не удалось удалить регистрацию сетевого помощника.");
                    }
                }
            }
        }

        public static void Remove() {
            var agent = Path.Combine(Edition.Profile, "agent");
            if (OrdinaryDirectory(agent)) {
                var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent", "VMMonitorAgent.exe");
                var information = new ProcessStartInfo(executable, "--restore-before-uninstall") {
                    WorkingDirectory = Path.GetDirectoryName(executable),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                information.EnvironmentVariables["PCMON_STATE_DIR"] = agent;
                // Blocks until the agent's restore run finishes; a nonzero exit code throws before
                // any agent file is deleted, so the agent's state is still on disk afterwards.
                using (var process = Process.Start(information)) {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new IOException("Не удалось восстановить исходные настройки. Проверьте ограничения и подключение устройств.");
                }
                // Only these known names are deleted; anything else in the agent folder survives
                // and keeps the folder from being removed below.
                foreach (var name in new[] { "access.sqlite", "access.sqlite-shm", "access.sqlite-wal", "access.sqlite-journal", "lan-certificate.pem", "lan-encrypted-key.pem", "agent.log", "agent.log.1", "agent.log.2", "internet-librespeed-ru.json", "folder-protection.sqlite", "folder-protection.sqlite-shm", "folder-protection.sqlite-wal" }) {
                    RemoveFile(agent, name);
                }
                var telegram = Path.Combine(agent, "telegram-proxy");
                if (OrdinaryDirectory(telegram)) {
                    foreach (var installation in new DirectoryInfo(telegram).EnumerateDirectories()) {
                        Version version;
                        // Only subfolders whose names parse as a version, such as 1.4.2, are
                        // treated as proxy installations.
                        if (!Version.TryParse(installation.Name, out version) || !OrdinaryDirectory(installation.FullName)) continue;
                        var data = Path.Combine(installation.FullName, "TgWsProxy_data");
                        if (OrdinaryDirectory(data)) {
                            foreach (var name in new[] { "config.json", ".first_run_done_mtproto", ".ipv6_warned", "proxy.log", "proxy.log.1" }) RemoveFile(data, name);
                            RemoveIfEmpty(data);
                        }
                        RemoveFile(installation.FullName, "TgWsProxy_windows.exe");
                        RemoveIfEmpty(installation.FullName);
                    }
                    foreach (var name in new[] { "identity.json", "release.json", "working.json", "rejected.json", "disabled" }) RemoveFile(telegram, name);
                    RemoveIfEmpty(telegram);
                }
                RemoveIfEmpty(agent);
            }
            // Skipped when Edition.IsFixture is true; otherwise a failed withdrawal throws before
            // auto-start is turned off and before the desktop files are removed.
            if (!Edition.IsFixture) RetireZapret();
            Data.SetAutoStart(false);
            var desktop = Path.Combine(Edition.Profile, "desktop");
            if (OrdinaryDirectory(desktop)) {
                RemoveFile(desktop, "zapret.disabled");
                RemoveFile(desktop, "game-heat.disabled");
                RemoveFile(desktop, "telegram-offered");
                RemoveFile(desktop, "agreement-v2.accepted");
                RemoveFile(desktop, "graphs-show-empty");
                RemoveFile(desktop, "pair-intro.done");
                RemoveFile(desktop, "launcher-result.json");
                RemoveFile(desktop, "launcher-attempt.json");
                var updates = Path.Combine(desktop, "updates");
                if (OrdinaryDirectory(updates)) {
                    RemoveLauncherCopies(updates);
                    foreach (var path in Directory.EnumerateFiles(updates)) {
                        // Only .msi and .part files with GUID N-form names are removed, the same
                        // names the updater stages; other files in updates stay.
                        if (Path.GetExtension(path) != ".msi" && Path.GetExtension(path) != ".part") continue;
                        Guid stage;
                        if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out stage)) RemoveFile(updates, Path.GetFileName(path));
                    }
                    RemoveIfEmpty(updates);
                }
                RemoveIfEmpty(desktop);
            }
        }
    }
}
