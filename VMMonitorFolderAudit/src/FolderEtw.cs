/*
 * Records refused write or create attempts inside one user's protected folders from a kernel
 * trace, and reports each with the program responsible. Update sets the folder list and starts a
 * trace. It journals the session's GUID in the registry so ClearOrphan can stop a session left
 * behind by a crash. Trace callbacks enter Receive, which pairs a Create event with its Complete
 * event by IRP, keeps refused attempts in denied, and fills a pid table from process events.
 * Drain, called repeatedly, prunes stale state, attaches a process name and returns reports oldest
 * first; every shared collection is guarded by gate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;

namespace VMMonitor.FolderAudit
{
    internal sealed class FolderEtw : IDisposable
    {
        /// <summary>
        /// Zero after a successful start; otherwise it holds the native error code or HResult of
        /// the last failed start attempt.
        /// </summary>
        internal int StartError { get; private set; }
        const string Journal = "TraceSession";
        const uint AccessDenied = 0xC0000022;
        readonly SecurityIdentifier owner;
        readonly RegistryKey state;
        /// <summary>
        /// Session names are this prefix plus the journaled GUID, so each owner gets a distinct
        /// session.
        /// </summary>
        readonly string prefix;
        WindowsFileTrace trace;
        /// <summary>
        /// futureStart limits start attempts to one every 15 seconds, and nextPrune spaces Drain's
        /// pruning pass to every 5 seconds.
        /// </summary>
        DateTime futureStart, nextPrune;
        readonly object gate = new object();
        /// <summary>
        /// Create attempts waiting for their completion, keyed by IRP and capped at 256.
        /// </summary>
        readonly Dictionary<ulong, Attempt> pending = new Dictionary<ulong, Attempt>();
        readonly List<Attempt> denied = new List<Attempt>();
        /// <summary>
        /// Creation and exit times are kept as FILETIME values so that a reused pid can be told
        /// apart from the earlier process.
        /// </summary>
        readonly Dictionary<uint, Identity> processes =
            new Dictionary<uint, Identity>();
        Scope[] folders = Array.Empty<Scope>();
        internal FolderEtw(SecurityIdentifier owner, RegistryKey state)
        { this.owner = owner; this.state = state; prefix =
          "VMMonitor.FolderAudit." + owner.Value + "."; }
        internal bool Available { get { return trace?.Running ?? false; } }
        /// <summary>
        /// Matches the root itself or anything below it, ignoring case: C:\Data\x matches root
        /// C:\Data, but C:\DataX does not.
        /// </summary>
        static bool Inside(string path, string root)
        { return path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
              path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// The journal value is deleted even when it fails to parse, so a bad entry is not retried
        /// on every start.
        /// </summary>
        void ClearOrphan()
        {
            var text = state.GetValue(Journal) as string;
            if (text == null) return;
            Guid identity;
            if (Guid.TryParseExact(text, "N", out identity))
                WindowsFileTrace.StopOrphan(prefix + text, identity);
            state.DeleteValue(Journal, false);
            state.Flush();
        }
        internal void Update(IEnumerable<string> active)
        {
            // Scope objects for paths still listed are reused, so pending and denied attempts that
            // hold them still pass the Contains checks in Complete and Drain.
            lock (gate) folders = active.Select(
                delegate(string path)
                {
                    return folders.FirstOrDefault(
                        folder => folder.Path.Equals(path,
                            StringComparison.OrdinalIgnoreCase)) ?? new Scope(path);
                }).ToArray();
            // An empty list stops tracing and clears all collected state.
            if (folders.Length == 0) { Dispose(); return; }
            if (Available || DateTime.UtcNow < futureStart) return;
            futureStart = DateTime.UtcNow.AddSeconds(15);
            try
            {
                // Any earlier trace and leftover session are cleared first. The new GUID is
                // flushed to the registry before the session starts, so a crash after the start
                // still leaves a record for ClearOrphan.
                DisposeTrace(); ClearOrphan();
                var identity = Guid.NewGuid();
                var persisted = identity.ToString("N");
                state.SetValue(Journal, persisted); state.Flush();
                trace = new WindowsFileTrace(prefix + persisted, identity,
                    Receive, Loss); StartError = 0;
            }
            catch (Win32Exception exception) { StartError = exception.NativeErrorCode; }
            catch (Exception exception) when (exception is UnauthorizedAccessException ||
                exception is IOException) { StartError = exception.HResult; }
        }
        /// <summary>
        /// Discards all pending, denied and process state; it is the trace's second callback and is
        /// also run by Dispose.
        /// </summary>
        void Loss()
        {
            lock (gate) { pending.Clear(); denied.Clear(); processes.Clear(); }
        }
        void Receive(WindowsFileTrace.Event item)
        {
            try
            {
                lock (gate)
                {
                    // Events that arrive after the folder list was emptied are ignored.
                    if (folders.Length == 0) return;
                    if (item.Provider == WindowsFileTrace.FileProvider)
                    {
                        if (item.Id == 12) Create(item);
                        else if (item.Id == 24) Complete(item);
                    }
                    else if (item.Provider == WindowsFileTrace.ProcessProvider &&
                        (item.Id == 1 || item.Id == 2)) Process(item);
                }
            }
            catch (ArgumentException) { }
        }
        void Process(WindowsFileTrace.Event item)
        {
            var pid = item.UInt32("ProcessID") ?? 0;
            var born = item.Int64("CreateTime") ?? 0;
            if (pid == 0 || born <= 0) return;
            // An exit time is stored only when the creation time matches, so a reused pid never
            // closes the wrong entry.
            if (item.Id == 2)
            {
                Identity known;
                if (processes.TryGetValue(pid, out known) && known.Born == born)
                    known.End = item.Int64("ExitTime") ?? 0;
                return;
            }
            var image = item.Text("ImageName");
            // No new pids are added once 2048 are held, until Drain prunes old entries; an
            // existing pid is simply overwritten.
            if (string.IsNullOrWhiteSpace(image) || processes.Count >= 2048) return;
            processes[pid] = new Identity
            {
                Born = born,
                Process = Path.GetFileName(image)
            };
        }
        void Create(WindowsFileTrace.Event item)
        {
            var irp = item.Irp;
            if (irp == 0) return;
            // A reused IRP replaces any earlier attempt that was never completed.
            pending.Remove(irp);
            if (item.Pid == 0 || !item.MatchesOwner(owner) || pending.Count >= 256) return;
            var raw = item.Text("FileName");
            if (string.IsNullOrEmpty(raw)) return;
            // The first folder that resolves the name claims the attempt.
            foreach (var folder in folders)
            {
                var path = folder.Resolve(raw);
                if (path == null) continue;
                var options = item.UInt32("CreateOptions");
                if (options == null) return;
                // The top byte of CreateOptions must be 2 through 5, or bit 4096 must be set. For
                // example, 0x03000000 gives 3 and is kept, while 0x01000000 gives 1 and is
                // dropped.
                var disposition = options.Value >> 24;
                if ((disposition < 2 || disposition > 5) &&
                    (options.Value & 4096) == 0) return;
                pending[irp] = new Attempt
                {
                    Folder = folder,
                    Path = path,
                    Pid = item.Pid,
                    Time = item.Time
                };
                return;
            }
        }
        void Complete(WindowsFileTrace.Event item)
        {
            var irp = item.Irp;
            Attempt attempt;
            if (!pending.TryGetValue(irp, out attempt)) return;
            pending.Remove(irp);
            var now = item.Time;
            // An attempt is kept only if it completed within 8 seconds with AccessDenied, its
            // folder is still watched, and fewer than 64 are queued.
            if (now < attempt.Time || (now - attempt.Time).TotalSeconds > 8 ||
                item.UInt32("Status") != AccessDenied ||
                !folders.Contains(attempt.Folder) || denied.Count >= 64) return;
            denied.Add(attempt);
        }
        internal List<Report> Drain()
        {
            var result = new List<Report>();
            lock (gate)
            {
                var now = DateTime.UtcNow;
                // Drops attempts whose completion never arrived within 8 seconds, and process
                // entries whose later of creation and exit is more than 120 seconds old.
                if (now >= nextPrune)
                {
                    nextPrune = now.AddSeconds(5);
                    foreach (var key in pending.Where(pair =>
                        (now - pair.Value.Time).TotalSeconds > 8)
                        .Select(pair => pair.Key).ToArray()) pending.Remove(key);
                    var old = now.AddSeconds(-120).ToFileTimeUtc();
                    foreach (var pid in processes.Where(pair =>
                        Math.Max(pair.Value.Born, pair.Value.End) < old)
                        .Select(pair => pair.Key).ToArray()) processes.Remove(pid);
                }
                // Walks backwards so RemoveAt leaves the remaining indexes valid; the Reverse at
                // the end restores oldest-first order.
                for (var index = denied.Count - 1; index >= 0; index--)
                {
                    var attempt = denied[index];
                    var age = now - attempt.Time;
                    // Attempts older than 15 seconds, or whose folder is no longer watched, are
                    // discarded without a report.
                    if (!folders.Contains(attempt.Folder) || age.TotalSeconds > 15)
                    { denied.RemoveAt(index); continue; }
                    var at = attempt.Time.ToFileTimeUtc();
                    Identity known;
                    // The cached name is used only when the attempt time falls between the entry's
                    // creation time and its recorded exit time; otherwise
                    // WindowsAudit.ConfirmProcessImage is asked.
                    var process = processes.TryGetValue(attempt.Pid, out known) &&
                        known.Born <= at && known.End >= at ? known.Process : null;
                    if (string.IsNullOrWhiteSpace(process))
                        process = WindowsAudit.ConfirmProcessImage(attempt.Pid,
                            attempt.Time, owner);
                    // An attempt with no process name stays queued for a later Drain until it ages
                    // out.
                    if (string.IsNullOrWhiteSpace(process)) continue;
                    result.Add(new Report
                    {
                        root = attempt.Folder.Path,
                        path = attempt.Path,
                        process = process,
                        time = attempt.Time
                    });
                    denied.RemoveAt(index);
                }
            }
            result.Reverse(); return result;
        }
        void DisposeTrace()
        { var old = trace; trace = null; if (old != null) old.Dispose(); }
        public void Dispose()
        {
            // Failures while stopping are swallowed, so Dispose always reaches Loss.
            try { DisposeTrace(); ClearOrphan(); }
            catch (Exception exception) when (exception is Win32Exception ||
                exception is UnauthorizedAccessException || exception is IOException) { }
            Loss();
        }
        internal sealed class Report
        { internal string root, path, process; internal DateTime time; }
        sealed class Scope
        {
            internal readonly string Path, Native;
            readonly int deviceLength;
            internal Scope(string path)
            {
                Path = path;
                // The drive part, such as C:, is mapped to its device name so that device-form
                // kernel paths can be translated back.
                var device = WindowsAudit.DosDevice(path.Substring(0, 2));
                if (device != null)
                { Native = device + path.Substring(2); deviceLength = device.Length; }
            }
            internal string Resolve(string raw)
            {
                // Strips the \??\ or \\?\ prefix, turns a device-form path under Native back into
                // drive form, and returns a normalized path only if it lies inside Path.
                if (raw.StartsWith(@"\??\") || raw.StartsWith(@"\\?\")) raw = raw.Substring(4);
                if (Native != null && Inside(raw, Native))
                    raw = Path.Substring(0, 2) + raw.Substring(deviceLength);
                if (!Inside(raw, Path)) return null;
                try { return WindowsAudit.Normalize(raw); }
                catch (ArgumentException) { return null; }
            }
        }
        sealed class Attempt
        {
            internal Scope Folder;
            internal string Path;
            internal uint Pid;
            internal DateTime Time;
        }
        /// <summary>
        /// End stays 0 until a matching process event supplies the exit time.
        /// </summary>
        sealed class Identity
        { internal long Born, End; internal string Process; }
    }
}
