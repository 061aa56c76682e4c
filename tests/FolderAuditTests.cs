/*
 * Tests of the folder-audit helper through its own code, for the rules that need no Windows
 * API. The CPU-temperature helper compiles a second WindowsAudit under the same name, so this helper's types are reached through
 * FolderEtw's assembly, and private members by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using VMMonitor.FolderAudit;
using Xunit;

namespace VMMonitor.Tests {
    /// <summary>
    /// Tests the folder-audit helper's request loop, path rules, ETW record parsing, denial
    /// bookkeeping and policy lease checks, all through its private members. Kind finds a type in
    /// the helper's assembly by name, with '+' for a nested type; Call invokes a member and unwraps
    /// TargetInvocationException so Assert.Throws sees the helper's own exception; Make builds an
    /// object without running its constructor and fills only the named fields. Record lays out an
    /// event record in unmanaged memory so WindowsFileTrace.Event can be read without a live trace.
    /// Registry cases write under a dedicated HKCU key and delete it in a finally block.
    /// </summary>
    public class FolderAuditTests {
        /// <summary>
        /// Covers every member kind, so Call and Get reach private statics and instance fields
        /// alike.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        static readonly Assembly Helper = typeof(FolderEtw).Assembly;
        /// <summary>
        /// The owner the helper serves; the SID items in records are matched against it.
        /// </summary>
        static readonly SecurityIdentifier Owner = new SecurityIdentifier("S-1-5-21-1-2-3-1001");

        static Type Kind(string name) => Helper.GetType("VMMonitor.FolderAudit." + name);
        /// <summary>Invokes a member by name and rethrows what it threw.</summary>
        static object Call(string type, object target, string name, params object[] args) {
            // ExceptionDispatchInfo rethrows the inner exception with its own stack; the bare
            // throw after it is never reached but lets the catch block end without a return value.
            try { return Kind(type).GetMethod(name, Any).Invoke(target, args); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
        static object Get(object target, string name) => target.GetType().GetField(name, Any).GetValue(target);
        static object Make(string type, params object[] fields) {
            // No constructor runs, so every field not named stays at its default (null, 0); fields
            // come in name and value pairs.
            object made = FormatterServices.GetUninitializedObject(Kind(type));
            for (int i = 0; i < fields.Length; i += 2) made.GetType().GetField((string)fields[i], Any).SetValue(made, fields[i + 1]);
            return made;
        }
        static object Run(string name, params object[] args) => Call("Program", null, name, args);
        static string Normalize(string path) => (string)Call("WindowsAudit", null, "Normalize", path);

        /// <summary>
        /// Main must exit 2 for no arguments, an extra argument, a wrong switch, a dashed guid or a
        /// non-hex digit.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("--session 0123456789abcdef0123456789abcdef extra")]
        [InlineData("--owner 0123456789abcdef0123456789abcdef")]
        [InlineData("--session 01234567-89ab-cdef-0123-456789abcdef")]
        [InlineData("--session 0123456789abcdef0123456789abcdeg")]
        public void BadArgumentsExitTwo(string line) =>
            Assert.Equal(2, Run("Main", new object[] { line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) }));

        /// <summary>
        /// A line counts only once its newline arrives: a blank line gives "", and text with no
        /// newline gives null as at end of input.
        /// </summary>
        [Theory]
        [InlineData("list\npoll", "list")]
        [InlineData("\n", "")]
        [InlineData("list", null)]
        public void ReadRequestTakesOnlyTerminatedLines(string input, string expected) =>
            Assert.Equal(expected, Run("ReadRequest", new StringReader(input)));

        [Fact]
        public void ReadRequestRefusesLinesOver4096() {
            // Exactly 4096 characters pass; one more makes ReadRequest throw IOException instead
            // of returning a cut line.
            string line = new string('x', 4096);
            Assert.Equal(line, Run("ReadRequest", new StringReader(line + "\n")));
            Assert.Throws<IOException>(() => Run("ReadRequest", new StringReader(line + "x\n")));
        }

        /// <summary>The key holds an entry of an earlier session and a non-entry; none is active.</summary>
        [Theory]
        [InlineData("{'op':'list'}", @"{'available':true,'status':'ready','entries':['C:\\Data']}")]
        [InlineData("{'op':'poll'}", "{'available':false,'status':'no_active_folders'}")]
        [InlineData("{'op':'rename'}", "{'available':false,'status':'invalid_request'}")]
        [InlineData("{}", "{'available':false,'status':'invalid_request'}")]
        [InlineData(@"{'op':'add','path':'C:\\'}", "{'available':false,'status':'unsupported_folder'}")]
        [InlineData(@"{'op':'remove','path':'\\\\host\\share'}", "{'available':false,'status':'unsupported_folder'}")]
        public void HandleAnswersEachRequest(string request, string reply) {
            const string Root = @"Software\VMMonitor.FolderAuditTests";
            try {
                using (RegistryKey folders = Registry.CurrentUser.CreateSubKey(Root)) {
                    folders.SetValue("entry", @"{""path"":""C:\\Data"",""identity"":""1"",""added"":true,""since"":0}");
                    folders.SetValue("other", 5);
                    JavaScriptSerializer json = new JavaScriptSerializer();
                    // Program is built without its constructor and wired to this key with empty
                    // active and observed sets, so Handle answers from the registry alone.
                    object program = Make("Program", "owner", Owner, "folders", folders, "json", json, "active", new HashSet<string>(), "observed", new HashSet<string>());
                    // Expected replies use single quotes for readability and become JSON double
                    // quotes before the comparison.
                    Assert.Equal(reply.Replace('\'', '"'), json.Serialize(Call("Program", program, "Handle", request.Replace('\'', '"'))));
                }
            } finally { Registry.CurrentUser.DeleteSubKeyTree(Root, false); }
        }

        [Fact]
        public void KeyForHashesTheUpperCasedPath() {
            // KeyFor upper-cases the path, Cyrillic included, then hashes its UTF-16 bytes with
            // SHA-256, so both spellings give the same Base64 key.
            string expected = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.Unicode.GetBytes(@"D:\ОТЧЁТЫ")));
            Assert.Equal(expected, Run("KeyFor", @"d:\Отчёты"));
            Assert.Equal(expected, Run("KeyFor", @"D:\отчЁТЫ"));
        }

        /// <summary>
        /// Refused: a drive root, UNC, drive characters just outside the letter ranges, forward
        /// slashes, doubled separators, a $ name, and a trailing dot or space in a component.
        /// Padding C:\ with 1021 characters (1024 in all) is accepted below, while 1022 is refused
        /// here.
        /// </summary>
        [Theory]
        [InlineData(@"C:\", 0)]
        [InlineData(@"C:\", 1022)]
        [InlineData(@"\\host\share", 0)]
        [InlineData(@"1:\x", 0)]
        [InlineData(@"[:\x", 0)]
        [InlineData(@"{:\x", 0)]
        [InlineData(@"C:/x", 0)]
        [InlineData(@"C:\a\\b", 0)]
        [InlineData(@"C:\$Extend", 0)]
        [InlineData(@"C:\a.", 0)]
        [InlineData(@"C:\a \b", 0)]
        [InlineData(@"C:\a/b", 0)]
        public void NormalizeRefusesUnsupportedPaths(string path, int pad) =>
            Assert.Equal("unsupported_folder", Assert.Throws<ArgumentException>(() => Normalize(path + new string('a', pad))).Message);

        /// <summary>Mono's GetFullPath prefixes the working folder, so only the end is compared.</summary>
        [Theory]
        [InlineData(@"d:\Data\\", @"d:\Data", 0)]
        [InlineData(@"Z:\a\b", @"Z:\a\b", 0)]
        [InlineData(@"C:\", @"C:\", 1021)]
        public void NormalizeTrimsAcceptedPaths(string path, string expected, int pad) =>
            Assert.EndsWith(expected + new string('a', pad), Normalize(path + new string('a', pad)));

        /// <summary>Within trims a separator from the root; Inside takes normalized roots.</summary>
        [Theory]
        [InlineData(@"C:\Data", @"c:\DATA", true, true)]
        [InlineData(@"C:\Data\x", @"C:\Data", true, true)]
        [InlineData(@"C:\Data2", @"C:\Data", false, false)]
        [InlineData(@"C:\Data\x", @"C:\Data\", true, false)]
        public void PrefixTestsStopAtComponents(string path, string root, bool within, bool inside) {
            // Both compare without case and need a separator or the end right after the root, so
            // C:\Data2 is not inside C:\Data.
            Assert.Equal(within, Call("WindowsAudit", null, "Within", path, root));
            Assert.Equal(inside, Call("FolderEtw", null, "Inside", path, root));
        }

        /// <summary>
        /// EventPath drops a \??\ or \\?\ prefix and a trailing separator, and gives null for a
        /// bare drive root.
        /// </summary>
        [Theory]
        [InlineData(@"\??\C:\Data\x", @"C:\Data\x")]
        [InlineData(@"\\?\C:\Data\x", @"C:\Data\x")]
        [InlineData(@"C:\Data\x\", @"C:\Data\x")]
        [InlineData(@"\??\C:\", null)]
        public void EventPathGivesNormalizedForm(string input, string expected) =>
            Assert.Equal(expected == null ? null : Normalize(expected), Call("WindowsAudit", null, "EventPath", input, "C:"));

        /// <summary>The scope is as its constructor leaves it when C: maps to HarddiskVolume3.</summary>
        [Theory]
        [InlineData(@"\Device\HarddiskVolume3\Data\x.txt", @"C:\Data\x.txt")]
        [InlineData(@"\Device\HarddiskVolume3\Data", @"C:\Data")]
        [InlineData(@"\??\C:\Data\x.txt", @"C:\Data\x.txt")]
        [InlineData(@"\Device\HarddiskVolume3\Data2\x", null)]
        [InlineData(@"D:\Data\x", null)]
        [InlineData(@"C:\Data\$Mft", null)]
        public void ScopeResolvesOnlyPathsInsideIt(string raw, string expected) {
            // deviceLength 23 is the length of \Device\HarddiskVolume3, the part Resolve swaps for
            // C:; the result must still fall under C:\Data and not name a $ entry such as $Mft.
            object scope = Make("FolderEtw+Scope", "Path", @"C:\Data", "Native", @"\Device\HarddiskVolume3\Data", "deviceLength", 23);
            Assert.Equal(expected == null ? null : Normalize(expected), Call("FolderEtw+Scope", scope, "Resolve", raw));
        }

        /// <summary>A zeroed x64 event record, IRP at 112, extended items from 128; the caller frees it.</summary>
        static IntPtr Record(Guid provider, int id, DateTime time, ulong irp, int items) {
            // The block is zeroed first; then, following the x64 EVENT_RECORD layout, the
            // timestamp goes at 16, the provider GUID at 24, the event id at 40, the extended-item
            // count at 84, a user-data length of 8 at 86, and the extended-data and user-data
            // pointers at 88 and 96.
            IntPtr block = Marshal.AllocHGlobal(256);
            Marshal.Copy(new byte[256], 0, block, 256);
            Marshal.WriteInt64(block, 16, time.ToFileTimeUtc());
            Marshal.Copy(provider.ToByteArray(), 0, block + 24, 16);
            Marshal.WriteInt16(block, 40, (short)id);
            Marshal.WriteInt16(block, 84, (short)items); Marshal.WriteInt16(block, 86, 8);
            Marshal.WriteIntPtr(block, 88, block + 128); Marshal.WriteIntPtr(block, 96, block + 112);
            Marshal.WriteInt64(block, 112, (long)irp);
            return block;
        }

        /// <summary>A type-1 item with the owner's SID comes first; only a type-2 item counts.</summary>
        [Theory]
        [InlineData("S-1-5-21-1-2-3-1001", 2, 0, true)]
        [InlineData("S-1-5-21-1-2-3-1002", 2, 0, false)]
        [InlineData("S-1-5-21-1-2-3-1001", 3, 0, false)]
        [InlineData("S-1-5-21-1-2-3-1001", 2, 4, false)]
        public void MatchesOwnerReadsTheSidItem(string sid, int type, int extra, bool expected) {
            IntPtr block = Record(Guid.Empty, 0, DateTime.UtcNow, 0, 2);
            try {
                // Each extended item is 16 bytes from 128, with type at +2, data size at +6 and
                // data pointer at +8; the SIDs sit at 160 and 200, and extra pads the second one
                // so a longer size fails the match.
                foreach (var item in new[] { new { at = 128, data = 160, type = 1, sid = Owner, extra = 0 }, new { at = 144, data = 200, type, sid = new SecurityIdentifier(sid), extra } }) {
                    byte[] bytes = new byte[item.sid.BinaryLength + item.extra];
                    item.sid.GetBinaryForm(bytes, 0);
                    Marshal.Copy(bytes, 0, block + item.data, bytes.Length);
                    Marshal.WriteInt16(block, item.at + 2, (short)item.type); Marshal.WriteInt16(block, item.at + 6, (short)bytes.Length);
                    Marshal.WriteIntPtr(block, item.at + 8, block + item.data);
                }
                Assert.Equal(expected, new WindowsFileTrace.Event(block).MatchesOwner(Owner));
            } finally { Marshal.FreeHGlobal(block); }
        }

        /// <summary>
        /// Pid 7 ties every attempt to the process entry the drain test caches.
        /// </summary>
        static object Attempt(object scope, string path, int seconds) => Make("FolderEtw+Attempt", "Folder", scope, "Path", path, "Pid", 7u, "Time", DateTime.UtcNow.AddSeconds(seconds));
        /// <summary>
        /// End 0 leaves no exit time; other times are offsets in seconds from now, stored as
        /// FILETIME ticks.
        /// </summary>
        static object Identity(int born, int end, string process = null) => Make("FolderEtw+Identity", "Born", DateTime.UtcNow.AddSeconds(born).ToFileTimeUtc(), "End", end == 0 ? 0L : DateTime.UtcNow.AddSeconds(end).ToFileTimeUtc(), "Process", process);
        /// <summary>A trace that watches only C:\Data, with no session started.</summary>
        static FolderEtw Trace(out object scope) {
            // The trace is made with no session, and its folders array is replaced by reflection
            // with one scope for C:\Data, without a native path or device length.
            FolderEtw trace = new FolderEtw(Owner, null);
            Array folders = Array.CreateInstance(Kind("FolderEtw+Scope"), 1);
            folders.SetValue(scope = Make("FolderEtw+Scope", "Path", @"C:\Data"), 0);
            trace.GetType().GetField("folders", Any).SetValue(trace, folders);
            return trace;
        }

        /// <summary>A completion before its create or over 8 s after it is dropped unread.</summary>
        [Theory]
        [InlineData(-1)]
        [InlineData(9)]
        public void LateCompletionIsDropped(int seconds) {
            // A pending create under IRP 1<<40 meets a completion (event id 24) for the same IRP;
            // both timings must remove the entry and add nothing to denied.
            FolderEtw trace = Trace(out object scope);
            ((IDictionary)Get(trace, "pending"))[1UL << 40] = Attempt(scope, @"C:\Data\x", 0);
            IntPtr block = Record(WindowsFileTrace.FileProvider, 24, DateTime.UtcNow.AddSeconds(seconds), 1UL << 40, 0);
            try { Call("FolderEtw", trace, "Receive", new WindowsFileTrace.Event(block)); } finally { Marshal.FreeHGlobal(block); }
            Assert.Empty((IDictionary)Get(trace, "pending"));
            Assert.Empty((IList)Get(trace, "denied"));
        }

        /// <summary>
        /// Attempts over 15 s old or of an unwatched folder leave unreported; the rest take the
        /// cached name of an exited process, in arrival order.
        /// </summary>
        [Fact]
        public void DrainReportsFreshAttemptsInOrder() {
            // Of four attempts, the one 20 s old and the one whose scope is missing from folders
            // are dropped, leaving a and b in insertion order, each named app.exe from pid 7's
            // cached identity; denied is emptied as well.
            FolderEtw trace = Trace(out object scope);
            IList denied = (IList)Get(trace, "denied");
            foreach (object attempt in new[] { Attempt(scope, "stale", -20), Attempt(scope, "a", -5), Attempt(Make("FolderEtw+Scope"), "gone", -3), Attempt(scope, "b", -2) })
                denied.Add(attempt);
            ((IDictionary)Get(trace, "processes"))[7u] = Identity(-60, 1, "app.exe");
            Assert.Equal("a app.exe,b app.exe", string.Join(",", trace.Drain().Select((report) => report.path + " " + report.process)));
            Assert.Empty(denied);
        }

        /// <summary>Creates pending over 8 s and processes gone over 120 s are pruned.</summary>
        [Fact]
        public void DrainPrunesStaleState() {
            FolderEtw trace = Trace(out object scope);
            IDictionary pending = (IDictionary)Get(trace, "pending"), processes = (IDictionary)Get(trace, "processes");
            // The create 9 s old goes and the one 1 s old stays; of the processes, 10 (born 200 s
            // ago, End 0) is pruned while 11 (ended 10 s ago) and 12 (born 1 s ago) stay.
            pending[1UL] = Attempt(scope, "old", -9);
            pending[2UL] = Attempt(scope, "new", -1);
            processes[10u] = Identity(-200, 0);
            processes[11u] = Identity(-200, -10);
            processes[12u] = Identity(-1, 0);
            trace.Drain();
            Assert.Equal(new[] { 2UL }, pending.Keys.Cast<ulong>());
            Assert.Equal(new[] { 11u, 12u }, processes.Keys.Cast<uint>().OrderBy((pid) => pid));
        }

        /// <summary>
        /// Bit 1 (value 2) is set and bit 2 (value 4) cleared, the rest kept: 5 becomes 3 and
        /// 0xFFFFFFFF becomes 0xFFFFFFFB.
        /// </summary>
        [Theory]
        [InlineData(0u, 2u)]
        [InlineData(5u, 3u)]
        [InlineData(0xFFFFFFFFu, 0xFFFFFFFBu)]
        public void EnabledSetsFailureAndClearsDisabled(uint original, uint expected) =>
            Assert.Equal(expected, Call("SystemPolicyLease", null, "Enabled", original));

        /// <summary>
        /// A holder is a plain decimal pid with the QWORD start ticks of a live process; stamp is a
        /// tick offset, or 2 for a DWORD.
        /// </summary>
        [Theory]
        [InlineData("{0}", 0, true)]
        [InlineData("{0}", -1, false)]
        [InlineData("{0}", 2, false)]
        [InlineData("+{0}", 0, false)]
        [InlineData(" {0}", 0, false)]
        [InlineData("2147483647", 0, false)]
        public void AliveNeedsPidAndStartTime(string key, int stamp, bool expected) {
            // The current process supplies a real pid and start time; only its exact start ticks
            // as a QWORD with a bare decimal pid count as alive, while one tick off, a DWORD, a
            // sign or space in the key, or pid 2147483647 each fail.
            using (Process self = Process.GetCurrentProcess()) {
                long birth = self.StartTime.ToUniversalTime().Ticks;
                object value = stamp == 2 ? (object)(int)birth : birth + stamp;
                Assert.Equal(expected, Call("SystemPolicyLease", null, "Alive", string.Format(key, self.Id), value));
            }
        }
    }
}
