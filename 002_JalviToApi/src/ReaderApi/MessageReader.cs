using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading.Tasks;

namespace JalviTo.Api.ReaderApi
{
    /// <summary>
    /// Implements the JalviTo Reader API.
    /// </summary>
    /// <example>
    /// This sample shows how to call the <see cref="MessageReader.ReadMessages"/> method.
    /// <code>
    /// const string userName = "your-username";
    /// const string password = "your-password";
    /// var reader = new MessageReader(userName, password);
    /// const int maxMessageCount = 100;
    /// const bool ackMessages = true;
    /// const string destinationAddress = "+19995551233";
    /// const bool messagesOnly = true; // Don't deliver delivery receipts
    /// const bool dlrsOnly = false; // Do deliver delivery receipts AND normal messages
    /// var results = reader.ReadMessages(
    ///     maxMessageCount,
    ///     ackMessages,
    ///     destinationAddress,
    ///     messagesOnly,
    ///     dlrsOnly);
    /// Console.WriteLine($"Response Status: {results.StatusCode} - {results.StatusMessage}");
    /// if (null != results.Messages)
    /// {
    ///     foreach (var message in results.Messages)
    ///     {
    ///         Console.WriteLine($"  Received message ID: {message.MessageId} from {message.SourceAddr} to {message.DestAddr}");
    ///     }
    ///     Console.WriteLine($"  Received {results.Messages.Length} messages.");
    /// }
    /// </code>
    /// </example>
    public class MessageReader
    {
        /// <summary>
        /// Shared across all readers for connection reuse, like the sender's client, and never
        /// disposed.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient();

        private string _userName;
        private string _password;

