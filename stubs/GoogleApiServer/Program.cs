// Console entry of the Google API stand-in server (see GoogleApiServer.cs).
using System;
using System.Threading;

namespace GoogleApiStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: GoogleApiServer <folder with documents/ spreadsheets/ presentations/> [port]");
                return 2;
            }
            using (var server = new GoogleApiServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                server.Start();
                Console.WriteLine("CRIMDIO_GOOGLE_API_BASE=" + server.BaseUri);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
