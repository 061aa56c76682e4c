/*
 * The result of one StandardTests run in the terms the worker ranks by: checks passed and failed,
 * pings answered, and how many target groups (Discord, YouTube) were reached. Display gives the
 * word a results row starts with; the overlay colours "да" and "частично" rows and shows any other
 * word as a failure.
 */
using System.Collections.Generic;
using System.Linq;

namespace VMMonitor.Zapret
{
    internal sealed class Score
    {
        internal int Ok { get; }
        internal int Errors { get; }
        internal int PingOk { get; }
        /// <summary>
        /// Number of groups whose every address target passed at least one check.
        /// </summary>
        internal int Coverage { get; }
        private readonly int groups;

        /// <summary>
        /// Tallies one row per address target: its group ("Discord", "YouTube", or null for a
        /// target outside both) and each check's outcome, true passed, false failed and null
        /// unsupported, which counts neither way.
        /// </summary>
        internal Score(IEnumerable<(string Group, bool?[] Checks)> rows, int pingOk)
        {
            var list = rows.ToList();
            Ok = list.Sum(row => row.Checks.Count(check => check == true));
            Errors = list.Sum(row => row.Checks.Count(check => check == false));
            PingOk = pingOk;
            var grouped = list.Where(row => row.Group != null).GroupBy(row => row.Group).ToList();
            groups = grouped.Count;
            Coverage = grouped.Count(group => group.All(row => row.Checks.Contains(true)));
        }

        /// <summary>
        /// A strategy that reaches no group is shown but neither ranked nor confirmed.
        /// </summary>
        internal bool Usable { get { return Coverage > 0; } }

        /// <summary>
        /// "да" when every group was reached, "частично" when some were, "нет" otherwise.
        /// </summary>
        internal string Display { get { return Coverage == 0 ? "нет" : Coverage < groups ? "частично" : "да"; } }
    }
}
