/*
 * Holds shared string and integer constants. These are a type name that ImplementersManager
 * resolves by reflection to build the Telium implementation, capability and event key names,
 * signature format codes and device network addresses.
 */
using System;

namespace RENBEREN.Device
{
	public abstract class DeviceImplementationConst
	{
		public const String TELIUM_IMPL = "RENBEREN.Device.Terminal.Telium.TeliumImplementation";

		public const String CAPABILITY_DISPLAY = "Capability_Display";
		public const String CAPABILITY_MSR = "Capability_MSR";
		public const String CAPABILITY_EMV = "Capability_SCRW";
		public const String CAPABILITY_SIGCAP = "Capability_SigCap";
		public const String CAPABILITY_PINPAD = "Capabiltiy_PINPad";

		public const String USB_EVENT = "UsbEvent";
		public const String EVENT_SOURCE = "EventSource";
		public const String SIGNATURE_IMAGE = "SignatureImage";
		/// <summary>
		/// Signature format codes; DeviceConst repeats both with the same values.
		/// </summary>
		public const int SIGFORMAT_3BYTEASCII = 1;
		public const int SIGFORMAT_4BYTERAW = 2;

		public const String IPP320_IP = "192.168.1.89";
		public const String ISC250_IP = "192.168.1.82";
		public const String INGENICO_IP = "192.168.1.82";
	}
}
