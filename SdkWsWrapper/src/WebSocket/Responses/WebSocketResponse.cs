namespace SdkWsWrapper.WebSocket.Responses
{
    #region Using Directives
    #endregion

    /// <summary>
    /// Class WebSocketResponse.
    /// </summary>
    public class WebSocketResponse
    {
        /// <summary>
        /// Gets or sets the response.
        /// </summary>
        /// <value>The response.</value>
        public string Response { get; set; }
    }
}
