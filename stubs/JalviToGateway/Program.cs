// Stand-in for the JalviTo gateway server, which can't be reached from here: see Gateway.cs.
using System;
using System.Linq;
using System.Threading;

namespace JalviToGateway
{
    /// <summary>
    /// Starts the stand-in gateway: <c>PORT ACCOUNT...</c>, each account written
    /// <c>name:password:address:balance</c>. It runs until stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Serves on http://127.0.0.1:PORT/ until the process is stopped.
        /// </summary>
        /// <param name="args">The port, then the accounts.</param>
        public static void Main(string[] args)
        {
            using (new Gateway(int.Parse(args[0]), args.Skip(1)))
            {
                Console.WriteLine($"Stand-in JalviTo gateway on http://127.0.0.1:{args[0]}/ (stop it with Ctrl+C)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
