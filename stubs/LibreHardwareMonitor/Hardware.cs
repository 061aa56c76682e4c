/*
 * Stand-in for the LibreHardwareMonitorLib sensor library: the hardware and sensor types that the
 * CPU-temperature helper reads. Only the members the helper calls exist; HardwareType.Cpu and
 * SensorType.Temperature keep the library's numbers, so the real library can replace this one.
 */
namespace LibreHardwareMonitor.Hardware {
    public enum HardwareType { Cpu = 2 }

    public enum SensorType { Temperature = 4 }

    /// <summary>
    /// Names a hardware item or a sensor by a path such as "/hwmon/0/temperature/1".
    /// </summary>
    public class Identifier {
        private readonly string path;
        public Identifier(params string[] parts) { path = "/" + string.Join("/", parts); }
        public override string ToString() => path;
    }

    public interface ISensor {
        string Name { get; }
        SensorType SensorType { get; }
        /// <summary>
        /// Degrees Celsius from the last Update of its hardware; null before the first one.
        /// </summary>
        float? Value { get; }
        Identifier Identifier { get; }
    }

    public interface IHardware {
        HardwareType HardwareType { get; }
        Identifier Identifier { get; }
        string Name { get; }
        ISensor[] Sensors { get; }
        /// <summary>
        /// Reads every sensor again; a file that cannot be read throws.
        /// </summary>
        void Update();
    }
}
