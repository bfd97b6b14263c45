namespace JalviTo.Api.SenderApi
{
    /// <summary>
    /// Contains response data from sending an API message.
    /// </summary>
    public class SendMessageResult
    {
        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        public uint Status { get; set; }

        /// <summary>
        /// Gets or sets the message identifier.
        /// </summary>
        public uint MessageId { get; set; }

        /// <summary>
        /// Gets or sets the status text.
        /// </summary>
        public string StatusText { get; set; }

        /// <summary>
        /// Gets or sets the balance.
        /// </summary>
        public decimal Balance { get; set; }
    }
}
