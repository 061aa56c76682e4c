/*
 * One line of a history chart: the legend name, the hex colour, and how a history row is read into
 * a value already in the chart's unit. A value that is missing reads as NaN, which Plot draws as a
 * gap instead of a false zero. ProcessKind names the process list under the chart, and LiveCpuKey
 * the key of the live CPU reading that the chart shows while nothing is selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VMMonitor {
    sealed class Series {
        internal readonly string Name, Color;
        internal readonly Func<Dictionary<string, object>, double> Read;
        /// <summary>
        /// Detailed series come from the row's details, so Plot labels them with details_ts.
        /// </summary>
        internal readonly bool Detailed;
        internal string ProcessKind, LiveCpuKey;

        internal Series(string name, string color, Func<Dictionary<string, object>, double> read, bool detailed) {
            Name = name; Color = color; Read = read; Detailed = detailed;
        }

        /// <summary>
        /// Follows the nested objects named by path and reads the number under its last key, times
        /// scale; a missing object or a value that is not a number gives NaN.
        /// </summary>
        internal static double Value(Dictionary<string, object> row, double scale, params string[] path) {
            for (int i = 0; i < path.Length - 1 && row != null; i++) row = row.TryGetValue(path[i], out object next) ? next as Dictionary<string, object> : null;
            return Data.N(row, path[path.Length - 1], double.NaN) * scale;
        }

        /// <summary>
        /// The number at index of a JSON array, read like Data.N reads a value, or NaN when the array
        /// is missing or too short or holds no number there.
        /// </summary>
        internal static double Item(IList list, int index) {
            return Data.N(new Dictionary<string, object> { { "", list != null && index >= 0 && index < list.Count ? list[index] : null } }, "", double.NaN);
        }
    }
}
