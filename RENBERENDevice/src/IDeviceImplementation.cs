/*
 * Contract for a disposable device driver covering initialization and closing, presence and online
 * state, device information and terminal status, named actions with string data, and device events
 * raised to subscribers.
 */
using System;
using System.Collections.Generic;

using RENBEREN.Device.Events;

namespace RENBEREN.Device
{
    public interface IDeviceImplementation : IDisposable
    {
        void Initialize();
        bool IsInitialized { get; }
        void Close();

        bool IsPresent();
        void SetPresent(bool present);

        void ProcessAction(String actionName, Dictionary<String, String> data);

        DeviceManager GetManager();

        DeviceManager SDKManager { get; set; }

        void SetOnline(bool online);
        bool IsOnline();

        Dictionary<String, String> DeviceInfo { get; set; }
        Dictionary<String, String> TerminalStatus();

        void RaiseDeviceEvent(DeviceEventArgs e);
        event SDKEventHandler DeviceEvent;

        void RequestAction(DeviceAction da);
    }
}
