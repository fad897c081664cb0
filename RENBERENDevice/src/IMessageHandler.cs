/*
 * Contract for the layer between a device stream and the application: it consumes stream and
 * send-acknowledgement events, raises card, EMV, download, signature, PIN, button and error
 * events, and takes enable and direct commands as raw bytes.
 */
using System;
using System.Collections.Generic;
using RENBEREN.Device.Comm;
using RENBEREN.Device.Events;

namespace RENBEREN.Device
{
    public interface IMessageHandler : IDisposable
    {
        event CardSwipeEventHandler CardSwiped;
        event EMVDataEventHandler EMVData;
        event DownloadEventHandler Download;
        event SignatureCaptureEventHandler SignatureCaptured;
        event PINPadEventHandler PINCaptured;
        event DisplayEventHandler ButtonPressCaptured;
        event SystemErrorEventHandler SystemError;
        EventHandler OnOnline { get; set; }
        EventHandler OnOffline { get; set; }

        /// <summary>
        /// TcpStream subscribes these two methods to its own events in its constructor.
        /// </summary>
        void HandleDeviceStreamEvent(object sender, DeviceStreamEventArgs e);
        void HandleMessageSentEvent(object sender, MessageSentEventArgs e);

        void Initialize(int device);
        void Initialize();
		void SendOnline();
		void SendOffline();
        void Close();
        void EnableReaders(byte[] data);
        void EnableSignatureCapture(byte[] data);
        void EnablePINEntry(byte[] data);
        void EnableDisplay(byte[] data);
        void DirectIO(byte[] data);

        Dictionary<String, String> DeviceInfo { get; }
        
    }
}
