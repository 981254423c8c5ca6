// Stand-in for the Pure Access server: serves its REST API on a loopback port, seeded from
// seed.json beside the program. Usage: mono PureAccessServer.exe [port]
using System;
using System.IO;
using System.Threading;

namespace PureAccessServer
{
    public static class Program
    {
        /// <summary>
        /// The port of the url in the shipped ADPod.config.
        /// </summary>
        public const int DefaultPort = 8085;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultPort;
            var server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"), port);
            server.Start();
            Console.WriteLine("Pure Access stand-in listening on http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