        /// <summary>
        /// Gets or sets the gateway's scheme, host and optional port, with no path and no trailing slash.
        /// </summary>
        public string ServerAddress { get; set; } = "https://api2.jalvito.com";

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageReader"/> class.
        /// </summary>
        /// <param name="userName">The API user's account name.</param>
        /// <param name="password">The API user's password.</param>
        public MessageReader(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Reads messages that have arrived on the user's account.
        /// </summary>
        /// <param name="maxMessageCount">The maximum number of messages to retrieve.</param>
        /// <param name="ackMessages">Determines whether to automatically acknowledge the delivered messages (recommended).</param>
        /// <param name="destinationAddress">Filters the messages by destination address.</param>
        /// <param name="messagesOnly">Only return messages (no delivery receipts).</param>
        /// <param name="dlrsOnly">Only return delivery receipts (no messages).</param>
        /// <returns><see cref="ReadMessagesResult"/> containing the messages.</returns>
        public ReadMessagesResult ReadMessages(
            int maxMessageCount,
            bool ackMessages,
            string destinationAddress = null,
            bool messagesOnly = false,
            bool dlrsOnly = false)
        {
            var uri = BuildReaderUri(
                destinationAddress,
                maxMessageCount,
                ackMessages,
                messagesOnly,
                dlrsOnly);
            var formatters = new List<MediaTypeFormatter>()
            {
                new XmlMediaTypeFormatter() { UseXmlSerializer = true }
            };

            // Blocking on Result wraps failures in an AggregateException and can deadlock under a
            // single-threaded synchronization context.
            return new ReadMessagesResult(
                _httpClient
                .GetAsync(uri)
                .ContinueWith(t =>
                    t.Result.Content.ReadAsAsync<Response>(formatters))
                .Unwrap()
                .Result);
        }

        /// <summary>
        /// Reads messages that have arrived on the user's account.
        /// </summary>
        /// <param name="maxMessageCount">The maximum number of messages to retrieve.</param>
        /// <param name="ackMessages">Determines whether to automatically acknowledge the delivered messages (recommended).</param>
        /// <param name="destinationAddress">Filters the messages by destination address.</param>
        /// <param name="messagesOnly">Only return messages (no delivery receipts).</param>
        /// <param name="dlrsOnly">Only return delivery receipts (no messages).</param>
        /// <returns><see cref="ReadMessagesResult"/> containing the messages.</returns>
        public async Task<ReadMessagesResult> ReadMessagesAsync(
            int maxMessageCount,
            bool ackMessages,
            string destinationAddress = null,
            bool messagesOnly = false,
            bool dlrsOnly = false)
        {
            var uri = BuildReaderUri(
                destinationAddress,
                maxMessageCount,
                ackMessages,
                messagesOnly,
                dlrsOnly);
            var formatters = new List<MediaTypeFormatter>()
            {
                new XmlMediaTypeFormatter() { UseXmlSerializer = true }
            };

            // A null response from the formatter makes the ReadMessagesResult constructor throw
            // NullReferenceException.
            return new ReadMessagesResult(
                await _httpClient
                    .GetAsync(uri)
                    .ContinueWith(t =>
                        t.Result.Content.ReadAsAsync<Response>(formatters))
                    .Unwrap());
        }

        /// <summary>
        /// Acknowledges the specified messages to the JalviTo server.
        /// </summary>
        /// <param name="ids">The message IDs received from previous reads.</param>
        /// <returns><see cref="AckMessagesResult"/> containing the results.</returns>
        public AckMessagesResult AckMessages(params long[] ids)
        {
            // A null ids array makes the foreach in BuildAckUri throw; an empty array sends a
            // request with no ID parameters.
            var uri = BuildAckUri(ids);
            var formatters = new List<MediaTypeFormatter>()
            {
                new XmlMediaTypeFormatter() { UseXmlSerializer = true }
            };

            return new AckMessagesResult(
                _httpClient
                .GetAsync(uri)
                .ContinueWith(t => t.Result.Content.ReadAsAsync<AckResponse>(formatters))
                .Unwrap()
                .Result);
        }

        /// <summary>
        /// Acknowledges the specified messages to the JalviTo server.
        /// </summary>
        /// <param name="ids">The message IDs received from previous reads.</param>
        /// <returns><see cref="AckMessagesResult"/> containing the results.</returns>
        public async Task<AckMessagesResult> AckMessagesAsync(params long[] ids)
        {
            var uri = BuildAckUri(ids);
            var formatters = new List<MediaTypeFormatter>()
            {
                new XmlMediaTypeFormatter() { UseXmlSerializer = true }
            };

            return new AckMessagesResult(
                await _httpClient
                .GetAsync(uri)
                .ContinueWith(t => t.Result.Content.ReadAsAsync<AckResponse>(formatters))
                .Unwrap());
        }

        private Uri BuildAckUri(long[] ids)
        {
            // Acknowledgement uses a different host and path from sending, and names the account
            // ACCOUNTNAME instead of USERNAME.
            var uriBuilder = new UriBuilder(ServerAddress + "/api/messages.xml/Ack");

            var userName = Uri.EscapeDataString(_userName ?? string.Empty);
            var password = Uri.EscapeDataString(_password ?? string.Empty);

            // [("&ID={0}", idvalue), ("&ID={0}", idvalue), ...]
            var queryData = new StringBuilder($"ACCOUNTNAME={userName}&PASSWORD={password}");
            // Each id becomes its own repeated ID parameter, for example ids 5 and 9 give
            // "&ID=5&ID=9"; duplicates are sent as given.
            foreach (var item in ids)
            {
                // Longs format without separators under the current culture, so no escaping is
                // needed.
                queryData.Append($"&ID={item}");
            }

            uriBuilder.Query = queryData.ToString();
            return uriBuilder.Uri;
        }

        private Uri BuildReaderUri(string destinationAddress, int maxMessageCount, bool ackMessages, bool messagesOnly, bool dlrsOnly)
        {
            var uriBuilder = new UriBuilder(ServerAddress + "/api/messages.xml");

            var userName = Uri.EscapeDataString(_userName ?? string.Empty);
            var password = Uri.EscapeDataString(_password ?? string.Empty);

            string queryData;
            // A null destination omits the filter and reads messages for every address on the
            // account.
            if (null != destinationAddress)
            {
                var destAddr = Uri.EscapeDataString(destinationAddress);
                // The booleans are written as the literals "true" and "false" rather than relying
                // on bool.ToString casing.
                queryData = $"ACCOUNTNAME={userName}&PASSWORD={password}&DESTADDR={destAddr}&MAXMESSAGECOUNT={maxMessageCount}&ACKMESSAGES={(ackMessages ? "true" : "false")}";
            }
            else
            {
                queryData = $"ACCOUNTNAME={userName}&PASSWORD={password}&MAXMESSAGECOUNT={maxMessageCount}&ACKMESSAGES={(ackMessages ? "true" : "false")}";
            }

            // Setting both messagesOnly and dlrsOnly sends both flags; the client does not reject
            // the combination.
            if (messagesOnly)
            {
                queryData += "&MESSAGESONLY=true";
            }

            if (dlrsOnly)
            {
                queryData += "&DLRSONLY=true";
            }

            uriBuilder.Query = queryData;
            return uriBuilder.Uri;
        }
    }
}
