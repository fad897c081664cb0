namespace RENBEREN.Device.Events
{
    /// <summary>
    /// Event types of a DeviceEventArgs, as named by the device controls.
    /// </summary>
    public static class DeviceEvents
    {
        public const int DEVICE_EVENT_DATA = DeviceConst.EVENT_TYPE_DATA;
        public const int DEVICE_EVENT_ERROR = DeviceConst.EVENT_TYPE_ERROR;
    }
}
