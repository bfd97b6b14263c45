using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace JalviTo.Api.SenderApi
{
    /// <summary>
    /// Implements the JalviTo Sender API.
    /// </summary>
    /// <example>
    /// This sample shows how to call the <see cref="MessageSender.SendMessage"/> method.
    /// <code>
    /// const string userName = "your-username";
    /// const string password = "your-password";
    /// const string sourceAddress = "your-longcode"; // optional - omit if only requesting shortcode or alphanumeric destinations
    /// var sender = new MessageSender(userName, password);
    /// var result = sender.SendMessage(sourceAddress, "+19995551233", "My Test Message");
    /// Console.WriteLine($"{result.Status}: {result.StatusText}, Balance: {result.Balance}");
    /// </code>
    /// </example>
    public class MessageSender
    {
        /// <summary>
        /// One client is shared by every instance so repeated sends reuse connections instead of
        /// opening a socket per call; it is never disposed.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient();

        private string _userName;
        private string _password;

        /// <summary>
        /// Gets or sets the gateway's scheme, host and optional port, with no path and no trailing slash.
        /// </summary>
        public string ServerAddress { get; set; } = "https://api.jalvito.com";

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageSender"/> class.
        /// </summary>
        /// <param name="userName">The API user's username.</param>
        /// <param name="password">The API user's password.</param>
        public MessageSender(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Sends an SMS message.
        /// </summary>
        /// <param name="sourceAddress">The message source address.</param>
        /// <param name="destinationAddress">The message destination address.</param>
        /// <param name="message">The message.</param>
        /// <param name="requestDlr">
        /// If <c>true</c>, a delivery receipt will be requested.
        /// It will be delivered to your account in the form of a Message instance with its Dlr property set to true.
        /// </param>
        /// <returns>a <see cref="SendMessageResult"/> indicating the result of the operation.</returns>
        public SendMessageResult SendMessage(string sourceAddress, string destinationAddress, string message, bool requestDlr = false)
        {
            var uri = BuildUri(sourceAddress, destinationAddress, message, requestDlr);
            var formatters = new List<MediaTypeFormatter>()
            {
                new XmlMediaTypeFormatter() { UseXmlSerializer = true }
            };

            // Blocking on Result wraps any HTTP or XML failure in an AggregateException, and can
            // deadlock if called on a thread with a single-threaded synchronization context.
            var response =
                _httpClient
                .GetAsync(uri)
                .ContinueWith(t =>
                    t.Result.Content.ReadAsAsync<Response>(formatters))
                .Unwrap()
                .Result;

            // Results and Result are not null-checked; a response without a results element throws
            // a NullReferenceException here.
            return new SendMessageResult()
            {
                MessageId = response.Results.Result.MessageId,
                Status = response.Results.Result.Status,
                StatusText = response.Results.Result.StatusText,
                Balance = response.Balance
            };
        }

        /// <summary>
        /// Sends an SMS message.
        /// </summary>
        /// <param name="sourceAddress">The message source address.</param>
        /// <param name="destinationAddress">The message destination address.</param>
        /// <param name="message">The message.</param>
        /// <param name="requestDlr">
        /// If <c>true</c>, a delivery receipt will be requested.
        /// It will be delivered to your account in the form of a Message instance with its Dlr property set to true.
        /// </param>
        /// <returns>a <see cref="SendMessageResult"/> indicating the result of the operation.</returns>
        public async Task<SendMessageResult> SendMessageAsync(string sourceAddress, string destinationAddress, string message, bool requestDlr = false)
        {
            var uri = BuildUri(sourceAddress, destinationAddress, message, requestDlr);
            var formatters = new List<MediaTypeFormatter>()
            {
                new XmlMediaTypeFormatter() { UseXmlSerializer = true }
            };

            // The continuation reads t.Result, so a failed GET surfaces as an AggregateException
            // from inside the continuation.
            var response =
                await _httpClient
                .GetAsync(uri)
                .ContinueWith(t =>
                    t.Result.Content.ReadAsAsync<Response>(formatters))
                .Unwrap();

            return new SendMessageResult()
            {
                MessageId = response.Results.Result.MessageId,
                Status = response.Results.Result.Status,
                StatusText = response.Results.Result.StatusText,
                Balance = response.Balance
            };
        }

        private Uri BuildUri(string sourceAddress, string destinationAddress, string message, bool requestDlr)
        {
            // Credentials travel in the query string, so they appear in the full request URI.
            var uriBuilder = new UriBuilder(ServerAddress + "/bin/send.xml");

            string queryData;
            // A null destination or message makes EscapeDataString throw ArgumentNullException;
            // only the credentials fall back to empty.
            var destAddr = Uri.EscapeDataString(destinationAddress);
            var messageData = Uri.EscapeDataString(message);
            var userName = Uri.EscapeDataString(_userName ?? string.Empty);
            var password = Uri.EscapeDataString(_password ?? string.Empty);
            // A null source address omits SOURCEADDR entirely, while an empty string still sends
            // SOURCEADDR with no value.
            if (null != sourceAddress)
            {
                var srcAddr = Uri.EscapeDataString(sourceAddress);
                queryData = $"SOURCEADDR={srcAddr}&DESTADDR={destAddr}&USERNAME={userName}&PASSWORD={password}&MESSAGE={messageData}";
            }
            else
            {
                queryData = $"DESTADDR={destAddr}&USERNAME={userName}&PASSWORD={password}&MESSAGE={messageData}";
            }

            if (requestDlr)
            {
                // Appended last, so the receipt flag never changes the order of the other
                // parameters.
                queryData += "&DLR=1";
            }

            // The query is already escaped; UriBuilder must not escape it again, so each value is
            // escaped on its own above.
            uriBuilder.Query = queryData;
            return uriBuilder.Uri;
        }
    }
}
