/*
 * Runs winws.exe with one strategy of a package. A strategy is a batch file in the package's own
 * format; Arguments joins its continued lines, takes what follows winws.exe on the launch line and
 * fills in %BIN%, %LISTS% and the %GameFilter...% variables, so winws starts directly and stays
 * inside the worker's job object. Start and Stop may run on different tasks: the fields below are
 * guarded by gate, and a Stop that arrives while Start launches its process kills that process too.
 * RemoveServices clears what the package's own installer leaves behind: the zapret service, running
 * winws.exe processes and the WinDivert drivers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VMMonitor.Zapret
{
    internal sealed class Engine
    {
        /// <summary>
        /// Time a fresh winws.exe gets to open its driver and fail on bad arguments before Start
        /// calls it running.
        /// </summary>
        private static readonly TimeSpan Settle = TimeSpan.FromSeconds(2);
        private readonly object gate = new object();
        private Process process;
        private string strategy;
        private string version;
        /// <summary>
        /// Raised by every Stop, so Start can tell that a Stop came in while it launched.
        /// </summary>
        private int generation;

        internal string Failure { get; private set; }

        /// <summary>
        /// True while the last started process is alive.
        /// </summary>
        internal bool Running { get { lock (gate) return process != null && !process.HasExited; } }

        /// <summary>
        /// True only when the last started process ended on its own; Stop clears it.
        /// </summary>
        internal bool Exited { get { lock (gate) return process != null && process.HasExited; } }

        internal string Active { get { lock (gate) return process != null && !process.HasExited ? strategy : null; } }

        internal bool Matches(FlowsealPackage pack, string name)
        {
            lock (gate) return process != null && !process.HasExited && strategy == name && version == pack.Version;
        }

        /// <summary>
        /// Stops any running strategy and starts name from pack. It returns false with Failure set
        /// when the file cannot be read or winws.exe does not start or exits during the settle time;
        /// cancellation throws OperationCanceledException.
        /// </summary>
        internal async Task<bool> Start(FlowsealPackage pack, string name, CancellationToken token)
        {
            Stop();
            token.ThrowIfCancellationRequested();
            int mine;
            lock (gate) mine = generation;
            Process started;
            try
            {
                string bin = Path.Combine(pack.Folder, "bin"), lists = Path.Combine(pack.Folder, "lists");
                // The package's own service script creates the user lists that its strategies name,
                // and winws.exe refuses a list it cannot read: a missing one gets a harmless entry.
                Directory.CreateDirectory(lists);
                foreach (var (file, entry) in new[] { ("list-general-user.txt", "domain.example"), ("list-exclude-user.txt", "domain.example"), ("ipset-exclude-user.txt", "203.0.113.113/32") })
                    if (!File.Exists(Path.Combine(lists, file))) File.WriteAllText(Path.Combine(lists, file), entry + Environment.NewLine);
                started = Process.Start(new ProcessStartInfo(Path.Combine(bin, "winws.exe"), Arguments(pack, name))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = bin
                });
            }
            catch (Exception x) when (!(x is OperationCanceledException))
            {
                Failure = "ошибка запуска · " + x.Message;
                return false;
            }
            lock (gate)
            {
                if (mine == generation)
                {
                    process = started;
                    strategy = name;
                    version = pack.Version;
                    started = null;
                }
            }
            // A Stop that came in during the launch owns nothing yet, so the new process ends here.
            if (started != null) Kill(started);
            await Task.Delay(Settle, token);
            lock (gate)
            {
                if (process != null && !process.HasExited) return true;
                Failure = process == null ? "остановлен" : "winws.exe завершился · код " + process.ExitCode;
            }
            return false;
        }

        /// <summary>
        /// Kills the running strategy and forgets it, so Running, Exited and Active read false or
        /// null. It is quick and may be called from any task, again and again.
        /// </summary>
        internal void Stop()
        {
            Process stopped;
            lock (gate)
            {
                generation++;
                stopped = process;
                process = null;
                strategy = null;
                version = null;
            }
            if (stopped != null) Kill(stopped);
        }

        /// <summary>
        /// Kills the process and waits at most a second, so WinDivert is released before the next
        /// start in the usual case without holding the caller long.
        /// </summary>
        private static void Kill(Process target)
        {
            try
            {
                if (!target.HasExited) target.Kill();
                target.WaitForExit(1000);
            }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            finally { target.Dispose(); }
        }

        /// <summary>
        /// Reads the winws.exe arguments of a strategy file: lines ending in '^' continue on the next
        /// line, the launch line is the first that names winws.exe and is no "::" or "rem" comment,
        /// and the text after that name (and its closing quote) is the command line. For example
        /// <c>start "x" /min "%BIN%winws.exe" --wf-tcp=443,%GameFilter% ^</c> followed by
        /// <c>--hostlist="%LISTS%list.txt"</c> gives
        /// <c>--wf-tcp=443,12 --hostlist="&lt;pkg&gt;\lists\list.txt"</c>.
        /// </summary>
        internal static string Arguments(FlowsealPackage pack, string name)
        {
            var joined = new StringBuilder();
            foreach (string line in File.ReadAllLines(pack.Strategies[name], Encoding.UTF8))
            {
                string text = line.TrimEnd();
                if (text.EndsWith("^")) { joined.Append(text, 0, text.Length - 1); continue; }
                joined.AppendLine(text);
            }
            string launch = joined.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                .FirstOrDefault(text => text.IndexOf("winws.exe", StringComparison.OrdinalIgnoreCase) >= 0 &&
                                        !Regex.IsMatch(text, @"^\s*(::|rem\b)", RegexOptions.IgnoreCase));
            if (launch == null) throw new InvalidDataException("в " + name + " нет запуска winws.exe");
            string command = launch.Substring(launch.IndexOf("winws.exe", StringComparison.OrdinalIgnoreCase) + 9);
            if (command.StartsWith("\"")) command = command.Substring(1);
            string bin = Path.Combine(pack.Folder, "bin") + Path.DirectorySeparatorChar;
            string lists = Path.Combine(pack.Folder, "lists") + Path.DirectorySeparatorChar;
            // The game filter stays off: its variables become port 12, which no game or site uses,
            // so port lists such as "443,%GameFilter%" stay well-formed. Batch variables ignore case.
            return Regex.Replace(command, "%(BIN|LISTS|GameFilter[A-Za-z]*)%", variable =>
                variable.Value.Equals("%BIN%", StringComparison.OrdinalIgnoreCase) ? bin :
                variable.Value.Equals("%LISTS%", StringComparison.OrdinalIgnoreCase) ? lists : "12",
                RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// Removes what the package's service installer leaves: the zapret service, every winws.exe
        /// process (those under packages and any other copy, which would hold the same driver) and
        /// the WinDivert driver services. Each sc.exe call is bounded, a service that
        /// is absent, stopped or already marked for deletion counts as done, and anything else
        /// throws.
        /// </summary>
        internal static void RemoveServices(string packages, Action<string> progress)
        {
            progress("Удаляем службу zapret");
            Service("stop zapret", 1060, 1062);
            Service("delete zapret", 1060, 1072);
            progress("Завершаем winws.exe");
            foreach (Process running in Process.GetProcessesByName("winws")) Kill(running);
            progress("Удаляем драйвер WinDivert");
            foreach (string driver in new[] { "WinDivert", "WinDivert14" })
            {
                Service("stop " + driver, 1060, 1062);
                Service("delete " + driver, 1060, 1072);
            }
        }

        /// <summary>
        /// Runs sc.exe with the arguments for at most 15 seconds; exit codes other than 0 and the
        /// accepted Win32 errors throw.
        /// </summary>
        private static void Service(string arguments, params int[] accepted)
        {
            using (Process sc = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), arguments)
                   { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (!sc.WaitForExit(15000))
                {
                    Kill(sc);
                    throw new TimeoutException("sc " + arguments + " не ответил");
                }
                if (sc.ExitCode != 0 && !accepted.Contains(sc.ExitCode))
                    throw new Win32Exception(sc.ExitCode, "sc " + arguments + " · " + new Win32Exception(sc.ExitCode).Message);
            }
        }
    }
}
