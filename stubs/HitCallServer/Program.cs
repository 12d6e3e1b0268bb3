// Stand-in for the HitCall company server (see README, "Stand-ins"): starts it on 127.0.0.1.
using System;
using System.Threading;

namespace HitCallServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: HitCallServer [port] [seed file]. Port 8080 and the shipped seed.json by default.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            Server server = args.Length > 1 ? new Server(port, args[1]) : new Server(port);
            server.Start();
            Console.WriteLine("HitCall stand-in server listening on " + server.Url + " (Ctrl+C ends it)");
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }
}
