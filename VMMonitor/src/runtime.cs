/*
 * Brings together four parts of the companion: a revocation check against a signed list, control
 * of a separate update helper, a break-apart animation of a captured overlay, and a window for
 * dragging the overlay into place. HomeRevocation.Allows downloads the list and passes the bytes
 * to CheckAndRemember. That method parses the list with ReadList and Number, compares it with a
 * baseline and with the copy kept in the profile, then writes it under a lock file before
 * reporting whether the certificate is absent from it. LauncherClient starts the helper and learns
 * its outcome through a shared result file and a named event. OverlayBreakup must be built from a
 * laid-out surface and then started; it calls its completion callback once. OverlayPlacementWindow
 * stores the dragged position as two whole percentages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Rectangle = System.Drawing.Rectangle;
namespace VMMonitor
{
    /// <summary>
    /// Accepts a downloaded list only if it is signed by the given authority, is within its
    /// validity window and is not older than either the baseline or the retained copy. The answer
    /// is then whether the leaf certificate is missing from that list.
    /// </summary>
    internal static class HomeRevocation
    {
        /// <summary>
        /// X509Encoding, SubjectCrl and IssuerCertificate are passed straight to crypt32.
        /// MaximumSize caps both downloaded and retained lists at 1 MiB.
        /// </summary>
        const int X509Encoding = 1, SubjectCrl = 3, IssuerCertificate = 2, MaximumSize = 1 << 20;
        const string DistributionPoint = "http://203.0.113.10:8444/home.crl";
        static class Native
        {
            [DllImport("crypt32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)] internal static extern IntPtr CertFindExtension(string oid, uint count, IntPtr extensions);
            [DllImport("crypt32.dll")] internal static extern IntPtr CertCreateCRLContext(int encoding, byte[] bytes, int length);
            [DllImport("crypt32.dll")] internal static extern bool CertFreeCRLContext(IntPtr crl);
            [DllImport("crypt32.dll")] internal static extern bool CryptVerifyCertificateSignatureEx(IntPtr provider, int encoding, int kind, IntPtr subject, int issuerKind, IntPtr issuer, int flags, IntPtr reserved);
            [DllImport("crypt32.dll")] internal static extern int CertVerifyCRLTimeValidity(IntPtr time, IntPtr info);
            [DllImport("crypt32.dll")] internal static extern bool CertFindCertificateInCRL(IntPtr certificate, IntPtr crl, int flags, IntPtr reserved, out IntPtr entry);
        }
        /// <summary>
        /// These sequential layouts are read with Marshal.PtrToStructure from pointers that crypt32
        /// returns, so field order and widths must match the native structures exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Blob { public uint Size; public IntPtr Data; }
        [StructLayout(LayoutKind.Sequential)] struct Extension { public IntPtr Oid; public int Critical; public Blob Value; }
        [StructLayout(LayoutKind.Sequential)] struct NativeTime { public uint Low; public uint High; }
        [StructLayout(LayoutKind.Sequential)] struct Algorithm { public IntPtr Oid; public Blob Parameters; }
        /// <summary>
        /// Only ThisUpdate and the extension fields are read. The fields before them still have to
        /// be declared so that those offsets line up.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct CrlInfo
        {
            public uint Version; public Algorithm Signature; public Blob Issuer; public NativeTime ThisUpdate; public NativeTime NextUpdate;
            public uint EntryCount; public IntPtr Entries; public uint ExtensionCount; public IntPtr Extensions;
        }
        [StructLayout(LayoutKind.Sequential)] struct CrlContext { public uint Encoding; public IntPtr Data; public uint Size; public IntPtr Info; public IntPtr Store; }
        /// <summary>
        /// Holds a parsed list together with its exact bytes. Issued is the raw 64-bit ThisUpdate
        /// time, so comparing values orders lists by issue time.
        /// </summary>
        sealed class SignedList
        {
            public string Number; public ulong Issued; public bool Current, Allows; public byte[] Bytes;
            /// <summary>
            /// Rejects a missing previous list and any list issued earlier. At the same issue time
            /// it needs a strictly higher number, or the same number with identical bytes. Example:
            /// previous number ...05, new ...06 gives true; new ...05 with different bytes gives
            /// false.
            /// </summary>
            public bool AtLeast(SignedList previous) { if (previous == null || Issued < previous.Issued) return false; int c = string.CompareOrdinal(Number, previous.Number); return c > 0 || c == 0 && Bytes.SequenceEqual(previous.Bytes); }
        }
        /// <summary>
        /// Returns the number in the extension with this OID as 40 upper-case hex digits, or null
        /// if the extension is absent or not a canonical DER INTEGER. The zero padding makes
        /// CompareOrdinal in AtLeast agree with numeric order.
        /// </summary>
        static string Number(CrlInfo info)
        {
            IntPtr cookie = Native.CertFindExtension("2.5.29.20", info.ExtensionCount, info.Extensions);
            if (cookie == IntPtr.Zero) return null;
            Blob value = ((Extension)Marshal.PtrToStructure(cookie, typeof(Extension))).Value;
            // Two header bytes plus between 1 and 21 content bytes; that is 20 digit bytes plus an
            // optional leading zero.
            if (value.Size < 3 || value.Size > 23) return null;
            var data = new byte[(int)value.Size]; Marshal.Copy(value.Data, data, 0, data.Length);
            // Requires the INTEGER tag, a short-form length covering the rest of the blob, and a
            // non-negative value (top bit of the first content byte clear).
            if (data[0] != 2 || data[1] != data.Length - 2 || (data[2] & 0x80) != 0) return null;
            int start = 2;
            // A leading zero byte is allowed only when the next byte has its top bit set, so each
            // value has exactly one encoding. Example: 02 02 00 80 is accepted, starts at index 3
            // and yields "80" padded to 40 characters.
            if (data.Length > 3 && data[2] == 0) { if ((data[3] & 0x80) == 0) return null; start++; }
            if (data.Length - start > 20) return null;
            return BitConverter.ToString(data, start).Replace("-", "").PadLeft(40, '0');
        }
        /// <summary>
        /// Returns null for empty, oversized, unparsable or wrongly signed input. On success the
        /// list records whether the leaf certificate has an entry in it.
        /// </summary>
        static SignedList ReadList(X509Certificate2 certificate, X509Certificate2 authority, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumSize) return null;
            IntPtr crl = Native.CertCreateCRLContext(X509Encoding, bytes, bytes.Length);
            if (crl == IntPtr.Zero) return null;
            try
            {
                var context = (CrlContext)Marshal.PtrToStructure(crl, typeof(CrlContext));
                IntPtr entry;
                // The signature is checked against the authority's certificate before anything
                // else is trusted. A null entry from CertFindCertificateInCRL means the leaf is
                // not listed.
                if (!Native.CryptVerifyCertificateSignatureEx(IntPtr.Zero, X509Encoding, SubjectCrl, crl, IssuerCertificate, authority.Handle, 0, IntPtr.Zero) || !Native.CertFindCertificateInCRL(certificate.Handle, crl, 0, IntPtr.Zero, out entry)) return null;
                var info = (CrlInfo)Marshal.PtrToStructure(context.Info, typeof(CrlInfo));
                string number = Number(info);
                if (number == null) return null;
                // Current is true only when CertVerifyCRLTimeValidity returns 0, meaning the
                // present time falls between ThisUpdate and NextUpdate.
                return new SignedList { Number = number, Issued = ((ulong)info.ThisUpdate.High << 32) | info.ThisUpdate.Low, Current = Native.CertVerifyCRLTimeValidity(IntPtr.Zero, context.Info) == 0, Allows = entry == IntPtr.Zero, Bytes = bytes };
            }
            finally { GC.KeepAlive(authority); GC.KeepAlive(certificate); Native.CertFreeCRLContext(crl); }
        }
        /// <summary>
        /// Opens the lock file with no sharing, so only one process at a time gets past this point.
        /// It retries up to 20 more times, 25 ms apart, but only for the IOException whose low
        /// HRESULT word is 32; any other error propagates.
        /// </summary>
        static FileStream LockFile(string path)
        {
            int tries = 0;
            while (true)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException e) when ((e.HResult & 0xffff) == 32 && tries++ < 20) { Thread.Sleep(25); }
            }
        }
        /// <summary>
        /// Returns false unless the fetched list is valid, current and at least as new as the
        /// baseline. A baseline that does not parse also gives false, because AtLeast rejects a
        /// null previous list.
        /// </summary>
        internal static bool CheckAndRemember(X509Certificate2 leaf, X509Certificate2 ca, byte[] bytes, string profile, byte[] baseline)
        {
            SignedList fetched = ReadList(leaf, ca, bytes);
            if (fetched == null || !fetched.Current || !fetched.AtLeast(ReadList(leaf, ca, baseline))) return false;
            try
            {
                Directory.CreateDirectory(profile);
                string path = Path.Combine(profile, "home-revocation.crl");
                // Everything from reading the retained copy to replacing it happens under this
                // lock, so two processes cannot both compare against the same old copy.
                using (LockFile(path + ".lock"))
                {
                    bool exists = true;
                    try
                    {
                        using (var stream = File.OpenRead(path))
                        using (var reader = new BinaryReader(stream))
                        {
                            // A retained file that is empty or larger than MaximumSize makes the
                            // whole check fail and is not overwritten.
                            if (stream.Length < 1 || stream.Length > MaximumSize) return false;
                            var retained = reader.ReadBytes((int)stream.Length);
                            // If the bytes are unchanged, the answer comes from the fetched list
                            // and nothing is written.
                            if (retained.SequenceEqual(bytes)) return fetched.Allows;
                            // A retained copy that is newer, or that does not parse for this
                            // certificate pair, blocks the fetched list.
                            if (!fetched.AtLeast(ReadList(leaf, ca, retained))) return false;
                        }
                    }
                    catch (FileNotFoundException) { exists = false; }
                    // A unique temporary name lets the file be fully written and flushed before it
                    // takes the retained file's place.
                    string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            stream.Write(bytes, 0, bytes.Length);
                            // Flush(true) pushes the data to disk before the rename, so a crash
                            // cannot leave a half-written retained file.
                            stream.Flush(true);
                        }
                        // File.Replace needs an existing target and File.Move needs a missing one.
                        // The finally then removes any temporary file that was left behind.
                        if (exists) File.Replace(temporary, path, null); else File.Move(temporary, path);
                    }
                    finally { File.Delete(temporary); }
                    return fetched.Allows;
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Any network failure, non-200 status, or missing or oversized Content-Length gives false.
        /// </summary>
        internal static bool Allows(X509Certificate2 leaf, X509Certificate2 authority, string profile, byte[] baseline)
        {
            // No proxy, no redirects, no cache, and 3-second limits per operation, so only this
            // exact address is contacted and every answer is fresh.
            var request = (HttpWebRequest)WebRequest.Create(DistributionPoint); request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 3000; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            try
            {
                // The token aborts the request after 3 seconds in total, which also bounds slow
                // reads that the per-operation timeouts would allow.
                using (var deadline = new CancellationTokenSource(3000))
                using (deadline.Token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength < 1 || response.ContentLength > MaximumSize) return false;
                    using (var reader = new BinaryReader(response.GetResponseStream()))
                    {
                        // ReadBytes can return fewer bytes if the stream ends early, so the length
                        // is compared with Content-Length before the bytes are checked.
                        var bytes = reader.ReadBytes((int)response.ContentLength);
                        return bytes.Length == response.ContentLength && CheckAndRemember(leaf, authority, bytes, profile, baseline);
                    }
                }
            }
            catch (WebException) { return false; }
            catch (IOException) { return false; }
        }
    }
    /// <summary>
    /// Starts the update helper next to the executable and reads its outcome from
    /// launcher-result.json in the desktop profile.
    /// </summary>
    internal static class LauncherClient
    {
        internal static string PathToLauncher { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VMMonitorLauncher.exe"); } }
        internal static bool Enabled { get { return !Edition.SkipUpdate && !Edition.IsFixture; } }
        static ProcessStartInfo Command(string arguments) { return new ProcessStartInfo(PathToLauncher, arguments) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }; }
        /// <summary>
        /// Returns true only when a process was started. Disposing the Process object releases the
        /// handle without stopping the helper.
        /// </summary>
        internal static bool TryStart(string arguments)
        {
            try { using (var process = Process.Start(Command(arguments))) return process != null; }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is IOException) { return false; }
        }
        /// <summary>
        /// A missing event counts as not busy. WaitOne(0) tests the event's state without blocking.
        /// </summary>
        static bool WorkerBusy()
        {
            EventWaitHandle worker;
            if (!EventWaitHandle.TryOpenExisting(Edition.EventName("LauncherBusy"), out worker)) return false;
            using (worker) return worker.WaitOne(0);
        }
        static Dictionary<string, object> ReadResult(string file)
        {
            try
            {
                // The share flags let the helper keep writing to or deleting the file while it is
                // read. Files over 16384 bytes are ignored, and any listed error gives null.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var reader = new StreamReader(stream)) { if (stream.Length > 16384) return null; return Data.Parse(reader.ReadToEnd()); }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException) { return null; }
        }
        internal static string LastCheckMessage()
        {
            var result = ReadResult(Path.Combine(Edition.DesktopProfile, "launcher-result.json"));
            long at;
            // The upper bound is the largest value DateTimeOffset.FromUnixTimeSeconds accepts, so
            // a malformed time gives an empty message instead of an exception.
            if (result == null || !long.TryParse(Data.L(result, "at", ""), out at) || at <= 0 || at > 253402300799) return "";
            string time = DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("g");
            // Only the statuses installed, current and failed produce text; any other status gives
            // an empty string.
            switch (Data.L(result, "status", ""))
            {
                case "installed": return "Помощник установил версию " + Data.L(result, "version", "") + " · " + time;
                case "current": return "Помощник проверил обновления · " + time;
                case "failed": return "Последняя проверка или установка не удалась · " + time + ". Следующая проверка — при запуске.";
                default: return "";
            }
        }
        /// <summary>
        /// Returns the helper's status for this request, "failed" if the helper exits with a
        /// non-zero code, or "deferred" once it exits cleanly and the work looks handed off.
        /// Cancellation surfaces as an exception from Task.Delay.
        /// </summary>
        internal static async Task<string> UpdateWhileRunning(bool tray, CancellationToken cancellation)
        {
            string request = Guid.NewGuid().ToString("N");
            var start = Command(tray ? "--background --tray" : "--background");
            // The owner process id and a fresh request id go to the helper through environment
            // variables. The id lets this loop ignore results written for earlier requests.
            using (Process owner = Process.GetCurrentProcess()) start.EnvironmentVariables["VMMON_LAUNCH_OWNER_PID"] = owner.Id.ToString(CultureInfo.InvariantCulture);
            start.EnvironmentVariables["VMMON_LAUNCH_REQUEST"] = request;
            // Checked before Process.Start so that a cancelled call never launches the helper.
            cancellation.ThrowIfCancellationRequested();
            string file = Path.Combine(Edition.DesktopProfile, "launcher-result.json");
            using (Process launcher = Process.Start(start))
            {
                if (launcher == null) throw new IOException("Не удалось запустить помощник обновлений.");
                bool sawWorker = false;
                var started = Stopwatch.StartNew();
                while (true)
                {
                    await Task.Delay(500, cancellation);
                    var result = ReadResult(file);
                    // The result file is checked before exit codes, so a matching result wins even
                    // if the helper has already exited.
                    if (result != null && Data.L(result, "request", "") == request) return Data.L(result, "status", "");
                    if (launcher.HasExited && launcher.ExitCode != 0) return "failed";
                    // Example: the helper exits with code 0 after 1 s and the busy event is seen
                    // at 1.5 s. The first poll that finds neither the event nor a matching result
                    // returns "deferred". If the event is never seen, the loop waits 8 s after the
                    // helper exits.
                    if (WorkerBusy()) sawWorker = true;
                    else if (launcher.HasExited && (sawWorker || started.Elapsed >= TimeSpan.FromSeconds(8))) return "deferred";
                }
            }
        }
    }
    /// <summary>
    /// Splits a snapshot of the surface into six vertical strips. Each strip is a rod between two
    /// joints moved by Verlet integration, which flings the strips up and lets them fall while
    /// fading out.
    /// </summary>
    sealed class OverlayBreakup : FrameworkElement
    {
        /// <summary>
        /// Strips are drawn offset by this many units, so the element must be placed this far up
        /// and left of the surface and be large enough for strips that fly outward.
        /// </summary>
        internal const int MarginSpace = 160;
        /// <summary>
        /// The simulation advances in fixed 1/120 s steps for 0.84 s, however irregularly the timer
        /// fires.
        /// </summary>
        const double Step = 1.0 / 120.0, Duration = 0.84;
        readonly Stopwatch watch = new Stopwatch();
        /// <summary>
        /// About 30 ticks per second; each tick runs as many fixed steps as the stopwatch requires,
        /// usually four.
        /// </summary>
        readonly DispatcherTimer frames = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33.333333333333336) };
        readonly Action completed;
        double elapsed;
        readonly Limb[] pieces = new Limb[6];
        /// <summary>
        /// Velocity is implicit: it is the difference between At and Previous over one step.
        /// </summary>
        sealed class Joint
        {
            internal Vector At;
            internal Vector Previous;
            internal Joint(double x, double y, double vx, double vy)
            {
                At = new Vector(x, y);
                // Placing Previous one step behind along the starting velocity gives the joint
                // that velocity, in units per second, on its first Fall.
                Previous = At - new Vector(vx, vy) * Step;
            }
            internal void Fall()
            {
                // Keeps 99.9% of the last step's motion and adds 0.05 units of downward pull per
                // step.
                var next = At + (At - Previous) * 0.999 + new Vector(0, 0.05);
                Previous = At;
                At = next;
            }
        }
        sealed class Limb { internal Joint A, B; internal double Width, Height; internal BitmapSource Image; }
        internal OverlayBreakup(FrameworkElement surface, int x, int y, Action completed)
        {
            this.completed = completed;
            var scale = VisualTreeHelper.GetDpi(surface);
            // Works in device pixels so the snapshot is sharp. The width is at least 6 so every
            // strip gets at least one pixel column.
            int sourceWidth = Math.Max(6, (int)Math.Ceiling(surface.ActualWidth * scale.DpiScaleX));
            int sourceHeight = Math.Max(1, (int)Math.Ceiling(surface.ActualHeight * scale.DpiScaleY));
            var surfaceBitmap = new RenderTargetBitmap(sourceWidth, sourceHeight, scale.PixelsPerInchX, scale.PixelsPerInchY, PixelFormats.Pbgra32);
            surfaceBitmap.Render(surface); surfaceBitmap.Freeze();
            for (int index = 0; index < pieces.Length; index++)
            {
                // Integer division splits the width exactly. Example: 100 px gives edges 0, 16,
                // 33, 50, 66, 83 and 100.
                int sourceLeft = sourceWidth * index / pieces.Length, sourceRight = sourceWidth * (index + 1) / pieces.Length;
                double left = MarginSpace + sourceLeft / scale.DpiScaleX, width = (sourceRight - sourceLeft) / scale.DpiScaleX;
                // ratio runs from -1 for the first strip to 1 for the last. Example: the third
                // strip (index 2) gets 2/5*2-1 = -0.2.
                double centre = MarginSpace + surface.ActualHeight / 2, ratio = index / (pieces.Length - 1.0) * 2 - 1;
                // Outer strips fly further sideways and rise less. Example: with x = 50 and y = 0,
                // the first strip moves left at 125 units/s and upward at 100.
                double sideways = 125 * ratio + (50 - x) * 1.1, up = -145 - y * 0.65 + Math.Abs(ratio) * 45;
                // Neighbouring strips spin in opposite directions. Giving the two ends different
                // vertical speeds is what starts the rotation.
                double spin = (index % 2 == 0 ? 1 : -1) * (2.5 + Math.Abs(ratio) * 2);
                var crop = new CroppedBitmap(surfaceBitmap, new Int32Rect(sourceLeft, 0, sourceRight - sourceLeft, sourceHeight));
                crop.Freeze();
                pieces[index] = new Limb { A = new Joint(left, centre, sideways, up - spin * width / 2), B = new Joint(left + width, centre, sideways, up + spin * width / 2), Width = width, Height = sourceHeight / scale.DpiScaleY, Image = crop };
            }
            frames.Tick += Tick;
        }
        internal void Start() { watch.Start(); frames.Start(); }
        internal void Stop() { frames.Stop(); watch.Stop(); }
        /// <summary>
        /// Moves both joints toward the given separation, each by half of stiffness times the
        /// error. Near-coincident joints are skipped so the division cannot blow up.
        /// </summary>
        static void Constrain(Joint a, Joint b, double length, double stiffness)
        {
            var delta = b.At - a.At; double distance = delta.Length;
            if (distance < 0.001) return;
            var correction = delta * (0.5 * stiffness * (distance - length) / distance);
            a.At += correction; b.At -= correction;
        }
        /// <summary>
        /// Catches up in fixed steps, then sets the opacity and redraws. It stops the timer before
        /// calling completed, so completed runs once.
        /// </summary>
        void Tick(object sender, EventArgs e)
        {
            double target = watch.Elapsed.TotalSeconds;
            // With client-area animation turned off in Windows, the animation ends on the first
            // tick.
            if (target >= Duration || !SystemParameters.ClientAreaAnimation) { Stop(); completed(); return; }
            while (elapsed + Step <= target)
            {
                elapsed += Step;
                foreach (var limb in pieces) { limb.A.Fall(); limb.B.Fall(); }
                for (int index = 0; index < pieces.Length; index++)
                {
                    var limb = pieces[index];
                    // A zero-length, soft link joins neighbouring strips only at first, releasing
                    // them one by one. Strip 1 is freed at 0.054 s and strip 5 at 0.11 s.
                    if (index > 0 && elapsed < 0.04 + index * 0.014) Constrain(pieces[index - 1].B, limb.A, 0, 0.22);
                    Constrain(limb.A, limb.B, limb.Width, 1);
                }
            }
            // Opacity stays at 1 until the last 0.32 s, then falls linearly. Example: at 0.68 s it
            // is 0.5.
            Opacity = Math.Min(1, (Duration - elapsed) / 0.32); InvalidateVisual();
        }
        protected override void OnRender(DrawingContext drawing)
        {
            foreach (var limb in pieces)
            {
                // Each strip is drawn at its original size, centred between its joints and rotated
                // to the angle from A to B.
                var center = (limb.A.At + limb.B.At) / 2; var direction = limb.B.At - limb.A.At;
                drawing.PushTransform(new RotateTransform(Math.Atan2(direction.Y, direction.X) * 180 / Math.PI, center.X, center.Y));
                drawing.DrawImage(limb.Image, new Rect(center.X - limb.Width / 2, center.Y - limb.Height / 2, limb.Width, limb.Height));
                drawing.Pop();
            }
        }
    }
    /// <summary>
    /// Covers the display's working area with a translucent window in which a sample box is
    /// dragged. The result is kept as percentages of the free space, so it does not depend on
    /// screen size.
    /// </summary>
    internal sealed class OverlayPlacementWindow : Window
    {
        readonly Canvas area = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        readonly Border sample;
        /// <summary>
        /// The point inside the sample that stays under the cursor while dragging.
        /// </summary>
        Point grab;

        internal int X { get; private set; }
        internal int Y { get; private set; }

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromPoint(System.Drawing.Point point, uint flags);
        [DllImport("shcore.dll")] static extern int GetDpiForMonitor(IntPtr handle, int type, out uint x, out uint y);
        /// <summary>
        /// Returns the horizontal DPI divided by 96 for the monitor at the display's top-left
        /// corner, or 1 if the query fails.
        /// </summary>
        internal static double DisplayScale(Screen display)
        {
            uint dpiX, dpiY;
            if (GetDpiForMonitor(MonitorFromPoint(display.Bounds.Location, 2), 0, out dpiX, out dpiY) != 0) return 1;
            return dpiX / 96.0;
        }

        /// <summary>
        /// Closes through DialogResult: Save, Return, Cancel or Escape. On Save, X and Y hold the
        /// chosen percentages.
        /// </summary>
        internal OverlayPlacementWindow(Screen display, OverlaySettings position, string text)
        {
            X = position.X; Y = position.Y;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true; Background = Look.Brush("#62091014");
            Topmost = true; ShowInTaskbar = false; Title = "Положение оверлея и таймера";
            var shell = new Grid(); Content = shell; shell.Children.Add(area);
            sample = new Border {
                Width = 236, Height = 76, CornerRadius = new CornerRadius(10),
                Background = Look.Brush("#F31B292C"), BorderBrush = Look.Brush("#8FDABE"), BorderThickness = new Thickness(1),
                Cursor = Cursors.SizeAll, Child = Look.Label(text, 16, "#F2F9F6", true),
                Padding = new Thickness(14, 8, 14, 8)
            };
            area.Children.Add(sample);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(Look.Label("Перетащите оверлей или таймер", 14, Look.Paper, false));
            buttons.Children.Add(Look.Button("Сохранить", () => DialogResult = true, true));
            buttons.Children.Add(Look.Button("Отмена", () => DialogResult = false, false));
            shell.Children.Add(new Border { Child = buttons, Padding = new Thickness(12, 6, 8, 6), CornerRadius = new CornerRadius(8),
                Background = Look.Brush("#F51B2124"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 12, 0, 0) });
            // Sets the window to the working area in physical pixels through SetWindowPos. It runs
            // once the handle exists and again when the window loads.
            Rectangle work = display.WorkingArea;
            Action fit = () => SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, IntPtr.Zero,
                work.Left, work.Top, work.Width, work.Height, 0x0004);
            SourceInitialized += (s, e) => fit();
            Loaded += (s, e) => fit();
            area.SizeChanged += (s, e) => Position();
            // Pressing inside the sample keeps the grab offset; pressing elsewhere centres the
            // sample under the cursor. Capturing the mouse keeps moves and the release coming here
            // even when the pointer leaves the canvas.
            area.MouseLeftButtonDown += (s, e) => { grab = sample.IsMouseOver ? e.GetPosition(sample) : new Point(sample.Width / 2, sample.Height / 2); area.CaptureMouse(); Drag(e.GetPosition(area)); e.Handled = true; };
            area.MouseMove += (s, e) => { if (area.IsMouseCaptured) Drag(e.GetPosition(area)); };
            area.MouseLeftButtonUp += (s, e) => { if (area.IsMouseCaptured) { Drag(e.GetPosition(area)); area.ReleaseMouseCapture(); } };
            // Other keys are left unhandled so they reach the buttons.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) DialogResult = false; else if (e.Key == Key.Return) DialogResult = true; else return; e.Handled = true; };
        }
        /// <summary>
        /// Converts the sample's top-left corner into percentages and redraws from those values, so
        /// the display always matches what will be saved.
        /// </summary>
        void Drag(Point point)
        {
            X = Percent(point.X - grab.X, area.ActualWidth - sample.Width);
            Y = Percent(point.Y - grab.Y, area.ActualHeight - sample.Height);
            Position();
        }
        static int Percent(double offset, double travel)
        {
            // Clamps to 0–100; with no free space it returns 0. Example: 236-wide sample in a
            // 1236-wide area gives travel 1000, so a pointer at 600 with grab 118 gives 48.
            return travel <= 0 ? 0 : (int)Math.Round(Math.Min(1, Math.Max(0, offset / travel)) * 100);
        }
        /// <summary>
        /// The inverse of Percent. Example: 48 with travel 1000 puts the left edge at 480.
        /// </summary>
        void Position()
        {
            Canvas.SetLeft(sample, Math.Max(0, area.ActualWidth - sample.Width) * X / 100);
            Canvas.SetTop(sample, Math.Max(0, area.ActualHeight - sample.Height) * Y / 100);
        }
    }
}
