/*
 * Runs as an elevated helper that a local pipe server starts with a session id. It takes one JSON
 * request per line ("add", "remove", "poll" or "list") and answers each with one JSON line. For
 * each watched folder it records an entry in a per-user registry key and adds the owner's audit
 * rule to the folder's security descriptor. It turns on the machine's failure audit bit through a
 * lease that is shared by all instances. A poll merges failed-access events from the Security log
 * with reports from the file trace. On shutdown every recorded entry is removed and the lease is
 * released, which restores the saved policy.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
namespace VMMonitor.FolderAudit {
    /// <summary>
    /// Owns one pipe session: the registry entries of one user, the set of folders active in this
    /// run, and the position reached in the Security log.
    /// </summary>
    internal sealed class Program {
        const string PipePrefix = "VMMonitor.FolderAudit.";
        const string StateKey = @"SOFTWARE\DalvoVia\VMMonitor\FolderAudit";
        /// <summary>
        /// Keyword bit that ReadFailure requires on a Security record before it looks at the
        /// record's data.
        /// </summary>
        const long FailureAudit = 0x0010000000000000L;
        readonly SecurityIdentifier owner;
        readonly RegistryKey folders;
        readonly SystemPolicyLease policy;
        readonly FolderEtw trace;
        /// <summary>
        /// RecordId of the last Security record read, so each poll only queries newer records; it
        /// stays 0 when the log is empty or unreadable.
        /// </summary>
        long cursor;
        /// <summary>
        /// Set by Close before entries are removed, so that Remove does not update the trace after
        /// it has been disposed.
        /// </summary>
        bool closing;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1000000, RecursionLimit = 12 };
        /// <summary>
        /// Registry value names (KeyFor hashes) of the folders added in this run, compared
        /// ordinally because base64 is case-sensitive.
        /// </summary>
        readonly HashSet<string> active = new HashSet<string>();
        /// <summary>
        /// Roots that have produced at least one reported event since they were added; Remove
        /// clears a root again.
        /// </summary>
        readonly HashSet<string> observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Program(SecurityIdentifier owner, RegistryKey state, RegistryKey folders, SystemPolicyLease policy) {
            this.owner = owner;
            this.folders = folders;
            this.policy = policy;
            trace = new FolderEtw(owner, state);
            try {
                // Reads the log newest-first and takes only the first record, so events that were
                // already logged before the session began are skipped.
                EventLogQuery query = new EventLogQuery("Security", PathType.LogName, "*");
                query.ReverseDirection = true;
                using (EventLogReader reader = new EventLogReader(query))
                using (EventRecord record = reader.ReadEvent())
                    cursor = record == null ? 0 : record.RecordId ?? 0;
            } catch (Exception ex) when (Expected(ex)) { }
        }
        /// <summary>
        /// Exit codes: 2 bad arguments, 3 not an administrator, 4 the pipe server failed the check,
        /// 5 an error, 6 another session of the same user is running, 0 the client closed the pipe.
        /// </summary>
        static int Main(string[] args) {
            Guid session;
            // The session id must be 32 hex digits with no dashes ("N" format), because it becomes
            // part of the pipe name.
            if (args.Length != 2 || args[0] != "--session" || !Guid.TryParseExact(args[1], "N", out session))
                return 2;
            WindowsIdentity identity;
            NamedPipeClientStream pipe;
            UTF8Encoding utf8;
            try {
                identity = WindowsIdentity.GetCurrent();
                using (identity)
                using (pipe = new NamedPipeClientStream(".", PipePrefix + session.ToString("N"), PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification)) {
                    if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                        return 3;
                    pipe.Connect(10000);
                    // Connects first and only then checks who serves the pipe, so that no request
                    // is read from a server that fails the check for this user.
                    if (!WindowsAudit.IsExpectedServer(pipe, identity.User))
                        return 4;
                    // Strict UTF-8 without a BOM: invalid bytes throw instead of being replaced,
                    // and the writer adds no preamble to the pipe.
                    utf8 = new UTF8Encoding(false, true);
                    using (StreamWriter writer = new StreamWriter(pipe, utf8, 4096, true)) {
                        writer.AutoFlush = true;
                        using (StreamReader reader = new StreamReader(pipe, utf8, false, 4096, true)) {
                            try {
                                WindowsAudit.EnableSecurityPrivilege();
                                // The protected ACL grants access only to the current user, and
                                // the name contains the user's SID, so at most one session per
                                // user holds the mutex.
                                MutexSecurity mutexSecurity = new MutexSecurity();
                                mutexSecurity.SetAccessRuleProtection(true, false);
                                mutexSecurity.AddAccessRule(new MutexAccessRule(identity.User, MutexRights.FullControl, AccessControlType.Allow));
                                Mutex single = new Mutex(false, @"Global\VMMonitor.FolderAudit." + identity.User.Value, out _, mutexSecurity);
                                using (single) {
                                    bool owned;
                                    // WaitOne(0) does not wait; an abandoned mutex means the
                                    // earlier holder died, so it counts as acquired.
                                    try { owned = single.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
                                    if (!owned) {
                                        writer.WriteLine("{\"available\":false,\"status\":\"busy\"}");
                                        return 6;
                                    }
                                    try {
                                        // Opens the 64-bit registry view under HKLM. The per-user
                                        // key is created with an ACL that gives the user only read
                                        // access.
                                        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), app = hive.CreateSubKey(StateKey), state = app.CreateSubKey(identity.User.Value, RegistryKeyPermissionCheck.ReadWriteSubTree, SystemPolicyLease.PrivateRegistry(identity.User)), folders = state.CreateSubKey("Folders"))
                                        using (SystemPolicyLease policy = new SystemPolicyLease(app)) {
                                            // The security argument of CreateSubKey takes effect
                                            // only when the key is new, so the ACL is applied
                                            // again to a key left from an earlier run, through a
                                            // handle that holds WRITE_DAC and WRITE_OWNER.
                                            using (RegistryKey acl = app.OpenSubKey(identity.User.Value, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadKey | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership))
                                                acl.SetAccessControl(SystemPolicyLease.PrivateRegistry(identity.User));
                                            Program service = new Program(identity.User, state, folders, policy);
                                            try {
                                                string line;
                                                // Serves requests until the client ends the stream;
                                                // Close then runs even if a handler or a write
                                                // throws.
                                                while ((line = ReadRequest(reader)) != null)
                                                    writer.WriteLine(service.json.Serialize(service.Handle(line)));
                                            } finally { service.Close(); }
                                        }
                                    } finally { single.ReleaseMutex(); }
                                }
                            } catch (Exception ex) when (Expected(ex)) {
                                // After an IOException the pipe itself failed, so no status line
                                // is written; other failures are reported to the client before
                                // exit code 5.
                                if (!(ex is IOException))
                                    writer.WriteLine("{\"available\":false,\"status\":\"audit_unavailable\"}");
                                return 5;
                            }
                        }
                    }
                }
                return 0;
            } catch (Exception ex) when (Expected(ex) || ex is TimeoutException) { return 5; }
        }
        /// <summary>
        /// The exception types that the handlers treat as an operation failure rather than a bug;
        /// other exception types propagate.
        /// </summary>
        static bool Expected(Exception ex) { return ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is EventLogException || ex is Win32Exception || ex is SecurityException || ex is InvalidOperationException; }
        /// <summary>
        /// Reads characters up to a line feed (10) without a fixed buffer. A line over 4096
        /// characters throws IOException. At end of stream it returns null, and an unterminated
        /// final fragment is dropped.
        /// </summary>
        static string ReadRequest(TextReader reader) {
            StringBuilder result = new StringBuilder();
            int value;
            while ((value = reader.Read()) != -1 && value != 10) {
                if (result.Length == 4096)
                    throw new IOException("Oversize audit request");
                result.Append((char)value);
            }
            return value == -1 ? null : result.ToString();
        }
        /// <summary>
        /// Converts each request into an anonymous result object. Known ArgumentException messages
        /// become the status itself, and a Win32Exception also carries its native error code. Any
        /// other expected failure, including JSON that does not parse, becomes "audit_unavailable".
        /// </summary>
        object Handle(string line) {
            try {
                Request request = json.Deserialize<Request>(line);
                switch (request == null ? null : request.op) {
                    case "add": return Add(WindowsAudit.Normalize(request.path));
                    case "remove": return Remove(WindowsAudit.Normalize(request.path));
                    case "poll": return Poll();
                    case "list": return new { available = true, status = "ready", entries = Entries().Select((entry) => entry.path).ToArray() };
                    default: return new { available = false, status = "invalid_request" };
                }
            } catch (ArgumentException ex) when (ex.Message == "unsupported_folder" || ex.Message == "unsupported_volume" || ex.Message == "not_folder_owner" || ex.Message == "volume_unavailable" || ex.Message == "folder_missing") {
                return new { available = false, status = ex.Message };
            } catch (Win32Exception ex) {
                return new { available = false, status = "audit_unavailable", error = ex.NativeErrorCode };
            } catch (Exception ex) when (Expected(ex) || ex is XmlException) { return new { available = false, status = "audit_unavailable" }; }
        }
        /// <summary>
        /// The path is uppercased before hashing, so "C:\Data" and "c:\data" map to the same
        /// registry value name; the hash is SHA-256 of its UTF-16 bytes, written as base64.
        /// </summary>
        static string KeyFor(string path) {
            using (SHA256 hash = SHA256.Create()) { return Convert.ToBase64String(hash.ComputeHash(Encoding.Unicode.GetBytes(path.ToUpperInvariant()))); }
        }
        internal sealed class Request { public string op { get; set; } public string path { get; set; } }
        /// <summary>
        /// Persisted per folder: identity is the folder identity that was seen when it was added,
        /// added records whether this tool placed the audit rule, and since is the start time in
        /// UTC ticks.
        /// </summary>
        internal sealed class Entry { public string path { get; set; } public string identity { get; set; } public bool added { get; set; } public long since { get; set; } }
        /// <summary>
        /// Returns null when the value is missing or is not a string.
        /// </summary>
        Entry ReadEntry(string key) {
            string value = folders.GetValue(key) as string;
            return value == null ? null : json.Deserialize<Entry>(value);
        }
        /// <summary>
        /// Lists every persisted entry, including ones left by earlier sessions of the same user,
        /// and not only the ones active in this run.
        /// </summary>
        Entry[] Entries() {
            return folders.GetValueNames().Select(ReadEntry).Where((entry) => entry != null).ToArray();
        }
        /// <summary>
        /// Disposes the trace first, then removes every persisted entry. Each failure is swallowed
        /// so the remaining folders and the policy lease are still cleaned up.
        /// </summary>
        void Close() {
            closing = true;
            trace.Dispose();
            foreach (Entry entry in Entries())
                try { Remove(entry.path); } catch (Exception ex) when (Expected(ex)) { }
            policy.Release();
        }
        Entry[] ActiveEntries() {
            return active.Select(ReadEntry).Where((entry) => entry != null).ToArray();
        }
        /// <summary>
        /// Gives the trace the paths of the active folders; this does nothing once Close has begun.
        /// </summary>
        void UpdateTrace() { if (!closing) trace.Update(ActiveEntries().Select((entry) => entry.path)); }
        /// <summary>
        /// Checks that the folder still matches any earlier entry, takes the policy lease, writes
        /// the entry and then adds the audit rule. If anything fails, the registry value and the
        /// lease go back to their earlier state.
        /// </summary>
        object Add(string path) {
            string key = KeyFor(path);
            using (WindowsAudit.DirectoryAudit audit = new WindowsAudit.DirectoryAudit(path, owner)) {
                Entry previous = ReadEntry(key);
                // An earlier entry whose identity differs from the folder now at that path is
                // refused rather than overwritten.
                if (previous != null && previous.identity != audit.Identity)
                    return new { available = false, status = "folder_changed" };
                // A negative index means the owner has no audit rule there yet, so this call will
                // add one.
                bool added = audit.OwnAceIndex() < 0;
                try {
                    // If the lease is refused and no other folder is active, the lease is released
                    // so that the saved policy can be restored.
                    if (!policy.Enable()) {
                        if (active.Count == 0)
                            policy.Release();
                        return new { available = false, status = "policy_unavailable" };
                    }
                    // The entry is written before the rule is added, so a crash leaves a record
                    // that Close can undo. An earlier added flag and start time are kept; for
                    // example, a second add of a folder this tool already audits keeps added as
                    // true.
                    folders.SetValue(key, json.Serialize(new Entry { path = path, identity = audit.Identity, added = added || (previous == null ? false : previous.added), since = previous == null ? DateTime.UtcNow.Ticks : previous.since }));
                    if (added)
                        audit.AddAce();
                } catch {
                    // Restores the registry value to what it was before this call, then rethrows
                    // the original exception.
                    if (previous == null)
                        folders.DeleteValue(key, false);
                    else
                        folders.SetValue(key, json.Serialize(previous));
                    if (active.Count == 0)
                        policy.Release();
                    throw;
                }
            }
            active.Add(key);
            UpdateTrace();
            return new { available = true, status = "ready" };
        }
        /// <summary>
        /// Removes the folder from the active set and the trace before touching its security
        /// descriptor. The audit rule is removed only when this tool added it, and the registry
        /// value is kept when the folder no longer matches its recorded identity.
        /// </summary>
        object Remove(string path) {
            string key = KeyFor(path);
            Entry entry = ReadEntry(key);
            active.Remove(key);
            observed.Remove(path);
            UpdateTrace();
            try {
                if (entry != null && entry.added) using (WindowsAudit.DirectoryAudit audit = new WindowsAudit.DirectoryAudit(path, owner)) {
                    // Returning here skips DeleteValue, so the entry stays for a later attempt;
                    // the finally block still runs.
                    if (entry.identity != audit.Identity)
                        return new { available = false, status = "folder_changed" };
                    audit.RemoveAce(audit.OwnAceIndex());
                }
                folders.DeleteValue(key, false);
                return new { available = true, status = "removed" };
            } finally { if (active.Count == 0) policy.Release(); }
        }
        /// <summary>
        /// Collects failed-access reports for the active folders from two sources and merges them.
        /// The answer is available when either the Security log was read or the trace is working.
        /// </summary>
        object Poll() {
            Entry[] entries = ActiveEntries();
            if (entries.Length == 0) return new { available = false, status = "no_active_folders" };
            trace.Update(entries.Select((entry) => entry.path));
            List<FolderEtw.Report> events = new List<FolderEtw.Report>();
            bool securityRead = false;
            try {
                // The Security log is read only while the failure bit is set; read or parse errors
                // leave securityRead false and the poll goes on with the trace.
                if (SystemPolicyLease.FailureEnabled()) {
                    ReadSecurityLog(entries, events);
                    securityRead = true;
                }
            } catch (Exception ex) when (Expected(ex) || ex is XmlException) { }
            foreach (FolderEtw.Report report in trace.Drain()) {
                Entry owned = entries.FirstOrDefault((e) => e.path.Equals(report.root, StringComparison.OrdinalIgnoreCase));
                // A trace report is kept only for an active root, at or after that root's start
                // time, and inside the folder that was registered. It is dropped when a Security
                // event already has the same path and process within one second of it.
                if (owned != null && report.time.Ticks >= owned.since && MatchesRegistration(owned, report.path) && !events.Any((e) => string.Equals(e.path, report.path, StringComparison.OrdinalIgnoreCase) && string.Equals(e.process, report.process, StringComparison.OrdinalIgnoreCase) && Math.Abs((e.time - report.time).TotalSeconds) < 1))
                    events.Add(report);
            }
            foreach (FolderEtw.Report report in events)
                observed.Add(report.root);
            // observed is true only once every active folder has reported at least one event since
            // it was added.
            bool available = securityRead || trace.Available;
            return new { available = available, status = available ? "ready" : "audit_unavailable", observed = entries.All((e) => observed.Contains(e.path)), trace_ready = trace.Available, trace_error = trace.StartError, events = events.OrderBy((report) => report.time).Select((report) => new { process = report.process, path = report.path, time = report.time.ToString("O", CultureInfo.InvariantCulture) }).ToArray() };
        }
        bool MatchesRegistration(Entry entry, string path) {
            try {
                using (WindowsAudit.DirectoryAudit audit = new WindowsAudit.DirectoryAudit(entry.path, owner))
                    return audit.Identity == entry.identity && audit.ContainsTarget(path);
            } catch (Exception ex) when (Expected(ex)) { return false; }
        }
        /// <summary>
        /// Reads at most 128 matching records per poll; any remaining records are returned by the
        /// next poll.
        /// </summary>
        void ReadSecurityLog(Entry[] entries, List<FolderEtw.Report> events) {
            string query = string.Format("*[System[EventID=4656 and EventRecordID > {0}]]", cursor);
            using (EventLogReader reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query)))
                for (int i = 0; i < 128; i++) using (EventRecord record = reader.ReadEvent()) {
                    if (record == null) return;
                    // The cursor moves past every record read, including records that are not
                    // reported, so no record is examined twice.
                    cursor = record.RecordId ?? cursor;
                    FolderEtw.Report report = ReadFailure(record, entries);
                    if (report != null) events.Add(report);
                }
        }
        /// <summary>
        /// Turns one Security record into a report, or returns null when the record does not match
        /// a watched folder.
        /// </summary>
        FolderEtw.Report ReadFailure(EventRecord record, Entry[] entries) {
            if (((record.Keywords ?? 0L) & FailureAudit) == 0 || !record.TimeCreated.HasValue)
                return null;
            DateTime time = record.TimeCreated.Value.ToUniversalTime();
            // Records more than 60 seconds away from the current time are dropped, in either
            // direction.
            if (Math.Abs((DateTime.UtcNow - time).TotalSeconds) > 60)
                return null;
            XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            // record.ToXml() yields the event XML in the standard event namespace; the named Data
            // elements are read from its EventData element.
            XElement data = XElement.Parse(record.ToXml()).Element(ns + "EventData");
            Func<string, string> property = (name) => {
                if (data == null)
                    return null;
                XElement element = data.Elements(ns + "Data").FirstOrDefault((entry) => (string)entry.Attribute("Name") == name);
                return element == null ? null : element.Value;
            };
            string access = property("AccessMask");
            uint accessMask;
            // The record must belong to the owner, concern a File object, and have an AccessMask
            // written as "0x" followed by hex digits that shares at least one bit with
            // WindowsAudit.WriteMask.
            if (property("SubjectUserSid") != owner.Value || !string.Equals(property("ObjectType"), "File", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(access) || !access.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || !uint.TryParse(access.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out accessMask) || (accessMask & WindowsAudit.WriteMask) == 0)
                return null;
            string target = property("ObjectName");
            string process = property("ProcessName");
            if (string.IsNullOrWhiteSpace(process) || process == "-")
                return null;
            // Only the file name of the process is reported; for example, a ProcessName ending in
            // "\app.exe" gives "app.exe".
            string processName = Path.GetFileName(process);
            if (string.IsNullOrWhiteSpace(processName))
                return null;
            foreach (Entry entry in entries) {
                if (time.Ticks < entry.since)
                    continue;
                // The object name is resolved against the entry's drive prefix, such as "C:" for
                // "C:\Data".
                string path = WindowsAudit.EventPath(target, entry.path.Substring(0, 2));
                // Adding "\\" before the prefix test stops "C:\Data2" from matching the root
                // "C:\Data".
                if (path == null || !(path.Equals(entry.path, StringComparison.OrdinalIgnoreCase) || path.StartsWith(entry.path + "\\", StringComparison.OrdinalIgnoreCase)))
                    continue;
                if (MatchesRegistration(entry, path))
                    return new FolderEtw.Report { root = entry.path, process = processName, path = path, time = time };
            }
            return null;
        }
    }
    /// <summary>
    /// Shares one change of the machine's file system audit policy among helper processes. Each
    /// holder is a registry value named by its process id that stores the process start time. The
    /// first holder saves the original policy, and the policy is restored when the last live holder
    /// leaves.
    /// </summary>
    internal sealed class SystemPolicyLease : IDisposable {
        const string Original = "OriginalFileSystemPolicy";
        readonly RegistryKey state;
        readonly RegistryKey holders;
        readonly Mutex gate;
        readonly string key;
        readonly long birth;
        bool held;
        static readonly SecurityIdentifier Administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        static readonly SecurityIdentifier System = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        /// <summary>
        /// Builds a protected key ACL owned by Administrators that grants full control to
        /// Administrators and SYSTEM; a reader SID, if one is given, gets read access (ExecuteKey).
        /// </summary>
        internal static RegistrySecurity PrivateRegistry(SecurityIdentifier reader = null) {
            RegistrySecurity security = new RegistrySecurity();
            security.SetOwner(Administrators);
            security.SetAccessRuleProtection(true, false);
            foreach (SecurityIdentifier sid in new[] { Administrators, System })
                security.AddAccessRule(new RegistryAccessRule(sid, RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            if (reader != null)
                security.AddAccessRule(new RegistryAccessRule(reader, RegistryRights.ExecuteKey, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }
        /// <summary>
        /// The process id and start time identify this holder; the start time distinguishes it from
        /// a later process that gets the same id.
        /// </summary>
        internal SystemPolicyLease(RegistryKey root) {
            using (Process process = Process.GetCurrentProcess()) {
                key = process.Id.ToString(CultureInfo.InvariantCulture);
                birth = process.StartTime.ToUniversalTime().Ticks;
            }
            MutexSecurity security = new MutexSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (SecurityIdentifier sid in new[] { Administrators, System })
                security.AddAccessRule(new MutexAccessRule(sid, MutexRights.FullControl, AccessControlType.Allow));
            bool created;
            gate = new Mutex(false, @"Global\VMMonitor.FolderAudit.FileSystemPolicy", out created, security);
            state = root.CreateSubKey("Policy", RegistryKeyPermissionCheck.ReadWriteSubTree, PrivateRegistry());
            holders = state.CreateSubKey("Holders");
            // At startup, under the gate, holders whose processes are gone are removed, and the
            // policy is restored if no holders remain.
            Locked(Reconcile);
        }
        /// <summary>
        /// A holder is alive when its process exists, is still running and has the start time that
        /// was recorded. When the process cannot be inspected (Win32Exception), it is counted as
        /// alive, so its lease is kept.
        /// </summary>
        static bool Alive(string key, object stamp) {
            int identifier;
            long birth;
            if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out identifier) || !(stamp is long))
                return false;
            birth = (long)stamp;
            try {
                using (Process process = Process.GetProcessById(identifier))
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == birth;
            } catch (ArgumentException) {
                return false;
            } catch (InvalidOperationException) {
                return false;
            } catch (Win32Exception) {
                return true;
            }
        }
        /// <summary>
        /// Sets bit 2 and clears bit 4 of the policy; for example, 5 becomes 3.
        /// </summary>
        static uint Enabled(uint original) {
            return (original & ~WindowsAudit.SystemDisabled) | WindowsAudit.SystemFailure;
        }
        void Reconcile() {
            foreach (string key in holders.GetValueNames())
                if (!Alive(key, holders.GetValue(key)))
                    holders.DeleteValue(key, false);
            object value;
            // The saved original is written back only if the policy still equals what Enable wrote
            // from it, so a value that someone else changed later is left as it is. The saved
            // value is deleted in either case.
            if (holders.ValueCount == 0 && (value = state.GetValue(Original)) is int) {
                uint current = WindowsAudit.ReadSystemPolicy();
                if (current == Enabled((uint)(int)value))
                    WindowsAudit.WriteSystemPolicy((uint)(int)value);
                state.DeleteValue(Original, false);
                state.Flush();
            }
        }
        /// <summary>
        /// Runs an action under the machine-wide gate. It waits up to 15 seconds and then throws
        /// InvalidOperationException, which callers treat as an expected failure.
        /// </summary>
        void Locked(Action action) {
            bool owned;
            // An abandoned gate means a holder died inside the lock; it is taken over, and
            // Reconcile clears up its state.
            try { owned = gate.WaitOne(TimeSpan.FromSeconds(15)); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new InvalidOperationException("File System audit policy is busy");
            try { action(); } finally { gate.ReleaseMutex(); }
        }
        /// <summary>
        /// A lease that is already held only reports the current bit. Otherwise this process joins
        /// as a holder when the bit is already set or when no live holder remains. It returns false
        /// when others hold a lease while the bit is clear.
        /// </summary>
        internal bool Enable() {
            if (held)
                return FailureEnabled();
            bool enabled = false;
            Locked(() => {
                Reconcile();
                uint original = WindowsAudit.ReadSystemPolicy();
                // The original is saved only when this process is the one that sets the bit.
                if ((original & WindowsAudit.SystemFailure) != 0 || holders.ValueCount == 0) {
                    if ((original & WindowsAudit.SystemFailure) == 0)
                        state.SetValue(Original, unchecked((int)original), RegistryValueKind.DWord);
                    // The holder record is flushed before the policy is written, so a crash after
                    // the write leaves a trail that Reconcile can undo.
                    holders.SetValue(key, birth, RegistryValueKind.QWord);
                    state.Flush();
                    try {
                        if ((original & WindowsAudit.SystemFailure) == 0)
                            WindowsAudit.WriteSystemPolicy(Enabled(original));
                        held = enabled = FailureEnabled();
                    } finally {
                        // If the bit did not end up set, the holder is withdrawn, and Reconcile
                        // restores the saved original when no one else holds the lease.
                        if (!held) {
                            holders.DeleteValue(key, false);
                            Reconcile();
                        }
                    }
                }
            });
            return enabled;
        }
        internal static bool FailureEnabled() {
            return (WindowsAudit.ReadSystemPolicy() & WindowsAudit.SystemFailure) != 0;
        }
        /// <summary>
        /// Does nothing when the lease is not held, so it is safe to call more than once, as Add,
        /// Remove and Close do.
        /// </summary>
        internal void Release() {
            if (!held)
                return;
            Locked(() => {
                holders.DeleteValue(key, false);
                Reconcile();
                held = false;
            });
        }
        /// <summary>
        /// Releases the lease first, then closes the registry keys and the gate even if the release
        /// throws.
        /// </summary>
        public void Dispose() {
            try { Release(); } finally { holders.Dispose(); state.Dispose(); gate.Dispose(); }
        }
    }
}
