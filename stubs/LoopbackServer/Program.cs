// Stand-in for AWS Kinesis, Cognito Identity and the HTTP API gateway, run as its own process:
// LoopbackServer.exe [port] serves http://127.0.0.1:<port>/ (default 8765) until killed.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8765;
            if (args.Length > 0 && !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: LoopbackServer [port]");
                return 2;
            }

            var server = new LoopbackServer(port) { Log = Console.WriteLine };
            server.Start();
            Console.WriteLine("listening on " + server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
