/*
 * Wraps the WinINet InternetSetOption call; Refresh invokes it twice in a fixed order, each time
 * with a different option code and no data buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace IEProxyManagerWin.Utils
{
    public static class IESettings
    {
        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool InternetSetOption(
            IntPtr hInternet,
            int dwOption,
            IntPtr lpBuffer,
            int dwBufferLength
        );

        public static void Refresh()
        {
            // A zero handle applies the option globally rather than to one session.
            InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);
        }
    }
}
