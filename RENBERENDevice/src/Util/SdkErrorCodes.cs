namespace RENBEREN.Device.Util
{
    /// <summary>
    /// Response codes for errors that come from the SDK rather than from the terminal.
    /// </summary>
    public static class SdkErrorCodes
    {
        public const int SDK_Failure = (int)ErrorCode.Failure;
    }
}
