/*
 * Installs thread keyboard hooks on the viewer window's thread and on the threads of its child
 * windows owned by the same process. It calls exit when Esc arrives with Ctrl down while the
 * viewer is the foreground ancestor. The matching key event is consumed so the viewer never
 * receives it, and Dispose removes every hook that was installed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace VMMonitor
{
    /// <summary>Watches Ctrl+Esc in the picture, consumed before the client window sees it.</summary>
    sealed class PeerViewerEscape:IDisposable
    {
        delegate IntPtr Keyboard(int code,IntPtr key,IntPtr flags);
        delegate bool Child(IntPtr window,IntPtr state);
        [DllImport("user32.dll")]
        static extern IntPtr SetWindowsHookEx(int type,Keyboard callback,IntPtr module,
                                              uint thread);
        [DllImport("user32.dll")]
        static extern bool UnhookWindowsHookEx(IntPtr handle);
        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr handle,int code,IntPtr key,IntPtr flags);
        [DllImport("user32.dll")]
        static extern bool EnumChildWindows(IntPtr parent,Child callback,IntPtr state);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern IntPtr GetAncestor(IntPtr window,uint kind);
        [DllImport("user32.dll")]
        static extern short GetKeyState(int key);
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int key);
        /// <summary>
        /// Kept in a field so the delegate passed to SetWindowsHookEx is not collected while the
        /// hooks still call it.
        /// </summary>
        readonly Keyboard callback;
        readonly List<IntPtr> handles=new List<IntPtr>();
        readonly IntPtr viewer;readonly Action exit;
        internal PeerViewerEscape(IntPtr viewer,Action exit)
        {
            this.viewer=viewer;this.exit=exit;callback=Check;
            uint owner;
            // The set keeps one entry per thread even when several windows share it.
            var threads=new HashSet<uint>{GetWindowThreadProcessId(viewer,out owner)};
            EnumChildWindows(viewer,(child,state)=>{
                uint childProcess;
                var threadId=GetWindowThreadProcessId(child,out childProcess);
                if(childProcess==owner)threads.Add(threadId);return true;
            },IntPtr.Zero);
            foreach(var threadId in threads)
            {
                // A thread id of 0 is skipped, and hooks that fail to install are not recorded.
                if(threadId==0)continue;
                var hook=SetWindowsHookEx(2,callback,IntPtr.Zero,threadId);
                if(hook!=IntPtr.Zero)handles.Add(hook);
            }
        }
        IntPtr Check(int code,IntPtr key,IntPtr flags)
        {
            // Ctrl counts as down if either the thread's key state or the asynchronous state shows
            // it.
            if(code==0&&key==new IntPtr(0x1b)&&
               GetAncestor(GetForegroundWindow(),2)==viewer&&
               (GetKeyState(0x11)<0||GetAsyncKeyState(0x11)<0))
            {exit();return new IntPtr(1);}
            // Every other event goes on to the next hook; returning 1 above is what consumes the
            // key.
            return CallNextHookEx(IntPtr.Zero,code,key,flags);
        }
        public void Dispose()
        {
            foreach(var hook in handles)UnhookWindowsHookEx(hook);
            handles.Clear();
        }
    }
}
