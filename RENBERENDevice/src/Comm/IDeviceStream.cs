/*
 * Contract for a disposable device connection that can connect, send bytes given a length and
 * offset, and disconnect.
 */
using System;
using System.Net.Sockets;
using RENBEREN.Device.Events;
using RENBEREN.Device;

namespace RENBEREN.Device.Comm
{
    public interface IDeviceStream : IDisposable
    {
        bool connect();
        void SendBytes( byte[] msg, int len, int offset );
        bool Disconnect();
    }
}
