/*
 * Declares the user32 interop for installing, chaining and removing a low-level mouse hook, with
 * the constants, struct layouts and callback delegate the native calls expect. MainWindow passes a
 * LowLevelMouseProc to SetWindowsHookEx, forwards every callback through CallNextHookEx and
 * removes the hook with UnhookWindowsHookEx.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;

namespace activemonitor
{
    public class Win32MouseHook
    {
        public const Int32 WH_MOUSE_LL = 14;
        public const Int32 HC_ACTION = 0;
        public const Int32 WM_MOUSEMOVE = 0x0200;

        public struct POINT
        {
            public Int32 x;
            public Int32 y;
        }

        /// <summary>
        /// Fields follow the native layout in order because the callback receives this struct
        /// marshaled by reference; dwExtraInfo is pointer sized.
        /// </summary>
        public struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public Int32 mouseData;
            public Int32 flags;
            public Int32 time;
            public System.IntPtr dwExtraInfo;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate IntPtr LowLevelMouseProc(Int32 nCode, IntPtr wParam, ref MSLLHOOKSTRUCT lParam);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr GetModuleHandle(String lpModuleName);

        [DllImport("user32.dll")]
        public static extern IntPtr SetWindowsHookEx(Int32 idHook, LowLevelMouseProc lpfn, IntPtr hMod, Int32 dwThreadId);

        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hHook, Int32 nCode, IntPtr wParam, ref MSLLHOOKSTRUCT lParam);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hHook);
    }
}
