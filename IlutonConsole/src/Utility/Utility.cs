using System;
using System.Runtime.InteropServices;
using Com.Ixrevio.Iluton.API;

namespace Com.Ixrevio.Iluton.IlutonConsole.Utility
{
    public static class Utility
    {
        public static class GetLastUserInput
        {
            /// <summary>
            /// Milliseconds since the last keyboard or mouse input, as IlutonLockController computes it.
            /// </summary>
            public static long GetIdleTickCount()
            {
                var lastInput = new Win32Native.LASTINPUTINFO();
                lastInput.cbSize = (uint)Marshal.SizeOf(lastInput);
                Win32Native.GetLastInputInfo(ref lastInput);
                return Environment.TickCount - lastInput.dwTime;
            }
        }
    }
}
