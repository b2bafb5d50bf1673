/*
 * Reads the current WinINet proxy settings with a two-call pattern. The first InternetQueryOption
 * call, made with no buffer, only reports the required byte count. The second call fills an
 * unmanaged buffer of that size, which is then marshaled into InternetProxyInfo. The buffer is
 * freed whether the call succeeds or fails.
 */
using System;
using System.Runtime.InteropServices;

namespace acad_bimtools.Common.Proxy
{
    public class ProxyConfig
    {
        const uint InternetOptionProxy = 38;

        [DllImport("wininet.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern Boolean InternetQueryOption(IntPtr hInternet,
            uint dwOption, IntPtr lpBuffer, ref Int32 lpdwBufferLength);

        public static InternetProxyInfo GetProxyInformation()
        {
            Int32 size = 0;

            // The return value is ignored here, because with a null buffer this call only serves
            // to write the needed size into size.
            InternetQueryOption(IntPtr.Zero, InternetOptionProxy,
                IntPtr.Zero, ref size);

            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(size);

                bool success = InternetQueryOption(IntPtr.Zero, InternetOptionProxy,
                    buffer, ref size);

                if (success)
                {
                    return (InternetProxyInfo)Marshal.PtrToStructure(
                        buffer, typeof(InternetProxyInfo));
                }
                else
                {
                    // SetLastError = true on the import is what lets this Win32Exception pick up
                    // the error code of the failed call.
                    throw new System.ComponentModel.Win32Exception();
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
