/*
 * Starts the program and owns what lives beside the dashboard window: the tray icon with its menu,
 * its notifications and the orderly shutdown. Main creates the WPF application with explicit
 * shutdown, because closing the window only hides it, then the tray and the dashboard. Started with
 * --cleanup, as an uninstaller does, it removes the per-user data instead and exits.
 */
using System;
using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace VMMonitor {
    internal static class Shell {
        static Dashboard dashboard;
        /// <summary>
        /// Null until Main creates it and again after Shutdown; RefreshTray and Notify skip their
        /// work while it is null.
        /// </summary>
        public static WinForms.NotifyIcon Tray { get; private set; }

        /// <summary>
        /// Exit codes: 0 normal end or cleanup done, 1 the cleanup failed; its message goes to
        /// standard error for the uninstaller's log.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--cleanup") {
                try { ProfileCleanup.Remove(); return 0; }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }
            var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add("Открыть VM monitoring", null, (s, e) => Open());
            // Shown only while a power timer is active; a failed cancel is told in a balloon.
            var cancelTimer = menu.Items.Add("Отменить таймер выключения", null, async (s, e) => {
                try { if (dashboard?.PowerTimerId is string id) await dashboard.CancelPowerTimer(id); }
                catch (Exception ex) { Notify("VM monitoring · таймер не отменён", ex.Message); }
            });
            menu.Opening += (s, e) => cancelTimer.Visible = dashboard?.PowerTimerId != null;
            menu.Items.Add("Выйти", null, (s, e) => Shutdown());
            Tray = new WinForms.NotifyIcon { Icon = SystemIcons.Application, Text = "VM monitoring", ContextMenuStrip = menu, Visible = true };
            Tray.MouseClick += (s, e) => { if (e.Button == WinForms.MouseButtons.Left) Open(); };
            Tray.MouseMove += async (s, e) => await dashboard.RefreshTrayOnHover();
            dashboard = new Dashboard();
            dashboard.Initialize();
            dashboard.Show();
            return application.Run();
        }

        static void Open() {
            dashboard.Show();
            if (dashboard.WindowState == WindowState.Minimized) dashboard.WindowState = WindowState.Normal;
            dashboard.Activate();
        }

        /// <summary>
        /// A balloon from the tray icon; nothing happens when there is no tray.
        /// </summary>
        public static void Notify(string title, string text) { Tray?.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.Info); }

        /// <summary>
        /// Finish may run only once, because it disposes the dashboard's cancellation source, so a
        /// second Shutdown returns at once.
        /// </summary>
        public static void Shutdown() {
            if (dashboard == null) return;
            Dashboard finishing = dashboard;
            dashboard = null;
            finishing.Finish();
            Tray?.Dispose();
            Tray = null;
            Application.Current.Shutdown();
        }
    }
}
