namespace RENBEREN.Device.Terminal.Telium.RBA.Control
{
    /// <summary>
    /// The device implementation as the terminal controls see it: the base implementation plus
    /// the device, data and EMV sub-type numbers they report, all taken from DeviceConst.
    /// </summary>
    public abstract class DeviceImplementation : RENBEREN.Device.DeviceImplementation
    {
        public const int DEVICE_TYPE_CARD_READER = DeviceConst.DEVICE_MSR;
        public const int DEVICE_TYPE_EMV_MESSAGING = DeviceConst.DEVICE_SCRW;
        public const int DEVICE_TYPE_PIN_INPUT_HANDLER = DeviceConst.DEVICE_PINPAD;
        public const int DEVICE_TYPE_CAPTURE_SIGNATURE = DeviceConst.DEVICE_SIGCAP;

        public const int DATA_TYPE_PIN = DeviceConst.DATA_TYPE_PIN_ENTRY;
        public const int CMD_BEGIN_SIGN = DeviceConst.DATA_TYPE_SIG_STATUS;
        public const int CMD_GET_SIGN = DeviceConst.DATA_TYPE_SIG_CAP;

        public const int EMV_Status = DeviceConst.EMV_FLOW_STATUS_DATA;
        public const int EMV_Partial_Approval_OCS_Processed = DeviceConst.EMV_TRACK2_EQUIV;
        public const int EMV_Partial_Approval_HCS_Processed = DeviceConst.EMV_AUTHREQ;
        public const int EMV_Partial_Approval_HCS_ExternAuth = DeviceConst.EMV_CONFIRM_RESP;
        public const int EMV_Offline_Approval = DeviceConst.EMV_USCDBTAID;
    }
}
