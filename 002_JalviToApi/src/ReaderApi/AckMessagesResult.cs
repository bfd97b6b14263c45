namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Contains response data from the message acknowledgment endpoint.
    /// </summary>
    public class AckMessagesResult : AckResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AckMessagesResult"/> class.
        /// </summary>
        /// <param name="r">The Ack response from the JalviTo API.</param>
        public AckMessagesResult(AckResponse r)
        {
            // Copies the array reference, so this result shares AcknowledgedIds with the response
            // it was built from.
            StatusCode = r.StatusCode;
            StatusMessage = r.StatusMessage;
            AckCount = r.AckCount;
            AcknowledgedIds = r.AcknowledgedIds;
        }
    }
}
