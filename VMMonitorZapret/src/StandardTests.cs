/*
 * Probes the network the way the package's own test does: for each address target an HTTP/1.1,
 * a TLS 1.2 and a TLS 1.3 request through curl.exe from System32, plus one ping per ping target,
 * all at once. Each request is a fresh curl process, so no connection or TLS session carries over
 * from one strategy to the next. Targets come from the package's utils\targets.txt (lines such as
 * DiscordMain = "https://discord.com" or YouTubePing = "PING:www.youtube.com"), else from the
 * built-in list below; the name's prefix gives the group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VMMonitor.Zapret
{
    internal static class StandardTests
    {
        private static readonly string[] Defaults =
        {
            "DiscordMain = \"https://discord.com\"", "DiscordGateway = \"https://gateway.discord.gg\"",
            "DiscordCdn = \"https://cdn.discordapp.com\"", "DiscordUpdates = \"https://updates.discord.com\"",
            "YouTubeWeb = \"https://www.youtube.com\"", "YouTubeImages = \"https://i.ytimg.com\"",
            "YouTubeVideo = \"https://redirector.googlevideo.com\"",
            "DiscordPing = \"PING:discord.com\"", "YouTubePing = \"PING:www.youtube.com\""
        };
        /// <summary>
        /// curl options of the three checks: HTTP/1.1 over any TLS, then TLS 1.2 and TLS 1.3 only.
        /// </summary>
        private static readonly string[] Checks = { "--http1.1", "--tlsv1.2 --tls-max 1.2", "--tlsv1.3 --tls-max 1.3" };

        /// <summary>
        /// True when google.ru or google.com answers within four seconds.
        /// </summary>
        internal static async Task<bool> Online(CancellationToken token)
        {
            bool?[] answers = await Task.WhenAll(new[] { "https://google.ru", "https://google.com" }
                .Select(url => Curl("-I --max-time 4 \"" + url + "\"", token)));
            return answers.Contains(true);
        }

        /// <summary>
        /// Runs every check of every target of pack and tallies them into a Score; cancellation
        /// ends the curl processes and throws OperationCanceledException.
        /// </summary>
        internal static async Task<Score> Run(FlowsealPackage pack, CancellationToken token)
        {
            string file = Path.Combine(pack.Folder, "utils", "targets.txt");
            var targets = Targets(File.Exists(file) ? File.ReadAllLines(file) : Defaults);
            if (targets.Count == 0) targets = Targets(Defaults);
            var addresses = targets.Where(target => !target.Value.StartsWith("PING:", StringComparison.OrdinalIgnoreCase)).ToList();
            var checks = addresses.Select(target => Task.WhenAll(Checks.Select(check =>
                Curl(check + " --max-time 5 \"" + target.Value + "\"", token)))).ToList();
            var pings = targets.Where(target => !addresses.Contains(target)).Select(target => Ping(target.Value.Substring(5))).ToList();
            bool?[][] outcomes = await Task.WhenAll(checks);
            bool[] answered = await Task.WhenAll(pings);
            token.ThrowIfCancellationRequested();
            return new Score(addresses.Select((target, i) => (Group(target.Key), outcomes[i])), answered.Count(answer => answer));
        }

        /// <summary>
        /// Reads Name = "address" lines into name and address pairs; other lines are skipped.
        /// </summary>
        private static List<KeyValuePair<string, string>> Targets(IEnumerable<string> lines)
        {
            return lines.Select(line => Regex.Match(line, "^\\s*(\\w+)\\s*=\\s*\"([^\"]+)\"")).Where(match => match.Success)
                .Select(match => new KeyValuePair<string, string>(match.Groups[1].Value, match.Groups[2].Value)).ToList();
        }

        /// <summary>
        /// "Discord" or "YouTube" by the target name's prefix, ignoring case; null for any other.
        /// </summary>
        private static string Group(string name)
        {
            return name.StartsWith("Discord", StringComparison.OrdinalIgnoreCase) ? "Discord" :
                   name.StartsWith("YouTube", StringComparison.OrdinalIgnoreCase) ? "YouTube" : null;
        }

        private static async Task<bool> Ping(string host)
        {
            try
            {
                using (var ping = new Ping()) return (await ping.SendPingAsync(host, 2000)).Status == IPStatus.Success;
            }
            catch (PingException) { return false; }
        }

        /// <summary>
        /// Runs one curl request: exit 0 is true; 1, 2 and 4 (protocol, option or feature this curl
        /// lacks) are null; any other exit, or no curl.exe, is false.
        /// </summary>
        private static async Task<bool?> Curl(string arguments, CancellationToken token)
        {
            var exited = new TaskCompletionSource<bool>();
            using (var curl = new Process { EnableRaisingEvents = true })
            {
                curl.StartInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "curl.exe"),
                    "-s -o NUL --ssl-no-revoke " + arguments) { UseShellExecute = false, CreateNoWindow = true };
                curl.Exited += delegate { exited.TrySetResult(true); };
                token.ThrowIfCancellationRequested();
                try { curl.Start(); }
                catch (Win32Exception) { return false; }
                using (token.Register(delegate
                {
                    try { curl.Kill(); }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                }))
                    await exited.Task;
                token.ThrowIfCancellationRequested();
                int code = curl.ExitCode;
                return code == 0 ? true : code == 1 || code == 2 || code == 4 ? (bool?)null : false;
            }
        }
    }
}
