/*
 * Reads and writes the loosely typed JSON values that the agent, the helpers and the local files
 * exchange, and holds the few desktop settings kept as files or in the registry. Every reader
 * accepts a null dictionary and a missing or null value and then returns its fallback, and numbers
 * are converted with the invariant culture, so "1.5" reads the same under a Russian locale and a
 * number read back as text parses again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace VMMonitor {
    internal static class Data {
        /// <summary>
        /// The serializer's default 2 MB limit would reject large history replies, so both ways
        /// take any length.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Strings come back as they are and numbers and booleans as invariant text; a nested
        /// object or list is not text, so it gives the fallback like a missing value.
        /// </summary>
        public static string L(Dictionary<string, object> map, string key, string fallback = "") {
            object value = Value(map, key);
            if (value == null || value is IDictionary || (value is IEnumerable && !(value is string))) return fallback;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers of any type and numeric text give a double; anything else, such as a null
        /// value, a boolean or a word, gives the fallback.
        /// </summary>
        public static double N(Dictionary<string, object> map, string key, double fallback = 0) {
            object value = Value(map, key);
            if (value is string text) return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : fallback;
            return value is IConvertible && !(value is bool) && !(value is char) && !(value is DateTime) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : fallback;
        }

        /// <summary>
        /// Only a boolean true counts; "true" as text or 1 does not.
        /// </summary>
        public static bool B(Dictionary<string, object> map, string key) { return Value(map, key) is bool flag && flag; }

        /// <summary>
        /// Returns a new list of the dictionaries in the value, which may be a JSON array, a list
        /// or an array written back by the dashboard; other items are skipped, and a missing value
        /// gives an empty list.
        /// </summary>
        public static List<Dictionary<string, object>> Rows(Dictionary<string, object> map, string key) {
            object value = Value(map, key);
            return value is IEnumerable items && !(value is string) && !(value is IDictionary) ? items.OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// One line of JSON: the serializer escapes line breaks inside strings, and equal content
        /// in the same order gives the same text, so results also serve as change fingerprints.
        /// </summary>
        public static string Serialize(object value) { return Json.Serialize(value); }

        /// <summary>
        /// Malformed JSON throws ArgumentException and a root that is not an object throws
        /// InvalidOperationException, so the result is never null.
        /// </summary>
        public static Dictionary<string, object> Parse(string json) {
            return Json.Deserialize<Dictionary<string, object>>(json ?? throw new ArgumentNullException(nameof(json))) ?? throw new InvalidOperationException("Ответ не является объектом JSON.");
        }

        /// <summary>
        /// Converts Unix seconds to local time. NaN counts as 0 and values outside the DateTime
        /// range are clamped, so a damaged time never throws.
        /// </summary>
        public static DateTime LocalTime(double unixSeconds) {
            double seconds = double.IsNaN(unixSeconds) ? 0 : Math.Max(-62135596800, Math.Min(253402300799, unixSeconds));
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)).LocalDateTime;
        }

        public static string DirectoryPath { get { return Edition.DesktopProfile; } }

        /// <summary>
        /// On by default: the flag file graphs-show-empty turns the filter off.
        /// </summary>
        public static bool SkipEmptyGraphs { get { return !File.Exists(Path.Combine(DirectoryPath, "graphs-show-empty")); } }
        public static void SetSkipEmptyGraphs(bool skip) {
            string flag = Path.Combine(DirectoryPath, "graphs-show-empty");
            if (skip) { if (File.Exists(flag)) File.Delete(flag); }
            else { Directory.CreateDirectory(DirectoryPath); File.WriteAllText(flag, "on"); }
        }

        /// <summary>
        /// Autostart is the value named Edition.Key under the current user's Run key, holding the
        /// quoted path of this program.
        /// </summary>
        public static bool AutoStart { get { using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey)) return run?.GetValue(Edition.Key) != null; } }
        public static void SetAutoStart(bool enabled) {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey)) {
                if (enabled) run.SetValue(Edition.Key, "\"" + typeof(Data).Assembly.Location + "\"");
                else run.DeleteValue(Edition.Key, false);
            }
        }

        /// <summary>
        /// The running build as "major.minor.build"; the assembly version's fourth part is the
        /// version code that update manifests compare.
        /// </summary>
        public static string Version { get { return typeof(Data).Assembly.GetName().Version.ToString(3); } }
        public static int VersionCode { get { return typeof(Data).Assembly.GetName().Version.Revision; } }

        static object Value(Dictionary<string, object> map, string key) { return map != null && map.TryGetValue(key, out object value) ? value : null; }
    }
}
