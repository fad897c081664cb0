/*
 * Delegate types for the device layer's events, each taking the sender and its own event-args
 * type.
 */
namespace RENBEREN.Device.Events
{
    public delegate void CardSwipeEventHandler(object sender, CardSwipeEventArgs e);
    public delegate void UsbEventHandler(object sender, UsbEventArgs e);
    public delegate void DataEventHandler(object sender, DataEventArgs e);
    public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);
    public delegate void EMVDataEventHandler(object sender, EMVDataEventArgs e);
    
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
    public delegate void SDKEventHandler(object sender, DeviceEventArgs e);
    public delegate void PINPadEventHandler(object sender, PINPadEventArgs e);
    /// <summary>
    /// TcpStream's DeviceStreamEvent uses this type and is bound to
    /// IMessageHandler.HandleDeviceStreamEvent, carrying received data or a send failure.
    /// </summary>
    public delegate void DeviceStreamEventHandler(object sender, DeviceStreamEventArgs e);
    /// <summary>
    /// Carries whether the last send was acknowledged; TcpStream binds it to
    /// IMessageHandler.HandleMessageSentEvent.
    /// </summary>
    public delegate void MessageSentEventHandler(object sender, MessageSentEventArgs e);

    public delegate void SignatureCaptureEventHandler(object sender, SignatureCaptureEventArgs e);
    public delegate void SimulatorDataReceivedEventHandler(object sender, SimulatorDataReceivedEventArgs e);
    public delegate void SystemErrorEventHandler(object sender, SystemErrorEventArgs e);
    public delegate void DisplayEventHandler(object sender, DisplayEventArgs e);

}
