/*
 * Sends one text message per call through a gateway's HTTP GET interface and reports the outcome
 * from its XML reply. BuildUri puts the addresses, text, credentials and optional DLR flag into
 * the query. Both send methods issue it through one HttpClient shared by every MessageSender and
 * deserialize the reply with XmlSerializer into Response. The nested result and the balance are
 * then flattened into a SendMessageResult.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace JalviTo.Api.SenderApi
{
    public class MessageSender
    {
        /// <summary>
        /// Static and shared by every instance; each call passes an absolute URI built from that
        /// instance's ServerAddress.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient();

        private string _userName;
        private string _password;

        /// <summary>
        /// Gets or sets the gateway's scheme, host and optional port, with no path and no trailing slash.
        /// </summary>
        public string ServerAddress { get; set; } = "https://api.textgateway.example";

        public MessageSender(string userName, string password)
        {
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Blocks until the reply is parsed; failures reach the caller wrapped in
        /// AggregateException because of .Result.
        /// </summary>
        public SendMessageResult SendMessage(string sourceAddress, string destinationAddress, string message, bool requestDlr = false)
        {
            Uri uri = BuildUri(sourceAddress, destinationAddress, message, requestDlr);

            // XmlSerializer is needed so the XmlRoot and XmlElement names on Response, Results and
            // Result are honoured.
            List<MediaTypeFormatter> formatters = new List<MediaTypeFormatter>
            {
                new XmlMediaTypeFormatter()
                {
                    UseXmlSerializer = true,
                }
            };

            Response response = _httpClient.GetAsync(uri).
                ContinueWith(t =>
                {
                    return t.Result.Content.ReadAsAsync<Response>(formatters);
                }, TaskContinuationOptions.None).Unwrap().Result;

            // Relies on the reply containing results/result; if either element is absent, these
            // property reads throw NullReferenceException.
            return new SendMessageResult()
            {
                MessageId = response.Results.Result.MessageId,
                Status = response.Results.Result.Status,
                StatusText = response.Results.Result.StatusText,
                Balance = response.Balance
            };
        }

        /// <summary>
        /// Same request and mapping as SendMessage, but awaited, so exceptions arrive unwrapped.
        /// </summary>
        public async Task<SendMessageResult> SendMessageAsync(string sourceAddress, string destinationAddress, string message, bool requestDlr = false)
        {
            Uri uri = BuildUri(sourceAddress, destinationAddress, message, requestDlr);

            List<MediaTypeFormatter> formatters = new List<MediaTypeFormatter>
            {
                new XmlMediaTypeFormatter()
                {
                    UseXmlSerializer = true,
                }
            };

            var response = await _httpClient.GetAsync(uri)
                .ContinueWith(t =>
                {
                    return t.Result.Content.ReadAsAsync<Response>(formatters);
                }, TaskContinuationOptions.None).Unwrap();

            return new SendMessageResult()
            {
                MessageId = response.Results.Result.MessageId,
                Status = response.Results.Result.Status,
                StatusText = response.Results.Result.StatusText,
                Balance = response.Balance
            };
        }

        /// <summary>
        /// destinationAddress and message must be non-null, since Uri.EscapeDataString throws
        /// ArgumentNullException on null. Null credentials become empty values.
        /// </summary>
        private Uri BuildUri(string sourceAddress, string destinationAddress, string message, bool requestDlr)
        {
            // Build URI
            var builder = new UriBuilder(ServerAddress + "/bin/send.xml");

            string query;
            string to = Uri.EscapeDataString(destinationAddress);
            // Example: "Hi & bye" becomes Hi%20%26%20bye, so the ampersand stays part of the
            // message.
            string msg = Uri.EscapeDataString(message);
            string user = Uri.EscapeDataString(_userName ?? String.Empty);
            string pass = Uri.EscapeDataString(_password ?? String.Empty);

            // A null source leaves SOURCEADDR out of the query entirely.
            if (sourceAddress != null)
            {
                string from = Uri.EscapeDataString(sourceAddress);
                query = String.Format("SOURCEADDR={0}&DESTADDR={1}&USERNAME={2}&PASSWORD={3}&MESSAGE={4}", from, to, user, pass, msg);
            }
            else
            {
                query = String.Format("DESTADDR={0}&USERNAME={1}&PASSWORD={2}&MESSAGE={3}", to, user, pass, msg);
            }

            // Only added when requested; otherwise no DLR parameter is sent.
            if (requestDlr)
            {
                query += "&DLR=1";
            }

            // UriBuilder supplies the leading question mark.
            builder.Query = query;
            return builder.Uri;
        }
    }

    /// <summary>
    /// Flat copy of the nested result plus the account balance returned with it.
    /// </summary>
    public class SendMessageResult
    {
        public uint Status { get; set; }

        public uint MessageId { get; set; }

        public string StatusText { get; set; }

        public decimal Balance { get; set; }
    }

    /// <summary>
    /// Expected shape:
    /// &lt;response&gt;&lt;results&gt;&lt;result&gt;&lt;status/&gt;&lt;msgid/&gt;&lt;statustext/&gt;&lt;/result&gt;&lt;/results&gt;&lt;balance/&gt;&lt;/response&gt;.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("response")]
    public class Response
    {
        [System.Xml.Serialization.XmlElement("results")]
        public Results Results { get; set; }

        /// <summary>
        /// A reply without this element leaves the balance at 0.
        /// </summary>
        [System.Xml.Serialization.XmlElement("balance")]
        public decimal Balance { get; set; }
    }

    public class Results
    {
        [System.Xml.Serialization.XmlElement("result")]
        public Result Result { get; set; }
    }
    public class Result
    {
        [System.Xml.Serialization.XmlElement("status")]
        public uint Status { get; set; }

        [System.Xml.Serialization.XmlElement("msgid")]
        public uint MessageId { get; set; }

        [System.Xml.Serialization.XmlElement("statustext")]
        public string StatusText { get; set; }
    }
}
