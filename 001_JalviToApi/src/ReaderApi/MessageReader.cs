/*
 * Reads queued messages and DLRs from a gateway over HTTP GET and turns the XML reply into plain
 * objects. Both read methods build the same URI through BuildUri from the stored credentials and
 * the caller's filters. They send it through one HttpClient shared by every MessageReader and
 * deserialize the body with XmlSerializer into Response, which is then copied into a
 * ReadMessagesResult. ServerAddress is read each time a URI is built, so changing it affects only
 * later calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace JalviTo.Api.ReaderApi
{
    public class MessageReader
    {
        /// <summary>
        /// Static, so all instances share it; each request carries an absolute URI, so instances
        /// with different ServerAddress values can still use it.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Kept as given and escaped only when BuildUri puts them into the query.
        /// </summary>
        private string _userName;
        private string _password;

        /// <summary>
        /// Gets or sets the gateway's scheme, host and optional port, with no path and no trailing slash.
        /// </summary>
        public string ServerAddress { get; set; } = "https://api2.textgateway.example";

        /// <summary>
        /// Null is accepted for either value and becomes an empty query value.
        /// </summary>
        public MessageReader(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        /// <param name="maxMessageCount">The maximum number of messages to read.</param>
        /// <param name="ackMessages">True to acknowledge the retrieved messages, false to leave them in the retrieval queue.</param>
        /// <param name="destinationAddress">Optional parameter which specifies the destination address a message was sent to (on your account).</param>
        /// <param name="messagesOnly">True to indicate that only messages are to be retrieved (and not DLRs).</param>
        /// <param name="dlrsOnly">True to indicate that only DLRs are to be retrieved (and not the messages).</param>
        public ReadMessagesResult ReadMessages(int maxMessageCount, bool ackMessages, string destinationAddress = null, bool messagesOnly = false, bool dlrsOnly = false)
        {
            // Blocks the calling thread until the reply is fully deserialized.
            Uri uri = BuildUri(destinationAddress, maxMessageCount, ackMessages, messagesOnly, dlrsOnly);

            // UseXmlSerializer makes the formatter honour the System.Xml.Serialization attributes
            // on Response and Message; the default DataContractSerializer would ignore them.
            List<MediaTypeFormatter> formatters = new List<MediaTypeFormatter>
            {
                new XmlMediaTypeFormatter()
                {
                    UseXmlSerializer = true,
                }
            };

            // The body is parsed whatever the HTTP status. Failures reach the caller wrapped in
            // AggregateException because of the final .Result.
            Response response = _httpClient.GetAsync(uri).
                ContinueWith(t =>
                {
                    return t.Result.Content.ReadAsAsync<Response>(formatters);
                }, TaskContinuationOptions.None).Unwrap().Result;

            return new ReadMessagesResult(response);
        }

        /// <summary>
        /// Same URI and parsing as ReadMessages, but awaiting lets failures surface unwrapped and
        /// frees the caller's thread.
        /// </summary>
        public async Task<ReadMessagesResult> ReadMessagesAsync(int maxMessageCount, bool ackMessages, string destinationAddress = null, bool messagesOnly = false, bool dlrsOnly = false)
        {
            Uri uri = BuildUri(destinationAddress, maxMessageCount, ackMessages, messagesOnly, dlrsOnly);

            List<MediaTypeFormatter> formatters = new List<MediaTypeFormatter>
            {
                new XmlMediaTypeFormatter()
                {
                    UseXmlSerializer = true,
                }
            };

            Response response = await _httpClient.GetAsync(uri)
                .ContinueWith(t =>
                {
                    return t.Result.Content.ReadAsAsync<Response>(formatters);
                }, TaskContinuationOptions.None).Unwrap();

            return new ReadMessagesResult(response);
        }

        private Uri BuildUri(string destinationAddress, int maxMessageCount, bool ackMessages, bool messagesOnly, bool dlrsOnly)
        {
            string query;

            // The path is appended directly, so a trailing slash on ServerAddress would give a
            // double slash.
            var builder = new UriBuilder(ServerAddress + "/api/messages.xml");

            // Each value is percent-escaped so characters such as & or = cannot break the query.
            string user = Uri.EscapeDataString(_userName ?? String.Empty);
            string pass = Uri.EscapeDataString(_password ?? String.Empty);

            // Example: user "a b", password "x&y", no destination, 10, true gives
            // ACCOUNTNAME=a%20b&PASSWORD=x%26y&MAXMESSAGECOUNT=10&ACKMESSAGES=true.
            if (destinationAddress != null)
            {
                string to = Uri.EscapeDataString(destinationAddress);

                query = String.Format("ACCOUNTNAME={0}&PASSWORD={1}&DESTADDR={2}&MAXMESSAGECOUNT={3}&ACKMESSAGES={4}",
                    user, pass, to, maxMessageCount, (ackMessages ? "true" : "false"));
            }
            else
            {
                query = String.Format("ACCOUNTNAME={0}&PASSWORD={1}&MAXMESSAGECOUNT={2}&ACKMESSAGES={3}",
                    user, pass, maxMessageCount, (ackMessages ? "true" : "false"));
            }

            // Both filter flags may be set; both parameters are then sent.
            if (messagesOnly)
            {
                query += "&MESSAGESONLY=true";
            }

            if (dlrsOnly)
            {
                query += "&DLRSONLY=true";
            }

            // UriBuilder adds the leading question mark, so the query string is built without one.
            builder.Query = query;
            return builder.Uri;
        }
    }

    /// <summary>
    /// Copies a deserialized Response field by field, so callers get the reply's values under their
    /// own type.
    /// </summary>
    public class ReadMessagesResult : Response
    {
        public ReadMessagesResult(Response r)
        {
            AccountName = r.AccountName;
            StatusCode = r.StatusCode;
            StatusMessage = r.StatusMessage;
            // The array reference is shared with the source Response, not cloned.
            Messages = r.Messages;
        }
    }

    [System.Xml.Serialization.XmlRootAttribute("GetMessagesResponse")]
    public class Response
    {
        [System.Xml.Serialization.XmlElementAttribute("AccountName")]
        public string AccountName { get; set; }

        /// <summary>
        /// Nullable, so a reply without this element leaves it null instead of 0.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute()]
        public Nullable<int> StatusCode { get; set; }

        [System.Xml.Serialization.XmlElementAttribute()]
        public string StatusMessage { get; set; }

        /// <summary>
        /// With no XmlArray attribute the wrapper keeps the property name, so the expected shape is
        /// &lt;Messages&gt;&lt;Message&gt;…&lt;/Message&gt;&lt;/Messages&gt;.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Message", IsNullable = false)]
        public Message[] Messages { get; set; }
    }

    public class Message
    {
        [System.Xml.Serialization.XmlElementAttribute("MessageId")]
        public long MessageId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("AccountName")]
        public string AccountName { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("SourceAddr")]
        public string SourceAddr { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("DestAddr")]
        public string DestAddr { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("ArrivalTimeUTC")]
        public System.DateTime ArrivalTimeUTC { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("MessageContents")]
        public string MessageContents { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Dlr")]
        public bool Dlr { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("DlrOriginalMessageId")]
        public long DlrOriginalMessageId { get; set; }

        /// <summary>
        /// XmlElement on an array means no wrapper: each repeated MessageParameters element becomes
        /// one entry.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("MessageParameters")]
        public MessageParameter[] MessageParameters { get; set; }
    }

    /// <summary>
    /// Its elements are named Key and Value by default.
    /// </summary>
    public class MessageParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
