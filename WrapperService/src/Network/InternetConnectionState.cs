using System;

namespace WrapperService.Network
{
    /// <summary>
    /// Flags: values combine bitwise, e.g. LAN | PROXY = 0x2 | 0x4 = 0x6. The native
    /// InternetGetConnectedState call writes these bits, so the values must match its constants.
    /// </summary>
    [Flags]
    public enum InternetConnectionState : int
    {
        /// <summary>
        /// local system uses a modem to connect to the Internet.
        /// </summary>
        INTERNET_CONNECTION_MODEM = 0x1,

        /// <summary>
        /// local system uses a LAN to connect to the Internet.
        /// </summary>
        INTERNET_CONNECTION_LAN = 0x2,

        /// <summary>
        /// local system uses a proxy server to connect to the Internet.
        /// </summary>
        INTERNET_CONNECTION_PROXY = 0x4,

        /// <summary>
        /// local system has RAS installed.
        /// </summary>
        INTERNET_RAS_INSTALLED = 0x10,

        /// <summary>
        /// local system is in offline mode.
        /// </summary>
        INTERNET_CONNECTION_OFFLINE = 0x20,

        /// <summary>
        /// local system has a valid connection to the Internet,
        /// but it might or might not be currently connected.
        /// </summary>
        INTERNET_CONNECTION_CONFIGURED = 0x40,
    }
}
