// Stand-in for the ad server: a plain stand-in for the ad service (not the real service), bound to
// 127.0.0.1. Usage: AdServer --port <port> --inventory <folder>; runs until Ctrl-C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Beldenix.AdServerStandIn
{
    public static class Program
    {
        private const string Usage = "usage: AdServer --port <port> --inventory <folder>";

        public static int Main(string[] args)
        {
            int port = -1;
            string inventory = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    if (!int.TryParse(args[++i], out port) || port < 0 || port > 65535)
                    {
                        port = -1;
                    }
                }
                else if (args[i] == "--inventory" && i + 1 < args.Length)
                {
                    inventory = args[++i];
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }
            if (port < 0 || inventory == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            AdServer server;
            try
            {
                server = AdServer.Start(port, inventory);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("AdServer: cannot start: " + e.Message);
                return 1;
            }

            ManualResetEventSlim stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            }))
            {
                Console.Out.WriteLine("AdServer listening on " + server.BaseUrl);
                Console.Out.Flush();
                stop.Wait();
            }
            server.Stop();
            return 0;
        }
    }
}
