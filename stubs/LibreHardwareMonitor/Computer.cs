/*
 * Stand-in for the LibreHardwareMonitorLib sensor library: Computer finds the CPU temperature
 * sensors that the operating system exposes as files and reads them plainly. On Linux these are
 * the hwmon devices of CPU drivers (coretemp, k10temp, ...), or, when there are none, the thermal
 * zones whose type names the CPU. Elsewhere, Windows included, it finds no sensor: the real
 * library's driver-level access is not rebuilt here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware {
    public class Computer {
        /// <summary>
        /// hwmon driver names that report the CPU package or core temperatures.
        /// </summary>
        private static readonly string[] CpuDrivers = { "coretemp", "k10temp", "k8temp", "zenpower", "cpu_thermal" };
        private static string sysClass = "/sys/class";
        private readonly List<IHardware> hardware = new List<IHardware>();
        public bool IsCpuEnabled { get; set; }
        public IList<IHardware> Hardware => hardware;

        /// <summary>
        /// Looks for CPU sensors once; Hardware stays empty when CPUs are not enabled or the system
        /// exposes none.
        /// </summary>
        public void Open() {
            hardware.Clear();
            if (!IsCpuEnabled || Environment.OSVersion.Platform != PlatformID.Unix) return;
            string hwmon = Path.Combine(sysClass, "hwmon");
            if (Directory.Exists(hwmon))
                foreach (string device in Directory.GetDirectories(hwmon, "hwmon*").OrderBy(d => d, StringComparer.Ordinal)) {
                    string driver = Read(Path.Combine(device, "name"));
                    if (!CpuDrivers.Contains(driver)) continue;
                    string index = Path.GetFileName(device).Substring(5);
                    var sensors = Directory.GetFiles(device, "temp*_input").OrderBy(f => f, StringComparer.Ordinal).Select(input => {
                        string channel = Path.GetFileName(input).Substring(4).Replace("_input", "");
                        string label = Path.Combine(device, "temp" + channel + "_label");
                        return new Sensor(File.Exists(label) ? Read(label) : "Temperature #" + channel,
                            new Identifier("hwmon", index, "temperature", channel), input);
                    }).ToArray();
                    if (sensors.Length != 0) hardware.Add(new Cpu(driver, new Identifier("hwmon", index), sensors));
                }
            string thermal = Path.Combine(sysClass, "thermal");
            if (hardware.Count != 0 || !Directory.Exists(thermal)) return;
            var zones = Directory.GetDirectories(thermal, "thermal_zone*").OrderBy(z => z, StringComparer.Ordinal)
                .Select(zone => (zone, type: Read(Path.Combine(zone, "type"))))
                .Where(z => z.type.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0 || z.type == "x86_pkg_temp")
                .Select(z => new Sensor(z.type, new Identifier("thermal", "temperature",
                    Path.GetFileName(z.zone).Substring(12)), Path.Combine(z.zone, "temp"))).ToArray();
            if (zones.Length != 0) hardware.Add(new Cpu("thermal", new Identifier("thermal"), zones));
        }

        public void Close() => hardware.Clear();

        private static string Read(string file) => File.ReadAllText(file).Trim();

        /// <summary>
        /// One CPU sensor device; Update reads each sensor file, given in millidegrees Celsius.
        /// </summary>
        private sealed class Cpu : IHardware {
            private readonly Sensor[] sensors;
            public Cpu(string name, Identifier identifier, Sensor[] sensors) { Name = name; Identifier = identifier; this.sensors = sensors; }
            public HardwareType HardwareType => HardwareType.Cpu;
            public Identifier Identifier { get; }
            public string Name { get; }
            public ISensor[] Sensors => sensors.ToArray<ISensor>();
            public void Update() {
                foreach (Sensor sensor in sensors)
                    sensor.Value = long.Parse(Read(sensor.File), CultureInfo.InvariantCulture) / 1000f;
            }
        }

        private sealed class Sensor : ISensor {
            public Sensor(string name, Identifier identifier, string file) { Name = name; Identifier = identifier; File = file; }
            public string Name { get; }
            public SensorType SensorType => SensorType.Temperature;
            public float? Value { get; set; }
            public Identifier Identifier { get; }
            public string File { get; }
        }
    }
}
