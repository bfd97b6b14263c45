using System;
using System.Linq;
using JalviTo.Api.ReaderApi;
using JalviTo.Api.SenderApi;

namespace JalviToApi.Example
{
    /// <summary>
    /// The library's example: sends a message with a delivery receipt, reads the account's
    /// messages without acknowledging them, then acknowledges them by storage id.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example.
        /// </summary>
        /// <param name="args">SERVER USER PASSWORD DESTINATION MESSAGE.</param>
        public static void Main(string[] args)
        {
            var server = args[0];
            var userName = args[1];
            var password = args[2];

            var sender = new MessageSender(userName, password) { ServerAddress = server };
            var result = sender.SendMessage(null, args[3], args[4], requestDlr: true);
            Console.WriteLine($"{result.Status}: {result.StatusText}, Balance: {result.Balance}");
            Console.WriteLine($"Message ID: {result.MessageId}");

            var reader = new MessageReader(userName, password) { ServerAddress = server };
            var results = reader.ReadMessages(100, false);
            var messages = results.Messages ?? new Message[0];
            foreach (var message in messages)
            {
                Console.WriteLine($"  Message ID: {message.MessageId}, storage ID: {message.MbStorageId}, receipt: {message.Dlr}, from {message.SourceAddr} to {message.DestAddr}: {message.MessageContents}");
            }

            Console.WriteLine($"Response Status: {results.StatusCode} - {results.StatusMessage}");

            var ack = reader.AckMessages(messages.Select(m => m.MbStorageId).ToArray());
            Console.WriteLine($"Acknowledged: {ack.AckCount}");
        }
    }
}
