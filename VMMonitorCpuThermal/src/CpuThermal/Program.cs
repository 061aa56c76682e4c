/*
 * Helper that reads CPU temperatures for the parent over a named pipe chosen by the session id,
 * after checking the parent's pid, user and program path. Each "sample" line it receives gets one
 * JSON line back with the readings, a status and an error code. The exit code tells the parent
 * what went wrong: 2 bad arguments, 3 wrong server, 4 sensor failure, 5 any other error, 0 when
 * the parent stops asking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using LibreHardwareMonitor.Hardware;
using VMMonitor.FolderAudit;

namespace VMMonitor.CpuThermal {
    internal static class Program {
        /// <summary>
        /// Uses the innermost exception: a Win32Exception gives its native code, and any other
        /// exception gives its HResult.
        /// </summary>
        private static int ErrorCode(Exception error) {
            Exception root = error.GetBaseException();
            return root is System.ComponentModel.Win32Exception native
                ? native.NativeErrorCode : root.HResult;
        }
        private static int Main(string[] args) {
            // Accepts "--session <guid>" with the guid as 32 hex digits and no dashes, optionally
            // followed by "--owner <pid> <sid>"; anything else exits 2.
            if (args.Length != 2 && args.Length != 5 || args[0] != "--session"
                || !Guid.TryParseExact(args[1], "N", out Guid session)) return 2;
            try {
                // Identification level lets the server learn who the client is but not act as the
                // client.
                using (var current = WindowsIdentity.GetCurrent())
                using (var pipe = new NamedPipeClientStream(".", "VMMonitor.CpuThermal." +
                    session.ToString("N"), PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, PipeOptions.None,
                    TokenImpersonationLevel.Identification, HandleInheritability.None)) {
                    // The expected server program is VMMonitor.exe in the folder above this
                    // helper's folder.
                    string serverPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain
                        .BaseDirectory, "..", "VMMonitor.exe"));
                    uint serverPid = 0;
                    var serverOwner = current.User;
                    // Without the --owner arguments the server must run as the current user with
                    // any pid; with them, the pid must be nonzero, and a bad SID string throws and
                    // ends with exit 5.
                    if (args.Length == 5) {
                        if (args[2] != "--owner" || !uint.TryParse(args[3], out serverPid)
                            || serverPid == 0) return 2;
                        serverOwner = new SecurityIdentifier(args[4]);
                    }
                    // Waits up to 15 seconds for the server; a timeout throws and exits 5.
                    pipe.Connect(15000);
                    if (!WindowsAudit.IsExpectedServer(pipe, serverOwner, serverPath, serverPid))
                        return 3;
                    var json = new JavaScriptSerializer();
                    // UTF-8 without a byte-order mark, and throwing on invalid bytes, so malformed
                    // input fails instead of being silently replaced.
                    var encoding = new UTF8Encoding(false, true);
                    // Both streams leave the pipe open, and the outer using disposes it; AutoFlush
                    // sends each reply line right away.
                    using (var reader = new StreamReader(pipe, encoding, false, 4096, true))
                    using (var writer = new StreamWriter(pipe, encoding, 4096, true)
                        { AutoFlush = true }) {
                        var computer = new Computer { IsCpuEnabled = true };
                        try {
                            // If the sensor library cannot open, one failure record is sent and
                            // the helper exits 4 without serving any requests.
                            try { computer.Open(); } catch (Exception error) {
                                writer.WriteLine(json.Serialize(new {
                                    hardware = Array.Empty<object>(), status = "read_failed",
                                    error_code = ErrorCode(error) }));
                                return 4;
                            }
                            // Any other line, or end of stream (null), ends the loop and gives
                            // exit 0.
                            while (reader.ReadLine() == "sample") {
                                // Timestamp taken before reading, in Stopwatch ticks, and sent as
                                // sampled_ticks.
                                long sampledTicks = Stopwatch.GetTimestamp();
                                var devices = new List<object>();
                                int? readError = null;
                                foreach (IHardware item in computer.Hardware.Where(item =>
                                    item.HardwareType == HardwareType.Cpu)) {
                                    // An error on one CPU is recorded, and the other CPUs are
                                    // still read.
                                    try {
                                        item.Update();
                                        // Keeps only temperature values from -50 to 199 degrees
                                        // Celsius, and drops 0 as well as missing values.
                                        var sensors = item.Sensors.Where(s => s.SensorType ==
                                            SensorType.Temperature && s.Value.HasValue
                                            && s.Value.Value != 0 && s.Value.Value >= -50
                                            && s.Value.Value <= 199)
                                            .Select(s => new { name = s.Name,
                                                sensor_id = s.Identifier.ToString(), value_c = s.Value.Value })
                                            .ToArray();
                                        if (sensors.Length != 0) devices.Add(new { name = item.Name,
                                            hardware_id = item.Identifier.ToString(), sensors });
                                    } catch (Exception error) { readError = ErrorCode(error); }
                                }
                                // Status is ok when any CPU gave a reading, even if another
                                // failed; otherwise read_failed if an error occurred, else
                                // no_sensor. error_code keeps the last CPU error, or null.
                                writer.WriteLine(json.Serialize(new { hardware = devices,
                                    sampled_ticks = sampledTicks,
                                    status = devices.Count > 0 ? "ok"
                                        : readError != null ? "read_failed" : "no_sensor",
                                    error_code = readError }));
                            }
                        } catch (Exception error) when (!(error is IOException)) {
                            // IOException, such as a broken pipe, is not caught here, because no
                            // reply can be written; it reaches the outer handler and exits 5 after
                            // the computer is closed.
                            writer.WriteLine(json.Serialize(new { hardware = Array.Empty<object>(),
                                status = "read_failed", error_code = ErrorCode(error) }));
                            return 4;
                        } finally { computer.Close(); }
                    }
                }
                return 0;
            } catch (Exception) { return 5; }
        }
    }
}
