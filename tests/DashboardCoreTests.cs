/*
 * Tests of the dashboard's core that runs without WPF: Data's reading rules, OwnerAgent against the
 * stand-in agent (copied to agent\ beside the tests, as beside VMMonitor.exe), Edition's rules and
 * the signed update envelopes, checked with the placeholder key whose private half is
 * release-test-key.xml, and the profile cleanup. They share one class because the agent, Edition
 * and cleanup tests set environment variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VMMonitor.Tests {
    /// <summary>
    /// Exercises the dashboard pieces that need no window: Data's parsing, typed readers and
    /// serializer, a live OwnerAgent round trip over HTTP, Edition's port, package-URL and
    /// event-name rules, the profile cleanup, and signature checks on update manifests. Every test
    /// that sets PCMON_PORT, VMMON_DESKTOP_DATA or XDG_DATA_HOME clears it again in a finally
    /// block, so a failed assertion does not carry a value into the next test. The agent and update
    /// tests take VMMonitorAgent.exe and release-test-key.xml from the test base directory.
    /// </summary>
    public class DashboardCoreTests {
        [Fact]
        public void DataReadsValuesNullSafeAndInvariant() {
            // The map mixes a number, a numeric string, a bool, a null, an empty object, a
            // non-numeric string and an array whose middle item is not an object, so each reader
            // meets every shape.
            var map = Data.Parse("{\"n\":1.5,\"s\":\"2.5\",\"t\":true,\"z\":null,\"o\":{},\"w\":\"x\",\"rows\":[{\"a\":1},2,{\"b\":2}]}");
            // L writes 1.5 with a dot whatever the current culture, and gives an empty string for
            // an object value.
            Assert.Equal("1.5", Data.L(map, "n"));
            Assert.Equal("", Data.L(map, "o"));
            // A null map yields the supplied fallback instead of throwing.
            Assert.Equal("f", Data.L(null, "n", "f"));
            // N parses the string "2.5" as a number; a null or unparsable value returns the given
            // default (NaN, 7).
            Assert.Equal(2.5, Data.N(map, "s"));
            Assert.Equal(double.NaN, Data.N(map, "z", double.NaN));
            Assert.Equal(7, Data.N(map, "w", 7));
            // A bool is not taken as a number, so true reads as the default 0 rather than 1.
            Assert.Equal(0, Data.N(map, "t"));
            // B is true only for a real boolean; the string "2.5" reads false.
            Assert.True(Data.B(map, "t"));
            Assert.False(Data.B(map, "s"));
            // Rows keeps the two object items and skips the bare 2, giving a count of 2.
            Assert.Equal(2, Data.Rows(map, "rows").Count);
            // A typed array of dictionaries must be accepted as rows too, not only a parsed list.
            map["rows"] = new[] { new Dictionary<string, object>() };
            Assert.Single(Data.Rows(map, "rows"));
            // A missing key gives a new empty list on each call, so one caller adding to it cannot
            // change what the next caller sees.
            Assert.NotSame(Data.Rows(map, "none"), Data.Rows(map, "none"));
        }

        [Theory]
        [InlineData("{\"a\":1} x")]
        [InlineData("[1,2]")]
        [InlineData("null")]
        public void DataParseRefusesWhatIsNotAnObject(string json) {
            // Trailing text, a top-level array and a bare null are all refused; either exception
            // type passes, and a failing check reports the thrown type's name, or nothing if none
            // was thrown.
            var ex = Record.Exception(() => Data.Parse(json));
            Assert.True(ex is ArgumentException || ex is InvalidOperationException, ex?.GetType().Name);
        }

        [Fact]
        public void DataSerializesOneLineAndClampsTimes() {
            // Serialize writes the newline as the escape \n, so the whole object stays on one
            // line.
            Assert.Equal("{\"op\":\"add\",\"path\":\"a\\nb\"}", Data.Serialize(new { op = "add", path = "a\nb" }));
            // NaN clamps to the Unix epoch and 1e20 to 253402300799 seconds, the largest Unix time
            // DateTimeOffset accepts, both read as local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(0).LocalDateTime, Data.LocalTime(double.NaN));
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(253402300799).LocalDateTime, Data.LocalTime(1e20));
        }

        [Fact]
        public async Task OwnerAgentReadsWritesAndReportsErrorsFromTheAgent() {
            // OwnerAgent starts the agent from agent\ beside the running assembly, so the built
            // VMMonitorAgent.exe is copied there, overwriting an earlier copy.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMMonitorAgent.exe"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent", "VMMonitorAgent.exe"), true);
            // Port 0 makes the system pick a free loopback port; the listener is stopped at once
            // so the agent can bind that port, handed over through PCMON_PORT.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("PCMON_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            listener.Stop();
            var agent = new OwnerAgent();
            try {
                agent.Start();
                Dictionary<string, object> status = null;
                // The agent needs time to start listening, so status is asked up to 100 times, 100
                // ms apart (about 10 s), taking a refused connection as not ready yet.
                for (int i = 0; status == null && i < 100; i++) {
                    try { status = await agent.Request("status"); } catch (System.Net.Http.HttpRequestException) { await Task.Delay(100); }
                }
                // A fresh agent starts with control off; the control request turns it on and the
                // next status must show it.
                Assert.False(Data.B(status, "control_enabled"));
                await agent.Request("control", new { enabled = true });
                Assert.True(Data.B(await agent.Request("status"), "control_enabled"));
                // An unknown pairing id makes the agent answer 404, which Request raises as
                // AgentRequestException carrying the status and a non-empty message.
                var error = await Assert.ThrowsAsync<AgentRequestException>(() => agent.Request("pair/x/approve", new { }));
                Assert.Equal(404, error.Status);
                Assert.NotEmpty(error.Message);
            } finally {
                // Dispose stops the agent, and the port variable is cleared even when an assertion
                // failed.
                agent.Dispose();
                Environment.SetEnvironmentVariable("PCMON_PORT", null);
            }
        }

        /// <summary>
        /// AgentPort takes PCMON_PORT only when it parses to a port in range; 0, 70000 and a
        /// non-number each fall back to 18764.
        /// </summary>
        [Theory]
        [InlineData("2000", 2000)]
        [InlineData("0", 18764)]
        [InlineData("70000", 18764)]
        [InlineData("x", 18764)]
        public void EditionPortFallsBackOutsideTheRange(string value, int port) {
            Environment.SetEnvironmentVariable("PCMON_PORT", value);
            try { Assert.Equal(port, Edition.AgentPort); } finally { Environment.SetEnvironmentVariable("PCMON_PORT", null); }
        }

        /// <summary>
        /// Accepted: the expected host or a subdomain of it, with a three-part version in the file
        /// name matching the given one; two or four version parts, or another host, are refused.
        /// </summary>
        [Theory]
        [InlineData("https://monitor.example/downloads/VMMonitor-Windows-1.2.3-x64.msi", "1.2.3", true)]
        [InlineData("https://updates.monitor.example/downloads/VMMonitor-Windows-1.2.3-x64.msi", "1.2.3", true)]
        [InlineData("https://monitor.example/downloads/VMMonitor-Windows-1.2-x64.msi", "1.2", false)]
        [InlineData("https://monitor.example/downloads/VMMonitor-Windows-1.2.3.4-x64.msi", "1.2.3.4", false)]
        [InlineData("https://other.example/downloads/VMMonitor-Windows-1.2.3-x64.msi", "1.2.3", false)]
        public void EditionAcceptsOnlyItsOwnThreePartPackageUrl(string url, string version, bool accepted) {
            Assert.Equal(accepted, Edition.PackageUrl(new Uri(url), new Version(version)));
        }

        [Fact]
        public void EditionScopesEventNamesOnlyInFixtureRuns() {
            // Without the fixture variable the name is the fixed Local\ name with no suffix.
            Assert.Equal(@"Local\DalvoVia.VMMonitor.LauncherBusy.2", Edition.EventName("LauncherBusy"));
            Environment.SetEnvironmentVariable("VMMON_DESKTOP_DATA", "/tmp/fixture");
            // With VMMON_DESKTOP_DATA set, a 16-hex-digit suffix is added; the same path in other
            // letter case gives the same suffix and a different path a different one, so runs with
            // different data folders get distinct events.
            try {
                string scoped = Edition.EventName("LauncherBusy");
                Assert.Matches(@"^Local\\DalvoVia\.VMMonitor\.LauncherBusy\.2\.[0-9A-F]{16}$", scoped);
                Environment.SetEnvironmentVariable("VMMON_DESKTOP_DATA", "/TMP/FIXTURE");
                Assert.Equal(scoped, Edition.EventName("LauncherBusy"));
                Environment.SetEnvironmentVariable("VMMON_DESKTOP_DATA", "/tmp/other");
                Assert.NotEqual(scoped, Edition.EventName("LauncherBusy"));
            } finally { Environment.SetEnvironmentVariable("VMMON_DESKTOP_DATA", null); }
        }

        /// <summary>
        /// VMMonitor.exe --cleanup with the profile under a temporary XDG_DATA_HOME (Mono's local
        /// application data); the fixture variable skips the network helper's withdrawal.
        /// </summary>
        [Fact]
        public void CleanupRemovesTheDesktopFlagsAndTheirFolder() {
            // A unique folder per run keeps earlier runs out of the way, and both variables point
            // at it so Edition.Profile resolves inside it.
            string home = Path.Combine(Path.GetTempPath(), "cleanup-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Environment.SetEnvironmentVariable("VMMON_DESKTOP_DATA", home);
            try {
                string desktop = Path.Combine(Edition.Profile, "desktop");
                Directory.CreateDirectory(desktop);
                // Three empty flag files fill the desktop folder; Remove must delete the files and
                // the folder itself.
                foreach (string flag in new[] { "agreement-v2.accepted", "graphs-show-empty", "pair-intro.done" }) File.WriteAllText(Path.Combine(desktop, flag), "");
                ProfileCleanup.Remove();
                Assert.False(Directory.Exists(desktop));
            } finally {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                Environment.SetEnvironmentVariable("VMMON_DESKTOP_DATA", null);
                Directory.Delete(home, true);
            }
        }

        /// <summary>
        /// A manifest signed with the test key, as the update server would send it.
        /// </summary>
        static string Envelope(string version, int code, bool tamper = false) {
            // Only version and versionCode vary between calls; size is always 10 and sha256 is 64
            // 'a' characters.
            string payload = "{\"version\":\"" + version + "\",\"versionCode\":" + code + ",\"size\":10,\"url\":\"https://monitor.example/downloads/VMMonitor-Windows-" + version + "-x64.msi\",\"sha256\":\"" + new string('a', 64) + "\"}";
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            using (var rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "release-test-key.xml")));
                // The signature is SHA-256 with PKCS#1 v1.5 padding over the exact payload bytes.
                byte[] signature = rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Flipping the low bit of byte 1 after signing turns the opening quote of
                // "version" into '#', so the bytes no longer match the signature while keeping
                // their length.
                if (tamper) bytes[1] ^= 1;
                return Data.Serialize(new { payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature) });
            }
        }

        [Fact]
        public void UpdateEnvelopeNeedsTheSignatureAndANewerVersion() {
            // SignedPackage checks the signature and reads the payload; Verify also demands a
            // newer release, so a version equal to Data.Version or a code equal to
            // Data.VersionCode each yield null.
            var package = UpdatePackage.SignedPackage(Envelope("9.8.7", 100));
            Assert.Equal("9.8.7", package.Version);
            Assert.Equal(10, package.Size);
            Assert.NotNull(UpdatePackage.Verify(Envelope("9.8.7", 100)));
            Assert.Null(UpdatePackage.Verify(Envelope(Data.Version, 100)));
            Assert.Null(UpdatePackage.Verify(Envelope("9.8.7", Data.VersionCode)));
            // A tampered payload makes SignedPackage throw CryptographicException rather than
            // return null.
            Assert.Throws<CryptographicException>(() => UpdatePackage.SignedPackage(Envelope("9.8.7", 100, true)));
        }
    }
}
