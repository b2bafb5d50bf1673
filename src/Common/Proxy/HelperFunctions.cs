/*
 * Plain types that describe how an internet connection is opened and which proxy it goes through.
 */
using System;
using System.Net.NetworkInformation;
using acad_bimtools.Common;
using acad_bimtools.Common.Controls;

namespace acad_bimtools.Common.Proxy
{
    #region enums
    public enum InternetOpenType
    {
        PreConfig,
        Direct,
        /// <summary>
        /// The explicit values skip 2: PreConfig is 0, Direct 1, Proxy 3 and
        /// PreConfigWithNoAutoProxy 4.
        /// </summary>
        Proxy = 3,
        PreConfigWithNoAutoProxy = 4
    }

    #endregion

    #region structs
    public struct InternetProxyInfo
    {
        public InternetOpenType AccessType;
        public String ProxyAddress;
        public String ProxyBypass;
    }
    #endregion
}
