namespace SdkWsWrapper.WebSocket.Responses
{
    #region Using Directives
    #endregion

    /// <summary>
    /// Class TransactionSentResponse.
    /// </summary>
    /// <seealso cref="SdkWsWrapper.WebSocket.Responses.WebSocketResponse" />
    public class TransactionSentResponse : WebSocketResponse
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransactionSentResponse"/> class.
        /// </summary>
        public TransactionSentResponse()
        {
            // Fixed value so the serialized JSON carries "Response":"TransactionSent" and the
            // receiver can tell this message type apart.
            Response = "TransactionSent";
        }
    }
}
