/*
 * Records which keys and mouse buttons are down when an instance is created, and on Release sends
 * up events for every one that has become held since. Snapshot polls GetAsyncKeyState for virtual
 * keys 1 to 254, and NewlyHeld compares two snapshots, so anything already held at the start is
 * left alone.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace VMMonitor
{
    /// <summary>Releases keys and mouse buttons that became held during a session.</summary>
    sealed class PeerSessionInput
    {
        [StructLayout(LayoutKind.Sequential)]
        struct Input {public uint Type;public Payload Data;}
        [StructLayout(LayoutKind.Explicit)]
        struct Payload {[FieldOffset(0)]public Keyboard Keyboard;[FieldOffset(0)]public Mouse Mouse;}
        [StructLayout(LayoutKind.Sequential)]
        struct Keyboard {public ushort Key;public ushort Scan;public uint Flags;public uint Time;public UIntPtr Extra;}
        [StructLayout(LayoutKind.Sequential)]
        struct Mouse {public int X,Y;public uint Data,Flags,Time;public UIntPtr Extra;}
        [DllImport("user32.dll")]
        static extern uint SendInput(uint count,Input[] events,int size);
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int key);
        static bool[] Snapshot()
        {
            // 0xff entries cover keys 1 to 254; index 0 stays unused.
            var result=new bool[0xff];
            // Generic Shift, Ctrl and Alt are skipped; their left and right keys are tracked.
            for(var key=1;key<result.Length;key++)
                if(key!=0x10&&key!=0x11&&key!=0x12)result[key]=GetAsyncKeyState(key)<0;
            return result;
        }
        /// <summary>
        /// Yields the keys down in after but not in before, in ascending order.
        /// </summary>
        internal static IEnumerable<int> NewlyHeld(bool[] before,bool[] after)
        {
            for(var key=1;key<before.Length;key++)
                if(!before[key]&&after[key])yield return key;
        }
        readonly bool[] initiallyHeld=Snapshot();
        internal void Release()
        {
            var events=new List<Input>();
            foreach(var key in NewlyHeld(initiallyHeld,Snapshot()))
            {
                uint mouse;
                // Virtual keys 1, 2, 4, 5 and 6 are mouse buttons and get a mouse up event; for 5
                // and 6, Data carries 1 or 2 to name the extra button.
                switch(key)
                {
                case 1:mouse=0x0004;break;
                case 6:mouse=0x0100;break;
                case 5:mouse=0x0100;break;
                case 4:mouse=0x0040;break;
                case 2:mouse=0x0010;break;
                default:mouse=0;break;
                }
                if(mouse!=0)
                {
                    events.Add(new Input{Type=0,Data=new Payload{Mouse=new Mouse{
                        Flags=mouse,Data=key==5?1u:key==6?2u:0}}});
                    continue;
                }
                // Keys in this set get the extended flag in addition to key up.
                var extended=key==0xa3||key==0xa5||(key>=0x21&&key<=0x28)||key==0x2d||key==0x2e||
                             (key>=0x5b&&key<=0x5d)||key==0x6f||key==0x90;
                events.Add(new Input{Type=1,Data=new Payload{Keyboard=new Keyboard{
                    Key=(ushort)key,Flags=0x0002u|(extended?0x0001u:0)}}});
            }
            // All releases go out in one SendInput call; nothing is sent when no key became held.
            if(events.Count>0)
                SendInput((uint)events.Count,events.ToArray(),Marshal.SizeOf(typeof(Input)));
        }
    }
}
