/*
 * Runs a real-time ETW session that subscribes to the two providers below and hands each raw event
 * record, wrapped as Event, to a caller's callback on a background reader thread. The constructor
 * starts the session, opens a consumer on it, enables both providers and only then starts the
 * thread. That thread's blocking ProcessTrace call lasts until Dispose stops the session and
 * closes the consumer. A buffer callback watches the lost-event count and calls onLoss when it
 * changes, and StopOrphan uses the property block that Options builds to find and stop a
 * same-named session left from an earlier run.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace VMMonitor.FolderAudit
{
    /// <summary>
    /// The controller and consumer handles and the reader thread are owned here and released
    /// together by Dispose, which the constructor also calls when any setup step fails.
    /// </summary>
    internal sealed class WindowsFileTrace : IDisposable
    {
        internal static readonly Guid FileProvider = new Guid("edd08927-9cc4-4e65-b970-c2560fb5c289");
        internal static readonly Guid ProcessProvider = new Guid("22fb2cd6-0e7b-422b-a0c7-2fad1fd0e716");
        internal readonly struct Event
        {
            readonly IntPtr pointer;
            readonly Record data;
            /// <summary>
            /// Copies the fixed header once and keeps the raw pointer, because Field needs the
            /// native record for its TDH calls while the other getters read only the copy.
            /// </summary>
            internal Event(IntPtr pointer)
            {
                this.pointer = pointer;
                data = Marshal.PtrToStructure<Record>(pointer);
            }
            internal Guid Provider { get { return data.Provider; } }
            internal int Id { get { return data.Id; } }
            internal uint Pid { get { return data.ProcessId; } }
            internal DateTime Time { get { return DateTime.FromFileTimeUtc(data.Time); } }
            /// <summary>
            /// Reads the first 4 or 8 bytes of the event's user data, depending on header flag
            /// 0x20, and returns 0 when the payload is shorter than that or missing.
            /// </summary>
            internal ulong Irp
            {
                get
                {
                    int size = (data.Flags & 0x20) != 0 ? 4 : 8;
                    if (data.UserDataLength < size || data.Data == IntPtr.Zero) return 0;
                    if (size == 4) return unchecked((uint)Marshal.ReadInt32(data.Data));
                    return unchecked((ulong)Marshal.ReadInt64(data.Data));
                }
            }
            /// <summary>
            /// Walks the extended-data items, each 16 bytes with its type at byte 2, its size at
            /// byte 6 and its data pointer at byte 8, and compares only the first type-2 item it
            /// finds; it returns false when no such item exists.
            /// </summary>
            internal bool MatchesOwner(SecurityIdentifier owner)
            {
                for (int index = 0; data.Extensions != IntPtr.Zero && index < data.ExtensionCount; index++) {
                    IntPtr item = IntPtr.Add(data.Extensions, index * 16);
                    int type = Marshal.ReadInt16(item, 2), size = Marshal.ReadInt16(item, 6);
                    // Items outside 8..68 bytes are skipped before anything is allocated. Within
                    // that range, the check below accepts only revision 1 with a length of exactly
                    // 8 + 4 × the sub-authority count; for example, count 5 needs size 28.
                    if (type != 2 || size < 8 || size > 68) continue;
                    byte[] bytes = new byte[size];
                    IntPtr pointer = new IntPtr(Marshal.ReadInt64(item, 8));
                    if (pointer == IntPtr.Zero) return false;
                    Marshal.Copy(pointer, bytes, 0, size);
                    return bytes[0] == 1 && size == 8 + 4 * bytes[1]
                        && owner.Equals(new SecurityIdentifier(bytes, 0));
                }
                return false;
            }
            /// <summary>
            /// A size of 0 means the field's length is unknown, so it is first asked of TDH and
            /// capped at 4096 bytes. A null return means either call failed and is passed on as a
            /// null value by the typed readers below.
            /// </summary>
            byte[] Field(string name, uint size)
            {
                Property descriptor = new Property { Name = name, Index = uint.MaxValue };
                if (size == 0) {
                    if (TdhGetPropertySize(pointer, 0, IntPtr.Zero, 1, ref descriptor, out size) != 0 || size == 0 || size > 4096)
                        return null;
                }
                byte[] value = new byte[size];
                return TdhGetProperty(pointer, 0, IntPtr.Zero, 1, ref descriptor, size, value) == 0 ? value : null;
            }
            internal uint? UInt32(string name) { byte[] value = Field(name, 4); return value == null ? (uint?)null : BitConverter.ToUInt32(value, 0); }
            internal long? Int64(string name) { byte[] value = Field(name, 8); return value == null ? (long?)null : BitConverter.ToInt64(value, 0); }
            /// <summary>
            /// Text passes size 0 so the field's real length is used, then decodes UTF-16 and drops
            /// trailing NULs.
            /// </summary>
            internal string Text(string name) { byte[] value = Field(name, 0); return value == null ? null : Encoding.Unicode.GetString(value).TrimEnd('\0'); }
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate void EventCallback(IntPtr record);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        delegate uint BufferCallback(IntPtr logFile);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint StartTrace(out ulong handle, string session, IntPtr properties);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern uint ControlTrace(ulong handle, string session, IntPtr properties, uint code);
        [DllImport("advapi32.dll")]
        static extern uint EnableTraceEx2(ulong handle, ref Guid provider, uint control, byte level, ulong any, ulong all, uint timeout, ref EnableParameters parameters);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ulong OpenTrace(ref LogFile logFile);
        [DllImport("advapi32.dll")]
        static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);
        [DllImport("advapi32.dll")]
        static extern uint CloseTrace(ulong handle);
        [DllImport("tdh.dll")]
        static extern uint TdhGetPropertySize(IntPtr record, uint contexts, IntPtr context, uint descriptors, ref Property descriptor, out uint size);
        [DllImport("tdh.dll")]
        static extern uint TdhGetProperty(IntPtr record, uint contexts, IntPtr context, uint descriptors, ref Property descriptor, uint size, [Out] byte[] value);

        readonly string name;
        readonly Guid instance;
        /// <summary>
        /// Both delegates are held in fields because native code keeps only function pointers to
        /// them; without a managed reference they could be collected while ProcessTrace still calls
        /// them.
        /// </summary>
        readonly EventCallback receive;
        readonly BufferCallback bufferDone;
        readonly Thread reader;
        /// <summary>
        /// ulong.MaxValue marks "no consumer open", the same value OpenTrace returns on failure,
        /// and 0 marks "no controller", so Dispose can tell which handles exist.
        /// </summary>
        ulong controller, consumer = ulong.MaxValue;
        volatile bool running;
        internal bool Running { get { return running; } }

        /// <summary>
        /// Allocates one zeroed block holding the property header followed by the session name. The
        /// caller must free it with FreeHGlobal.
        /// </summary>
        static IntPtr Options(string name, Guid instance)
        {
            int nameOffset = Marshal.SizeOf<Properties>();
            byte[] nameBytes = Encoding.Unicode.GetBytes(name + "\0");
            // The name area is at least 2048 bytes so that a query can write a name back; a name
            // like "Audit" needs only 12 bytes but still gets 2048.
            int size = nameOffset + Math.Max(2048, nameBytes.Length);
            IntPtr options = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, options, size);
            Marshal.StructureToPtr(new Properties {
                Header = new Wnode { Size = (uint)size, Clock = 1, Flags = 0x00020000, Guid = instance },
                BufferSize = 64, MinimumBuffers = 8, MaximumBuffers = 64,
                Mode = 0x00400100, FlushTimer = 1, NameOffset = (uint)nameOffset
            }, options, false);
            Marshal.Copy(nameBytes, 0, IntPtr.Add(options, nameOffset), nameBytes.Length);
            return options;
        }
        static void NativeSuccess(uint error) { if (error != 0) throw new Win32Exception(unchecked((int)error)); }
        /// <summary>
        /// Asks for a session of this name with control code 0 and ends quietly on results 4201 or
        /// 1168. A session is stopped only if its returned header carries this instance's Guid and
        /// a nonzero History value, which is then used as the handle.
        /// </summary>
        internal static void StopOrphan(string name, Guid instance)
        {
            IntPtr options = Options(name, instance);
            try {
                uint result = ControlTrace(0, name, options, 0);
                if (result == 4201 || result == 1168)
                    return;
                NativeSuccess(result);
                Wnode header = Marshal.PtrToStructure<Properties>(options).Header;
                if (header.Guid == instance && header.History != 0)
                    NativeSuccess(ControlTrace(header.History, name, options, 1));
            }
            finally { Marshal.FreeHGlobal(options); }
        }
        internal WindowsFileTrace(string name, Guid instance, Action<Event> onEvent, Action onLoss)
        {
            this.name = name;
            this.instance = instance;
            receive = pointer => onEvent(new Event(pointer));
            // lost is captured by the buffer callback, so onLoss runs once per change in the
            // cumulative count, not once per buffer.
            uint lost = 0;
            bufferDone = pointer => {
                uint now = Marshal.PtrToStructure<LogFile>(pointer).EventsLost;
                if (now != lost) { lost = now; onLoss(); }
                // Returning 1 lets processing continue.
                return 1;
            };
            IntPtr options = Options(name, instance), loggerName = Marshal.StringToHGlobalUni(name);
            try {
                NativeSuccess(StartTrace(out controller, name, options));
                LogFile log = new LogFile {
                    LoggerName = loggerName,
                    Mode = 0x10000100,
                    EventRecordCallback = Marshal.GetFunctionPointerForDelegate(receive),
                    BufferCallback = Marshal.GetFunctionPointerForDelegate(bufferDone)
                };
                // OpenTrace reports failure through the last Win32 error, so Win32Exception()
                // without a code picks that error up.
                consumer = OpenTrace(ref log);
                if (consumer == ulong.MaxValue) throw new Win32Exception();
                EnableParameters parameters = new EnableParameters { Version = 2, EnableProperty = 1 };
                Guid process = ProcessProvider, files = FileProvider;
                // Both providers are enabled with the same parameters, level 5 and a 3000 ms
                // timeout, differing only in keyword mask.
                NativeSuccess(EnableTraceEx2(controller, ref process, 1, 5, 0x10, 0, 3000, ref parameters));
                NativeSuccess(EnableTraceEx2(controller, ref files, 1, 5, 0xc0, 0, 3000, ref parameters));
                running = true;
                // running is cleared in finally so Running turns false whenever ProcessTrace
                // returns, whether the session was stopped or failed.
                reader = new Thread(() => { try { ProcessTrace(new[] { consumer }, 1, IntPtr.Zero, IntPtr.Zero); } finally { running = false; } }) {
                    IsBackground = true, Name = "VM monitoring file audit"
                };
                reader.Start();
            }
            catch { Dispose(); throw; }
            finally { Marshal.FreeHGlobal(loggerName); Marshal.FreeHGlobal(options); }
        }
        /// <summary>
        /// Stops the session first, then closes the consumer and waits up to 3 s for the reader.
        /// Any stop error is thrown only after both handles are released. Because controller is
        /// reset before that throw, a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            running = false; uint stopped = 0;
            if (controller != 0) {
                IntPtr options = Options(name, instance);
                try { stopped = ControlTrace(controller, name, options, 1); }
                finally { controller = 0; Marshal.FreeHGlobal(options); }
            }
            if (consumer != ulong.MaxValue) { CloseTrace(consumer); reader?.Join(3000); consumer = ulong.MaxValue; }
            if (stopped != 4201 && stopped != 1168) NativeSuccess(stopped);
        }
        [StructLayout(LayoutKind.Sequential)]
        struct Wnode { public uint Size, Provider; public ulong History; public long Time; public Guid Guid; public uint Clock, Flags; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Properties {
            public Wnode Header;
            public uint BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, Mode, FlushTimer, EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealtimeBuffersLost;
            public IntPtr LoggerThread;
            public uint FileOffset, NameOffset;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct EnableParameters { public uint Version, EnableProperty, ControlFlags; public Guid SourceId; public IntPtr Filter; public uint FilterCount; }
        /// <summary>
        /// Explicit offsets cover only the fields this class reads or sets; the rest of the
        /// 448-byte block stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 448)]
        struct LogFile {
            [FieldOffset(8)] public IntPtr LoggerName;
            [FieldOffset(28)] public uint Mode;
            [FieldOffset(400)] public IntPtr BufferCallback;
            [FieldOffset(416)] public uint EventsLost;
            [FieldOffset(424)] public IntPtr EventRecordCallback;
        }
        /// <summary>
        /// Only the header fields read by Event are mapped; the offsets assume 8-byte pointers, as
        /// the ReadInt64 pointer reads above also do.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 112)]
        struct Record {
            [FieldOffset(4)] public ushort Flags;
            [FieldOffset(12)] public uint ProcessId;
            [FieldOffset(16)] public long Time;
            [FieldOffset(24)] public Guid Provider;
            [FieldOffset(40)] public ushort Id;
            [FieldOffset(84)] public ushort ExtensionCount;
            [FieldOffset(86)] public ushort UserDataLength;
            [FieldOffset(88)] public IntPtr Extensions;
            [FieldOffset(96)] public IntPtr Data;
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Property { [MarshalAs(UnmanagedType.LPWStr)] public string Name; public uint Index, Reserved; }
    }
}
