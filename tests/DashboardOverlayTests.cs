/*
 * Tests of the overlay's non-WPF rules in the dashboard: the thermal alarm's severity and
 * once-per-episode sound, the overlay settings read from agent replies, and the embedded alarm
 * clip. The row filtering and expiry (Dashboard.VisibleRows) and the countdown text and placement
 * (PowerTimerOverlay) live on WPF Window types, which Mono cannot load, so they are not run here.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace VMMonitor.Tests {
    /// <summary>
    /// Checks ThermalAlarm's severity rule and its play and stop bookkeeping, with counters in
    /// place of audio, OverlaySettings.Read's parsing and range checks of the overlay_position
    /// object, and the wave header of the embedded alarm clip. Rows and settings are built by Map,
    /// so each case names only the keys it needs. The alarm tests feed Observe a level, a
    /// visibility flag and an episode key, then count how often each callback fired.
    /// </summary>
    public class DashboardOverlayTests {
        /// <summary>
        /// Even positions are keys and odd positions their values, so an even number of arguments
        /// is needed.
        /// </summary>
        static Dictionary<string, object> Map(params object[] pairs) {
            var map = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) map[(string)pairs[i]] = pairs[i + 1];
            return map;
        }

        /// <summary>
        /// Expected: 0 for level 0 or a key other than cpu or gpu; 2 when temp is present and
        /// headroom_c is at most 1, or, with no headroom_c, when imminent is set; otherwise 1. So
        /// 1.5 °C headroom outweighs imminent, and an empty temp keeps the row at 1.
        /// </summary>
        [Theory]
        [InlineData("cpu", 3, "97", 0.5, false, 2)]
        [InlineData("gpu", 1, "97", 1.0, false, 2)]
        [InlineData("cpu", 2, "97", null, true, 2)]
        [InlineData("cpu", 2, "97", null, false, 1)]
        [InlineData("cpu", 2, "97", 1.5, true, 1)]
        [InlineData("cpu", 2, "", 0.0, true, 1)]
        [InlineData("cpu", 0, "97", 0.0, true, 0)]
        [InlineData("ram", 2, "97", 0.0, true, 0)]
        public void SeverityNeedsCpuOrGpuAlarmAndTemperatureWithinOneDegree(string key, int level, string temp, object headroom, bool imminent, int expected) {
            var row = Map("key", key, "level", level, "temp", temp, "imminent", imminent);
            // A null headroom leaves the key out entirely, so the imminent flag decides.
            if (headroom != null) row["headroom_c"] = headroom;
            Assert.Equal(expected, ThermalAlarm.Severity(row));
        }

        [Fact]
        public void AlarmSoundsOncePerEpisodeAndStopsWhenHiddenOrCooled() {
            int played = 0, stopped = 0;
            var alarm = new ThermalAlarm(() => played++, () => stopped++);
            // Level 1 never plays; the first level 2 plays once, a repeat in episode "a" stays
            // silent, and falling back to 1 stops nothing.
            alarm.Observe(1, true, "a");
            alarm.Observe(2, true, "a");
            alarm.Observe(2, true, "a");
            alarm.Observe(1, true, "a");
            Assert.Equal((1, 0), (played, stopped));
            // Hiding stops the sound, and showing it again in the same episode does not replay.
            alarm.Observe(2, false, "a");
            alarm.Observe(2, true, "a");
            Assert.Equal((1, 1), (played, stopped));
            // A new episode "b" plays again and level 0 stops it; a second 0 and Dispose add no
            // further stop.
            alarm.Observe(2, true, "b");
            alarm.Observe(0, true, "b");
            Assert.Equal((2, 2), (played, stopped));
            alarm.Observe(0, true, "b");
            alarm.Dispose();
            Assert.Equal(2, stopped);
        }

        [Fact]
        public void AlarmWithoutEpisodeRearmsOnlyAfterLevelZero() {
            int played = 0, stopped = 0;
            var alarm = new ThermalAlarm(() => played++, () => stopped++);
            // With no episode key, hiding and showing again does not replay; only a level-0
            // observation rearms, after which level 2 plays a second time, and stopped ends at 2
            // after Dispose.
            alarm.Observe(2, true, null);
            alarm.Observe(2, false, null);
            alarm.Observe(2, true, null);
            Assert.Equal(1, played);
            alarm.Observe(0, false, null);
            alarm.Observe(2, true, null);
            Assert.Equal(2, played);
            alarm.Dispose();
            Assert.Equal(2, stopped);
        }

        [Fact]
        public void OverlaySettingsReadTakesPositionThemeAndProfile() {
            // Numbers and numeric strings both parse (y "90"); a profile makes HasProfile true,
            // and its leading "off" makes Enabled false.
            var read = OverlaySettings.Read(Map("overlay_position", Map("x", 12, "y", "90", "monitor", 2, "opacity", 15, "theme", "pixel", "profile", "off:cpu:left:bars")));
            Assert.Equal((12, 90, 2, 15, "pixel", "off:cpu:left:bars", true, false),
                (read.X, read.Y, read.Monitor, read.Opacity, read.Theme, read.Profile, read.HasProfile, read.Enabled));
            // Missing monitor, opacity and profile give monitor 0, opacity 100, the default
            // profile and enabled; the unknown theme "neon" falls back to "classic".
            read = OverlaySettings.Read(Map("overlay_position", Map("x", 0, "y", 100, "theme", "neon")));
            Assert.Equal((0, 0, 100, "classic", OverlaySettings.DefaultProfile, false, true),
                (read.Monitor, read.X, read.Opacity, read.Theme, read.Profile, read.HasProfile, read.Enabled));
            // A position given as a plain string instead of an object is refused with null.
            Assert.Null(OverlaySettings.Read(Map("overlay_position", "50,50")));
            // A profile with too few fields, an empty field or a comma-joined list is replaced by
            // the default profile rather than refused.
            foreach (var profile in new[] { "on:cpu:left", "on::left:graph", "on:cpu,fan:left:graph" })
                Assert.Equal(OverlaySettings.DefaultProfile, OverlaySettings.Read(Map("overlay_position", Map("x", 1, "y", 1, "profile", profile))).Profile);
        }

        [Theory]
        [InlineData("x", 101)]
        [InlineData("x", -1)]
        [InlineData("x", null)]
        [InlineData("y", "5.5")]
        [InlineData("monitor", 65536)]
        [InlineData("opacity", 14)]
        [InlineData("opacity", 101)]
        public void OverlaySettingsReadRejectsOutOfRangeValues(string key, object value) {
            // Starts from a valid position, then breaks one key: x must be present and within 0 to
            // 100, y a whole number, monitor below 65536, opacity 15 to 100.
            var position = Map("x", 50, "y", 50, "monitor", 0, "opacity", 80);
            if (value == null) position.Remove(key); else position[key] = value;
            Assert.Null(OverlaySettings.Read(Map("overlay_position", position)));
        }

        [Fact]
        public void AlarmClipIsEmbeddedAsPcmWave() {
            // The clip is looked up among the dashboard assembly's manifest resources by its bare
            // file name.
            using (Stream clip = typeof(ThermalAlarm).Assembly.GetManifestResourceStream("thermal-critical.wav")) {
                Assert.NotNull(clip);
                // Bytes 0 to 3 must read RIFF, bytes 8 to 15 WAVEfmt and a space, and the
                // little-endian word at 20, the fmt chunk's audio format, must be 1, which is
                // uncompressed PCM.
                var header = new BinaryReader(clip).ReadBytes(22);
                Assert.Equal("RIFF WAVEfmt ", Encoding.ASCII.GetString(header, 0, 4) + " " + Encoding.ASCII.GetString(header, 8, 8));
                Assert.Equal(1, header[20] | header[21] << 8);
            }
        }
    }
}
