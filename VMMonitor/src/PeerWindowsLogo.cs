/*
 * Forwards the Windows logo keys to the remote desktop while the helper's viewer window is in
 * front. A low-level keyboard hook swallows the local logo-key events, so the local Start menu
 * stays shut, and queues them; Pump hands the queue to send on the UI thread, and Dispose unhooks
 * and lifts on the remote side any logo key that is still held there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace VMMonitor
{
    /// <summary>Carries the Windows keys into the remote picture.</summary>
    sealed class PeerWindowsLogo:IDisposable
    {
        delegate IntPtr LowLevel(int code,IntPtr message,IntPtr data);
        [DllImport("user32.dll",SetLastError=true)]
        static extern IntPtr SetWindowsHookEx(int type,LowLevel callback,IntPtr module,uint thread);
        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hook,int code,IntPtr message,IntPtr data);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr window,uint kind);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetModuleHandle(string name);
        /// <summary>
        /// Kept in a field so the delegate handed to SetWindowsHookEx lives as long as the hook.
        /// </summary>
        readonly LowLevel callback;
        readonly IntPtr window;readonly Action<bool,bool> send;
        /// <summary>Swallowed events as (right key, key up), oldest first.</summary>
        readonly Queue<KeyValuePair<bool,bool>> queued=new Queue<KeyValuePair<bool,bool>>();
        /// <summary>Left and right logo keys last sent down to the remote side.</summary>
        readonly bool[] held=new bool[2];
        IntPtr hook;
        /// <summary>
        /// window is the viewer's root window; send(right, up) passes one event on and may throw
        /// COMException, as does a hook that Windows refuses.
        /// </summary>
        internal PeerWindowsLogo(IntPtr window,Action<bool,bool> send)
        {
            this.window=window;this.send=send;callback=Check;
            // 13 is WH_KEYBOARD_LL; it runs on this thread's message loop.
            hook=SetWindowsHookEx(13,callback,GetModuleHandle(null),0);
            if(hook==IntPtr.Zero)throw new COMException("Windows не позволила перехватить клавишу Windows.",Marshal.GetHRForLastWin32Error());
        }
        IntPtr Check(int code,IntPtr message,IntPtr data)
        {
            // KBDLLHOOKSTRUCT holds the virtual key at offset 0 and the flags at 8: 0x80 is a key
            // up and 0x10 an injected event, which is let through.
            if(code==0)
            {
                int key=Marshal.ReadInt32(data),flags=Marshal.ReadInt32(data,8);
                if((key==0x5B||key==0x5C)&&(flags&0x10)==0&&GetAncestor(GetForegroundWindow(),2)==window)
                {queued.Enqueue(new KeyValuePair<bool,bool>(key==0x5C,(flags&0x80)!=0));return new IntPtr(1);}
            }
            return CallNextHookEx(IntPtr.Zero,code,message,data);
        }
        /// <summary>Sends the queued events in order; one that fails stays queued.</summary>
        internal void Pump()
        {
            while(queued.Count>0)
            {
                var next=queued.Peek();
                send(next.Key,next.Value);
                queued.Dequeue();held[next.Key?1:0]=!next.Value;
            }
        }
        public void Dispose()
        {
            if(hook!=IntPtr.Zero){UnhookWindowsHookEx(hook);hook=IntPtr.Zero;}
            queued.Clear();
            for(var side=0;side<2;side++)if(held[side]){held[side]=false;send(side==1,true);}
        }
    }
}
