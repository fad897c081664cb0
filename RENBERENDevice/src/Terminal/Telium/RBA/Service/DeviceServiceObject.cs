namespace RENBEREN.Device.Terminal.Telium.RBA.Service
{
    public static class DeviceServiceObject
    {
        /// <summary>
        /// Service objects numbered as the devices they serve.
        /// </summary>
        public enum DeviceServiceObjectType
        {
            MSRSO = DeviceConst.DEVICE_MSR,
            SmartCardRWSO = DeviceConst.DEVICE_SCRW,
            PINPadSO = DeviceConst.DEVICE_PINPAD,
            SignatureCaptureSO = DeviceConst.DEVICE_SIGCAP
        }
    }
}
