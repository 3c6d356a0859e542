// Stand-in for the TMPropagator server, which this project cannot have: `TMPropagatorServer.exe <data file>`.
using System;
using System.Threading;

namespace GALNONIX.TMPropagator.StandInServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TMPropagatorServer.exe <data file>");
                return 1;
            }

            var server = new Server(args[0]);
            server.Start();
            Console.WriteLine("{0:HH:mm:ss} TMPropagator stand-in: control net.tcp://localhost:{1}/ClientManager, data localhost:{2}",
                server.StartTime, server.Data.ControlPort, server.Data.DataPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
