/*
 * Plain value types that hold one chip's memory-mapped I/O mapping and the switch state it can be
 * in.
 */
namespace LibreHardwareMonitor.PawnIo {
    public struct MMIOMapping
    {
        public int Index;
        public long BaseAddress;
        public long SuperIoSize;
        public long ChipId;
    }
}

namespace LibreHardwareMonitor.PawnIo {
    public enum MMIOState
    {
        Unknown = -999,
        MMIO_Original = -1,
        MMIO_Disabled = 0,
        MMIO_Enabled2E = 1,
        MMIO_Enabled4E = 2,
        /// <summary>
        /// Equals 1 | 2, so it holds both enabled bits.
        /// </summary>
        MMIO_EnabledBoth = 3
    }
}
