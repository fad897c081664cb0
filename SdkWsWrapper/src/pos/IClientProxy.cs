/*
 * Contract for receiving WebSocket events, with the same signature as WsEventHandler.
 */
using SdkWsWrapper.pos.events;

namespace SdkWsWrapper.pos
{
	public interface IClientProxy
	{
		void HandleWsEvent(object sender, WsEventArgs e);
	}
}
