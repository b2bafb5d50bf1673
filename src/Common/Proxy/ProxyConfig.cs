/*
 * Reads the system's WinINet proxy settings in two calls. The first passes no buffer and only
 * fills in the size needed. The second fills an unmanaged buffer of that size, which is then
 * copied into an InternetProxyInfo structure.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace acad_bimtools.Common.Proxy
{
    public class ProxyConfig
    {
        private const uint InternetOptionProxy = 38;

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetQueryOption(IntPtr hInternet, uint dwOption, IntPtr lpBuffer, ref int lpdwBufferLength);

        public static InternetProxyInfo GetProxyInformation()
        {
            int bufLen = 0;
            InternetQueryOption(IntPtr.Zero, InternetOptionProxy, IntPtr.Zero, ref bufLen);

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(bufLen);
                if (InternetQueryOption(IntPtr.Zero, InternetOptionProxy, buffer, ref bufLen))
                {
                    var info = (InternetProxyInfo)Marshal.PtrToStructure(buffer, typeof(InternetProxyInfo));
                    return info;
                }

                // Reached only when the second query fails; the parameterless Win32Exception takes
                // the last Win32 error, which SetLastError keeps.
                throw new Win32Exception();
            }
            finally
            {
                // Frees the buffer on both the return and the throw paths.
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
