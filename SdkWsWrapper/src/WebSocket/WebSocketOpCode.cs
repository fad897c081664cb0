using System;

namespace SdkWsWrapper.WebSocket
{
	#region WebSocket OpCode Enum

	/// <summary>
	/// Defines the WebSocket Frame Op Code enumeration.
	/// </summary>
	public enum WebSocketOpCode : byte
	{
		/// <summary>
		/// Indicates a continuation frame.
		/// </summary>
		ContinuationFrame = 0x00,

		/// <summary>
		/// Indicates a text data frame.
		/// </summary>
		TextFrame = 0x01,

		/// <summary>
		/// Indicates a binary data frame.
		/// </summary>
		BinaryFrame = 0x02,

		/// <summary>
		/// Indicates a connection close data frame and the end of the current stream of data.
		/// </summary>
		ConnectionClose = 0x08,

		/// <summary>
		/// Indicates a Ping frame.
		/// </summary>
		Ping = 0x09,

		/// <summary>
		/// Indicates a Pong frame.
		/// </summary>
		Pong = 0x0A
	}
	#endregion
}
