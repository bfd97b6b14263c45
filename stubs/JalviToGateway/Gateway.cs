// Stand-in for the JalviTo gateway server, which can't be reached from here. It keeps accounts,
// balances and message queues in memory and answers the client library's send, read and
// acknowledge requests on 127.0.0.1, one at a time, with the XML elements that the clients map.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace JalviToGateway
{
    /// <summary>
    /// An in-memory stand-in for the JalviTo gateway's send, read and acknowledge endpoints.
    /// </summary>
    public class Gateway : IDisposable
    {
        /// <summary>
        /// The price of one message, taken off the sender's balance.
        /// </summary>
        private const decimal MessagePrice = 0.05m;

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Account> _accounts = new List<Account>();
        private long _lastId;

        /// <summary>
        /// Initializes a new instance of the <see cref="Gateway"/> class and starts serving on
        /// http://127.0.0.1:<paramref name="port"/>/.
        /// </summary>
        /// <param name="port">The port to listen on.</param>
        /// <param name="accounts">The accounts, each written <c>name:password:address:balance</c>.</param>
        public Gateway(int port, IEnumerable<string> accounts)
        {
            foreach (var text in accounts)
            {
                var fields = text.Split(':');
                _accounts.Add(new Account()
                {
                    Name = fields[0],
                    Password = fields[1],
                    Address = fields[2],
                    Balance = decimal.Parse(fields[3], CultureInfo.InvariantCulture)
                });
            }

            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Stops serving.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var url = context.Request.RawUrl.Split('?', 2);
            var query = HttpUtility.ParseQueryString(url.Length > 1 ? url[1] : string.Empty);
            XElement body;
            switch (url[0])
            {
                case "/bin/send.xml":
                    body = Send(query);
                    break;
                case "/api/messages.xml":
                    body = Read(query);
                    break;
                case "/api/messages.xml/Ack":
                    body = Ack(query);
                    break;
                default:
                    body = null;
                    context.Response.StatusCode = 404;
                    break;
            }

            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
                context.Response.ContentType = "application/xml";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            context.Response.Close();
        }

        private XElement Send(NameValueCollection query)
        {
            var sender = FindAccount(query["USERNAME"], query["PASSWORD"]);
            if (sender == null)
            {
                return SendResponse(1, 0, "Refused: unknown account or wrong password", null);
            }

            var destination = query["DESTADDR"];
            var text = query["MESSAGE"];
            if (string.IsNullOrEmpty(destination) || string.IsNullOrEmpty(text))
            {
                return SendResponse(2, 0, "Refused: a destination and a message are required", sender);
            }

            if (sender.Balance < MessagePrice)
            {
                return SendResponse(3, 0, "Refused: the balance is too low", sender);
            }

            sender.Balance -= MessagePrice;
            var messageId = ++_lastId;
            var source = query["SOURCEADDR"] ?? sender.Address;
            var receiver = _accounts.FirstOrDefault(a => a.Address == destination);
            receiver?.Queue.Add(QueueEntry(messageId, messageId, receiver.Name, source, destination, text, false));
            if (query["DLR"] == "1")
            {
                sender.Queue.Add(QueueEntry(++_lastId, messageId, sender.Name, destination, source, "Delivered", true));
            }

            return SendResponse(0, messageId, "Accepted", sender);
        }

        private XElement Read(NameValueCollection query)
        {
            var account = FindAccount(query["ACCOUNTNAME"], query["PASSWORD"]);
            if (account == null)
            {
                return Refusal("GetMessagesResponse");
            }

            int.TryParse(query["MAXMESSAGECOUNT"], out var maxMessageCount);
            var destination = query["DESTADDR"];
            var entries = account.Queue
                .Where(m => destination == null || (string)m.Element("DestAddr") == destination)
                .Where(m => query["MESSAGESONLY"] != "true" || !(bool)m.Element("Dlr"))
                .Where(m => query["DLRSONLY"] != "true" || (bool)m.Element("Dlr"))
                .Take(maxMessageCount)
                .ToList();
            if (query["ACKMESSAGES"] == "true")
            {
                account.Queue.RemoveAll(entries.Contains);
            }

            return new XElement("GetMessagesResponse",
                new XElement("AccountName", account.Name),
                new XElement("StatusCode", 200),
                new XElement("StatusMessage", "OK"),
                new XElement("Messages", entries));
        }

        private XElement Ack(NameValueCollection query)
        {
            var account = FindAccount(query["ACCOUNTNAME"], query["PASSWORD"]);
            if (account == null)
            {
                return Refusal("AckMessagesResponse");
            }

            var ids = query.GetValues("ID") ?? new string[0];
            var entries = account.Queue.Where(m => ids.Contains((string)m.Element("MbStorageId"))).ToList();
            account.Queue.RemoveAll(entries.Contains);
            return new XElement("AckMessagesResponse",
                new XElement("StatusCode", 200),
                new XElement("StatusMessage", "OK"),
                new XElement("AckCount", entries.Count),
                new XElement("AcknowledgedIds", entries.Select(m => new XElement("Id", m.Element("MbStorageId").Value))));
        }

        private Account FindAccount(string name, string password)
        {
            return _accounts.FirstOrDefault(a => a.Name == name && a.Password == password);
        }

        private static XElement SendResponse(int status, long messageId, string statusText, Account sender)
        {
            return new XElement("response",
                new XElement("results",
                    new XElement("result",
                        new XElement("status", status),
                        new XElement("msgid", messageId),
                        new XElement("statustext", statusText))),
                sender == null ? null : new XElement("balance", sender.Balance));
        }

        private static XElement Refusal(string root)
        {
            return new XElement(root,
                new XElement("StatusCode", 401),
                new XElement("StatusMessage", "Unauthorized: unknown account or wrong password"));
        }

        private static XElement QueueEntry(long storageId, long messageId, string accountName, string source, string destination, string text, bool dlr)
        {
            return new XElement("Message",
                new XElement("MbStorageId", storageId),
                new XElement("MessageId", messageId),
                new XElement("AccountName", accountName),
                new XElement("SourceAddr", source),
                new XElement("DestAddr", destination),
                new XElement("ArrivalTimeUTC", DateTime.UtcNow),
                new XElement("MessageContents", text),
                new XElement("Dlr", dlr),
                dlr ? new XElement("DlrOriginalMessageId", messageId) : null);
        }

        private class Account
        {
            public string Name { get; set; }

            public string Password { get; set; }

            public string Address { get; set; }

            public decimal Balance { get; set; }

            public List<XElement> Queue { get; } = new List<XElement>();
        }
    }
}
