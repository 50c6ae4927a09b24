// Stand-in for the document server that HttpPilotClient connects to: a small working replacement.
// It loads a data folder (database.xml and the file bodies beside it, see Database.Load), checks
// logins against its users (the licence code is recorded, never checked: no licence server is
// rebuilt), serves objects, people, units, types and file bodies, applies changes in memory, and
// relays server commands between connections. It listens on loopback only.
using System;
using System.Runtime.Remoting;
using System.Threading;
using Welletec.Pilot.Server.Api;

namespace PilotServer
{
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: PilotServer.exe <data folder> [port]");
                return 2;
            }

            var database = Database.Load(args[0]);
            var port = args.Length > 1 ? int.Parse(args[1]) : 5545;

            RemotingSetup.RegisterChannel(port);
            RemotingServices.Marshal(new Server(database), RemotingSetup.ObjectUri, typeof(IPilotServer));
            Server.Log($"Serving {database} on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
