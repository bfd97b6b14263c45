using System.Xml.Serialization;

namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Contains response data from the message read endpoint.
    /// </summary>
    public class ReadMessagesResult : Response
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReadMessagesResult"/> class.
        /// </summary>
        /// <param name="r">The Response from the JalviTo API.</param>
        public ReadMessagesResult(Response r)
        {
            // Copies the Messages reference, so the result shares the array with the deserialized
            // response, and it may be null when no messages were returned.
            AccountName = r.AccountName;
            StatusCode = r.StatusCode;
            StatusMessage = r.StatusMessage;
            Messages = r.Messages;
        }
    }
}
