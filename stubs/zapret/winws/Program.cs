/*
 * STAND-IN for winws.exe, the packet engine of the zapret strategy package, which can't be had
 * here. VMMonitorZapret.exe starts it from the seed package with a strategy's arguments. It changes
 * no traffic: like the engine it refuses an empty command line and a --hostlist file that does not
 * exist (exit 1), and otherwise runs until it is stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace VMMonitor.Zapret.Stand
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string missing = args.Where(arg => arg.StartsWith("--hostlist=")).Select(arg => arg.Substring(11))
                .FirstOrDefault(list => !File.Exists(list));
            if (args.Length == 0 || missing != null)
            {
                Console.Error.WriteLine(args.Length == 0 ? "no arguments" : "cannot read " + missing);
                return 1;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
