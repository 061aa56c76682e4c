/*
 * Sounds the critical-temperature clip once per overheating episode and silences it when the
 * reading falls back or the monitor is hidden. Severity turns a sensor row into 0, 1 or 2, and
 * Observe is fed that level on each update and decides when to call the play and stop actions.
 * Those actions default to the embedded wave resource and can be replaced through the second
 * constructor.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Media;

namespace VMMonitor {
    internal sealed class ThermalAlarm : IDisposable {
        readonly Action play;
        readonly Action stop;
        SoundPlayer player;
        Stream clip;
        string episode;
        bool announced;
        bool audible;

        internal ThermalAlarm() {
            play = PlayClip;
            stop = StopClip;
        }

        internal ThermalAlarm(Action play, Action stop) {
            this.play = play;
            this.stop = stop;
        }

        /// <summary>
        /// Returns 0 unless key is cpu or gpu and level is above 0. A result of 2 needs a nonempty
        /// temp and headroom of at most 1, with 1 as the headroom_c default when imminent is set
        /// and infinity otherwise; example: level 3, temp "97", headroom_c 0.5 gives 2.
        /// </summary>
        internal static int Severity(System.Collections.Generic.Dictionary<string, object> row) {
            var key = Data.L(row, "key", "");
            if ((key != "cpu" && key != "gpu") || Data.N(row, "level", 0) <= 0) return 0;
            var headroom = Data.N(row, "headroom_c", Data.B(row, "imminent") ? 1 : double.PositiveInfinity);
            return Data.L(row, "temp", "").Length > 0 && headroom <= 1 ? 2 : 1;
        }

        internal void Observe(int level, bool visible, string currentEpisode) {
            // announced is reset when a different episode id arrives, or, with no id, when the
            // level drops to 0, so each episode sounds at most once; level 1 neither starts nor
            // stops the sound.
            if (currentEpisode != null ? currentEpisode != episode : level == 0) announced = false;
            episode = currentEpisode;
            if (!visible || level == 0) {
                if (audible) {
                    stop();
                    audible = false;
                }
                return;
            }
            if (level != 2 || announced) return;
            announced = true;
            play();
            audible = true;
        }

        void PlayClip() {
            // Any earlier player and stream are released first, so at most one clip plays.
            StopClip();
            try {
                clip = typeof(ThermalAlarm).Assembly.GetManifestResourceStream("thermal-critical.wav");
                if (clip == null) return;
                player = new SoundPlayer(clip);
                player.Load();
                player.Play();
            } catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is TimeoutException || ex is Win32Exception) {
                StopClip();
            }
        }

        void StopClip() {
            if (player != null) {
                player.Stop();
                player.Dispose();
                player = null;
            }
            if (clip != null) clip.Dispose();
            clip = null;
        }

        public void Dispose() {
            if (audible) stop();
            audible = false;
        }
    }
}
