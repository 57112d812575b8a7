// Starts the stand-in for the Telvivan web service: TelvivanServer PORT USER PASSWORD.
using System;
using System.Threading;

namespace TelvivanServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: TelvivanServer PORT USER PASSWORD");
                return 2;
            }

            using (var server = new Server(port, args[1], args[2]))
            {
                server.Start();
                Console.WriteLine("Telvivan stand-in listening on port {0}; give the client http_proxy=http://localhost:{0}", port);
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
