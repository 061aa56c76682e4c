/*
 * One unpacked strategy package under Storage\packages\<version>: its batch-file strategies, the
 * bin folder with winws.exe and the lists folder. Seed unpacks the package embedded in this exe
 * (seed.zip, built from stubs/zapret) when its folder is missing, and Latest asks the release host
 * for a newer version, downloads its zip and unpacks it beside the others. Both unpack into a
 * temporary folder and move it into place only when it holds bin\winws.exe, so a folder named
 * after a version is always complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VMMonitor.Zapret
{
    internal sealed class FlowsealPackage
    {
        /// <summary>
        /// Version of the package embedded as seed.zip; any published release compares as newer,
        /// so the first update check replaces the seed.
        /// </summary>
        internal const string SeedVersion = "0.0.0";
        private const string Releases = "https://api.github.com/repos/Flowseal/zapret-discord-youtube/releases/latest";

        internal string Folder { get; }
        internal string Version { get; }
        /// <summary>
        /// Strategy name (the batch file name without ".bat") to its file, ordered by name, so
        /// "general" comes before "general (ALT)"; the service*.bat helpers are not strategies.
        /// </summary>
        internal Dictionary<string, string> Strategies { get; }

        /// <summary>
        /// Lists the strategies of the package folder; a missing folder throws
        /// DirectoryNotFoundException, which is an IOException.
        /// </summary>
        internal FlowsealPackage(string directory, string version)
        {
            Folder = directory;
            Version = version;
            Strategies = Directory.GetFiles(directory, "*.bat")
                .Where(file => !Path.GetFileName(file).StartsWith("service", StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => Path.GetFileNameWithoutExtension(file), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(file => Path.GetFileNameWithoutExtension(file), file => file);
        }

        /// <summary>
        /// A version doubles as a folder name, so it is digits, then up to three dot-separated parts
        /// of letters and digits, for example "1.8.3" or "1.9.0b"; "..", separators and "" fail.
        /// </summary>
        internal static bool ValidVersion(string version)
        {
            return version != null && version.Length <= 32 &&
                   Regex.IsMatch(version, @"^[0-9]+(\.[0-9A-Za-z]+){0,3}$");
        }

        /// <summary>
        /// Returns the package shipped inside this exe, unpacking it to packages\SeedVersion first
        /// when that folder is missing.
        /// </summary>
        internal static FlowsealPackage Seed(string packages)
        {
            string target = Path.Combine(packages, SeedVersion);
            if (Directory.Exists(target)) return new FlowsealPackage(target, SeedVersion);
            Directory.CreateDirectory(packages);
            using (Stream seed = typeof(FlowsealPackage).Assembly.GetManifestResourceStream("seed.zip"))
                return Unpack(seed, packages, SeedVersion);
        }

        /// <summary>
        /// Returns the newest published package: this one when the release is not newer, a folder
        /// already unpacked for that version, or a freshly downloaded one. A failure after the token
        /// was cancelled surfaces as OperationCanceledException only.
        /// </summary>
        internal async Task<FlowsealPackage> Latest(string packages, Action<string> progress,
                                                    CancellationToken token)
        {
            try
            {
                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("VMMonitorZapret");
                    var response = await http.GetAsync(Releases, token);
                    response.EnsureSuccessStatusCode();
                    var release = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        await response.Content.ReadAsStringAsync());
                    string version = (release.TryGetValue("tag_name", out object tag) ? tag as string : null)?.TrimStart('v');
                    if (!ValidVersion(version)) throw new InvalidDataException("неизвестная версия выпуска");
                    if (Compare(version, Version) <= 0) return this;
                    string target = Path.Combine(packages, version);
                    if (Directory.Exists(target)) return new FlowsealPackage(target, version);
                    string archive = ((release.TryGetValue("assets", out object assets) ? assets : null) as IEnumerable)?
                        .OfType<Dictionary<string, object>>()
                        .Where(asset => (asset["name"] as string ?? "").EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        .Select(asset => asset["browser_download_url"] as string).FirstOrDefault();
                    if (archive == null) throw new InvalidDataException("в выпуске " + version + " нет архива");
                    progress("Загружаем zapret " + version);
                    // GetAsync buffers the whole body under the token, so the read below is local.
                    var download = await http.GetAsync(archive, token);
                    download.EnsureSuccessStatusCode();
                    progress("Распаковываем zapret " + version);
                    Directory.CreateDirectory(packages);
                    using (Stream zip = await download.Content.ReadAsStreamAsync())
                        return Unpack(zip, packages, version);
                }
            }
            catch (Exception x) when (token.IsCancellationRequested && !(x is OperationCanceledException))
            {
                throw new OperationCanceledException(token);
            }
        }

        /// <summary>
        /// Compares dotted versions part by part, numerically where both parts are numbers, so
        /// "1.10" is newer than "1.9" and "1.9.0b" newer than "1.9.0".
        /// </summary>
        private static int Compare(string left, string right)
        {
            string[] a = left.Split('.'), b = right.Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                if (i >= a.Length) return -1;
                if (i >= b.Length) return 1;
                int order = int.TryParse(a[i], out int x) && int.TryParse(b[i], out int y)
                    ? x.CompareTo(y) : string.CompareOrdinal(a[i], b[i]);
                if (order != 0) return order;
            }
            return 0;
        }

        /// <summary>
        /// Extracts the zip into a temporary folder, lifts a single top folder that holds the
        /// package, and moves it to packages\version once bin\winws.exe is present. A version that
        /// another worker published first is kept.
        /// </summary>
        private static FlowsealPackage Unpack(Stream zip, string packages, string version)
        {
            string target = Path.Combine(packages, version);
            string temporary = target + "." + Guid.NewGuid().ToString("N");
            try
            {
                using (var archive = new ZipArchive(zip)) archive.ExtractToDirectory(temporary);
                string root = temporary;
                string[] folders = Directory.GetDirectories(root);
                if (Directory.GetFiles(root, "*.bat").Length == 0 && folders.Length == 1) root = folders[0];
                if (!File.Exists(Path.Combine(root, "bin", "winws.exe")))
                    throw new InvalidDataException("в архиве zapret " + version + " нет bin\\winws.exe");
                try { Directory.Move(root, target); }
                catch (IOException) when (Directory.Exists(target)) { }
            }
            finally
            {
                if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
            }
            return new FlowsealPackage(target, version);
        }
    }
}
