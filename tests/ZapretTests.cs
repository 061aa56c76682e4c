/*
 * Tests of the network-helper worker through its own Worker, Engine, FlowsealPackage and
 * Score as the worker joins them. WorkerTask.Storage reads Program Files from HKLM, which Mono keeps
 * in its own registry files: each test points it at a temporary folder and restores it after. One
 * test starts the seed's stand-in winws.exe, none reaches the network; the worker's JSON lines go
 * to a MemoryStream.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using VMMonitor.Zapret;
using Xunit;

namespace VMMonitor.Tests {
    /// <summary>
    /// Each test gets its own xUnit instance. The constructor makes a fresh temporary root and
    /// points the registry's ProgramFilesDir at it, and Dispose undoes both, so no test sees
    /// another's packages or saved selection. Loaded builds each Worker with its status lines going
    /// into the shared output field, which LastLine parses. Member and Call reach Worker's private
    /// fields and methods by reflection. Tests either feed command bytes through Commands or preset
    /// private fields and call Cycle, then check the last JSON line or the fields. Package and
    /// Tally build the fixtures: strategy folders and Score values.
    /// </summary>
    public class ZapretTests : IDisposable {
        /// <summary>
        /// The user SID is part of the selection file's name in state, so the tests can find and
        /// write the files the worker keeps for this user.
        /// </summary>
        private const string Sid = "S-1-5-21-1-2-3-1001";
        private const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no dashes) keeps parallel or leftover test folders
        /// apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "zapret-" + Guid.NewGuid().ToString("N"));
        private readonly string storage, packages, state;
        /// <summary>
        /// The ProgramFilesDir value found before the test, or null when there was none, so Dispose
        /// can restore it exactly.
        /// </summary>
        private readonly object programFiles;
        /// <summary>
        /// Each Loaded call replaces this stream, so LastLine only ever reads lines from the most
        /// recently loaded worker.
        /// </summary>
        private MemoryStream output;

        public ZapretTests() {
            storage = Path.Combine(root, "VM Monitor Network");
            packages = Path.Combine(storage, "packages");
            // Base path of the per-user selection file. Tests also build sibling files from it by
            // adding ".version" and ".manual".
            state = Path.Combine(storage, "DalvoVia.VMMonitor.Zapret." + Sid + ".selection");
            Directory.CreateDirectory(storage);
            using (var key = Registry.LocalMachine.CreateSubKey(Key)) {
                programFiles = key.GetValue("ProgramFilesDir");
                // This must happen before any Worker is built, so that its storage folder resolves
                // under root rather than the machine's real Program Files.
                key.SetValue("ProgramFilesDir", root);
            }
        }

        public void Dispose() {
            using (var key = Registry.LocalMachine.CreateSubKey(Key)) {
                // Passing false makes DeleteValue skip a missing value instead of throwing, which
                // covers a test that removed it itself.
                if (programFiles == null) key.DeleteValue("ProgramFilesDir", false);
                else key.SetValue("ProgramFilesDir", programFiles);
            }
            // The recursive delete also clears package folders and state files the worker wrote.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// A worker whose status lines go to output, after its Load.
        /// </summary>
        private Worker Loaded() {
            output = new MemoryStream();
            // Writing UTF-8 without a BOM means the first line starts with its JSON. AutoFlush
            // pushes each line into the MemoryStream before the test reads it.
            var worker = new Worker("VMMonitor", Sid, new StreamWriter(output, new UTF8Encoding(false)) { AutoFlush = true });
            // Load reads the saved package, selection and results from disk, so tests that write
            // state files must do so before calling Loaded.
            worker.Load();
            return worker;
        }

        /// <summary>
        /// Splitting on '\n' with empty entries removed means a trailing newline is ignored. For
        /// example, two written lines give two entries, and only the second is deserialized.
        /// </summary>
        private Dictionary<string, object> LastLine() =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                Encoding.UTF8.GetString(output.ToArray()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Last());

        /// <summary>
        /// An unknown name yields null, so a renamed Worker field surfaces as a
        /// NullReferenceException at the caller.
        /// </summary>
        private static FieldInfo Member(string name) => typeof(Worker).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// MethodInfo.Invoke wraps any exception thrown by the target in a
        /// TargetInvocationException.
        /// </summary>
        private static object Call(Worker worker, string name, params object[] args) =>
            typeof(Worker).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, args);

        /// <summary>
        /// Feeds bytes (one char each) to the worker's command reader until the stream ends.
        /// </summary>
        private static Task Commands(Worker worker, string bytes) =>
            (Task)Call(worker, "Commands", new MemoryStream(bytes.Select(c => (byte)c).ToArray()));

        /// <summary>
        /// A package folder packages\version with one strategy per name and a service.bat, and no
        /// bin\winws.exe, so starting it fails.
        /// </summary>
        private string Package(string version, params string[] names) {
            string folder = Path.Combine(packages, version);
            Directory.CreateDirectory(folder);
            // Every package also gets service.bat, written after the named strategies.
            foreach (string name in names.Concat(new[] { "service" }))
                File.WriteAllText(Path.Combine(folder, name + ".bat"), "start \"\" \"%BIN%winws.exe\" --wf-tcp=443\r\n");
            return folder;
        }

        /// <summary>
        /// Rows such as "D:++0 Y:-+- X:+": D Discord, Y YouTube, X neither; + passed, - failed, 0
        /// unsupported.
        /// </summary>
        private static Score Tally(string rows) =>
            new Score(rows.Split(' ').Select(row => (row[0] == 'D' ? "Discord" : row[0] == 'Y' ? "YouTube" : null,
                row.Substring(2).Select(c => c == '0' ? (bool?)null : c == '+').ToArray())), 0);

        [Theory]
        [InlineData("a", false, "a check")]
        [InlineData("ud", false, "d check")]
        [InlineData("ts", false, "- scan")]
        [InlineData("ats", true, "a check skip")]
        [InlineData("pts", true, "p check scan")]
        [InlineData("tm\u000dgeneral (ALT)", false, "- =general (ALT)")]
        [InlineData("m\u0000a", false, "-")]
        [InlineData("m\u0009gen", false, "-")]
        [InlineData("xa", false, "- retire")]
        [InlineData("q?", false, "-")]
        public async Task CommandsSetTheRequests(string bytes, bool sweepOpen, string expected) {
            var worker = Loaded();
            // canSkip is set before any command is read, since 's' is judged against it as it
            // arrives.
            Member("canSkip").SetValue(worker, sweepOpen);
            await Commands(worker, bytes);
            char mode = (char)Member("mode").GetValue(worker);
            string requested = (string)Member("requested").GetValue(worker);
            // The state is built into one string in a fixed order (mode, check, scan, skip,
            // requested, retire), so each InlineData row states the whole state at once.
            Assert.Equal(expected, (mode == '\0' ? "-" : mode.ToString()) +
                ((bool)Member("check").GetValue(worker) ? " check" : "") + ((bool)Member("scan").GetValue(worker) ? " scan" : "") +
                ((bool)Member("skip").GetValue(worker) ? " skip" : "") + (requested != null ? " =" + requested : "") +
                ((bool)Member("retiring").GetValue(worker) ? " retire" : ""));
            // The end of the stream, like 'x', ends the worker's lifetime.
            Assert.True(((CancellationTokenSource)Member("lifetime").GetValue(worker)).IsCancellationRequested);
        }

        /// <summary>
        /// Modes 'd' and 'p' make Cycle return -1. Only 'p' with diagnose set keeps a requested
        /// scan for after the VPN drops.
        /// </summary>
        [Theory]
        [InlineData('d', true, "Zapret выключен", false)]
        [InlineData('p', false, "Zapret остановлен · подключён VPN", false)]
        [InlineData('p', true, "Диагностика zapret начнётся после отключения VPN", true)]
        public async Task PausedModesReportAndKeepOnlyAVpnSweep(char mode, bool diagnose, string title, bool kept) {
            var worker = Loaded();
            // The same worker is checked afterwards, so its scan flag reflects this single Cycle.
            Assert.Equal(-1, await worker.Cycle(mode, false, diagnose, CancellationToken.None));
            var line = LastLine();
            Assert.Equal(title, line["title"]);
            Assert.Equal(kept, Member("scan").GetValue(worker));
            // The seed package embedded in the exe is unpacked and offered as the catalog.
            Assert.Equal(FlowsealPackage.SeedVersion, line["version"]);
            // The seed package supplies exactly these two strategy names.
            Assert.Equal(new[] { "general", "general (ALT)" }, ((IEnumerable)line["catalog"]).Cast<string>());
            Assert.Null(line["active"]);
        }

        [Fact]
        public async Task ManualChoiceIsSavedUntilAutoReturns() {
            // The length byte 2 announces the name "zz", which is not in the catalog, so the
            // selection reported afterwards stays auto.
            var worker = Loaded();
            await Commands(worker, "m\u0002zz");
            await worker.Cycle('d', false, false, CancellationToken.None);
            Assert.Equal("auto", LastLine()["selection"]);
            await Commands(worker, "m\u000dgeneral (ALT)");
            await worker.Cycle('d', false, false, CancellationToken.None);
            Assert.Equal("general (ALT)", LastLine()["selection"]);

            // A second worker reloads from disk, proving the manual choice was saved rather than
            // held in memory.
            worker = Loaded();
            // Length byte 4 carries "auto". The manual field changes only when the next Cycle acts
            // on the request.
            await Commands(worker, "m\u0004auto");
            Assert.Equal("general (ALT)", Member("manual").GetValue(worker));
            await worker.Cycle('d', false, false, CancellationToken.None);
            Assert.Equal("auto", LastLine()["selection"]);
            // Returning to auto also removes the saved manual choice file.
            Assert.False(File.Exists(state + ".manual"));
        }

        [Fact]
        public async Task SavedChoiceAndResultsSurviveARestart() {
            Package("9.1", "a", "b", "c");
            // The .version file names 9.1 as the current package, so Load opens that folder's
            // catalog.
            File.WriteAllText(state + ".version", "9.1");
            var worker = Loaded();
            // Save takes the strategy name and its coverage, and Record takes display results
            // keyed by strategy.
            Call(worker, "Save", "b", 2);
            Call(worker, "Record", new Dictionary<string, string> { { "a", "нет 0/21" }, { "b", "да 21/21" } });

            // A new worker has only the files on disk to restore best, results and coverage from.
            worker = Loaded();
            await worker.Cycle('d', false, false, CancellationToken.None);
            var line = LastLine();
            Assert.Equal("b", line["best"]);
            Assert.Equal("да 21/21", ((Dictionary<string, object>)line["results"])["b"]);
            Assert.Equal(new[] { "a", "b", "c" }, ((IEnumerable)line["catalog"]).Cast<string>());
            Assert.Equal(2, Member("coverage").GetValue(worker));
        }

        /// <summary>
        /// Without a .version file the saved package becomes the current one, so best names the
        /// selection whenever Load keeps it.
        /// </summary>
        [Theory]
        [InlineData("9.1\nb\n2", "b", 2)]
        [InlineData("9.1\nb\n3", "b", 1)]
        [InlineData("9.1\nzz\n2", null, 1)]
        [InlineData("9.2\nb", null, 1)]
        [InlineData("../9.1\nb", null, 1)]
        [InlineData("9.1", null, 1)]
        public async Task LoadKeepsOnlyAValidSelection(string file, string best, int coverage) {
            Package("9.1", "a", "b");
            // The lines are version, strategy name and coverage, written with platform line
            // endings. With version 9.1 and name b, coverage 2 is kept but 3 falls back to 1. An
            // unknown name, a missing package, a path like "../9.1" or a file with only a version
            // all leave best null.
            File.WriteAllText(state, file.Replace("\n", Environment.NewLine));
            var worker = Loaded();
            await worker.Cycle('d', false, false, CancellationToken.None);
            Assert.Equal(best, LastLine()["best"]);
            Assert.Equal(coverage, Member("coverage").GetValue(worker));
        }

        [Fact]
        public void StrategyFileGivesWinwsArguments() {
            // The package folder starts with just service.bat, and the test writes general.bat
            // next.
            string folder = Package("9.1");
            File.WriteAllText(Path.Combine(folder, "general.bat"),
                "@echo off\r\n:: starts winws.exe\r\nset \"BIN=%~dp0bin\\\"\r\n" +
                "start \"zapret: %~n0\" /min \"%BIN%winws.exe\" --wf-tcp=80,443,%GameFilter% ^\r\n" +
                "--hostlist=\"%LISTS%list-general.txt\" --new ^\r\n--dpi-desync-fake-quic=\"%bin%quic.bin\" --wf-udp=%GameFilterUDP%\r\necho winws.exe\r\n");
            var pack = new FlowsealPackage(folder, "9.1");
            // Both folders end in a separator, because the expected text puts file names directly
            // after them.
            string bin = Path.Combine(folder, "bin") + Path.DirectorySeparatorChar, lists = Path.Combine(folder, "lists") + Path.DirectorySeparatorChar;
            // The expected text shows what Arguments does with the file: it keeps only what
            // follows the quoted winws.exe, joins the caret-continued lines, and replaces %BIN%
            // (also written %bin%) and %LISTS% with the package folders. Both game filters become
            // 12. The trailing echo line contributes nothing.
            Assert.Equal("--wf-tcp=80,443,12 --hostlist=\"" + lists + "list-general.txt\" --new --dpi-desync-fake-quic=\"" + bin + "quic.bin\" --wf-udp=12",
                Engine.Arguments(pack, "general"));
            File.WriteAllText(Path.Combine(folder, "general.bat"), "@echo off\r\n:: no winws.exe here\r\n");
            // A strategy file with no winws.exe launch line is rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Engine.Arguments(pack, "general"));
        }

        [Fact]
        public async Task StrategyStartsFromASeedThatLacksTheUserLists() {
            // Seed unpacks the embedded package under packages and returns it.
            var pack = FlowsealPackage.Seed(packages);
            string lists = Path.Combine(pack.Folder, "lists");
            // An existing user list with content, which Start must leave as it is.
            File.WriteAllText(Path.Combine(lists, "list-exclude-user.txt"), "kept.example");
            File.WriteAllText(Path.Combine(pack.Folder, "user.bat"), "start \"\" \"%BIN%winws.exe\" --hostlist=\"%LISTS%list-general-user.txt\" " +
                "--hostlist-exclude=\"%LISTS%list-exclude-user.txt\" --ipset-exclude=\"%LISTS%ipset-exclude-user.txt\"\r\n");
            var engine = new Engine();
            // engine.Failure serves as the assertion message. The finally block stops the started
            // process even when the assertion fails.
            try { Assert.True(await engine.Start(new FlowsealPackage(pack.Folder, pack.Version), "user", CancellationToken.None), engine.Failure); }
            finally { engine.Stop(); }
            Assert.Equal("kept.example", File.ReadAllText(Path.Combine(lists, "list-exclude-user.txt")));
            // The missing ipset exclude list is created with non-empty content, while the missing
            // general user list is only required for the start to succeed.
            Assert.NotEmpty(File.ReadAllText(Path.Combine(lists, "ipset-exclude-user.txt")).Trim());
        }

        /// <summary>
        /// As the rows show, digit parts joined by dots are accepted, including a letter suffix on
        /// the last part. Empty, null, path-like, prefixed and five-part versions are rejected.
        /// </summary>
        [Theory]
        [InlineData("1.8.3", true)]
        [InlineData("1.9.0b", true)]
        [InlineData("10", true)]
        [InlineData("", false)]
        [InlineData(null, false)]
        [InlineData("..", false)]
        [InlineData("1.9/../x", false)]
        [InlineData("v1.9", false)]
        [InlineData("1.2.3.4.5", false)]
        public void ValidVersionAcceptsOnlyFolderSafeVersions(string version, bool valid) =>
            Assert.Equal(valid, FlowsealPackage.ValidVersion(version));

        /// <summary>
        /// A group counts only when each of its targets passed a check; unsupported checks count
        /// neither way, and targets outside both groups add to Ok and Errors only.
        /// </summary>
        [Theory]
        [InlineData("D:+++ Y:++0", "да 5/0 2 usable")]
        [InlineData("D:++0", "да 2/0 1 usable")]
        [InlineData("D:+-- D:-+- Y:---", "частично 2/7 1 usable")]
        [InlineData("D:+++ D:--- Y:+++", "частично 6/3 1 usable")]
        [InlineData("D:--- Y:--0 X:+++", "нет 3/5 0")]
        public void ScoreCountsGroupsAndNamesTheResult(string rows, string expected) {
            Score score = Tally(rows);
            // Trace of "D:+-- D:-+- Y:---": 2 passes and 7 failures. Both Discord targets have a
            // pass but the YouTube target has none, so Coverage is 1 and the result is partial.
            Assert.Equal(expected, score.Display + " " + score.Ok + "/" + score.Errors + " " + score.Coverage + (score.Usable ? " usable" : ""));
        }

        /// <summary>
        /// A skipped sweep falls back to the partial score with the most groups, then the most
        /// passed checks: c here, though a passed more checks.
        /// </summary>
        [Fact]
        public async Task SkipFallsBackToTheBestPartialScore() {
            // The three preset scores are a with 9 passes and only Discord (coverage 1), b with
            // Discord and YouTube but 3 passes, and c with both groups and 5 passes.
            Package("9.1", "a", "b", "c");
            File.WriteAllText(state + ".version", "9.1");
            var worker = Loaded();
            // These private fields are preset so that Cycle acts on a finished, skipped sweep
            // without running one.
            Member("servicesClean").SetValue(worker, true);
            Member("skip").SetValue(worker, true);
            Member("sweepScores").SetValue(worker, new Dictionary<string, Score> {
                { "a", Tally("D:+++ D:+++ D:+++ Y:---") }, { "b", Tally("D:++0 Y:+--") }, { "c", Tally("D:+++ Y:++-") } });
            try {
                // c is chosen, but it fails to start because Package writes no bin\winws.exe, and
                // the title reports that.
                Assert.Equal(60, await worker.Cycle('a', false, false, CancellationToken.None));
                Assert.Equal("Подбор пропущен · не удалось запустить c", LastLine()["title"]);
            } finally { Call(worker, "Release"); }
        }
    }
}
