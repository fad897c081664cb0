/*
 * Delegate type for WebSocket event callbacks, taking the sender and its WsEventArgs.
 */
namespace SdkWsWrapper.pos.events
{
	public delegate void WsEventHandler(object sender, WsEventArgs e);
}
