/*
 * Console client that connects with fixed settings, gets the remote repository, then runs a merge
 * or sign command chosen by a flag anywhere in the arguments; both commands read the document id
 * from args[1] and reach the XPS service through a server command proxy.
 */
using System;
using System.IO;
using System.Linq;
using Welletec.Pilot.Common.Connection;
using Pilot.Xps.Connection;
using Pilot.Xps.Connection.Client;
using Pilot.Xps.Entities;

namespace Pilot.Xps.Client
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both commands index args[1] and args[2], so fewer than three arguments would be out
            // of range.
            if (args.Length < 3)
            {
                Console.WriteLine("Params not set");
                return;
            }

            var connectionSettings = new AppSettings();

            var clientApi = new ClientApi();

            Console.WriteLine("Connecting to server " + connectionSettings.ConnectionParams.Server);
            clientApi.Connect(connectionSettings);

            Console.WriteLine("Connected");

            var repository = clientApi.GetRemoteApi();

            if (args.Contains("-m"))
            {
                RunMergeCommand(args, repository);
            }
            if (args.Contains("-s"))
            {
                RunSignCommand(args, repository);
            }

            Console.WriteLine("Done");
        }

        static void RunMergeCommand(string[] args, IRepository repository)
        {
            var documentId = Guid.Parse(args[1]);
            var savePath = args[2];

            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }

            var xpsServiceApi = repository.GetServerCommandProxy<IXpsServiceApi>(XpsServerConstants.XpsServiceName);
            var ret = xpsServiceApi.MergeXpsDocument(documentId);

            // The merged document comes back as one byte array and is written as the whole file.
            File.WriteAllBytes(savePath, ret);
        }

        static void RunSignCommand(string[] args, IRepository repository)
        {
            var documentId = Guid.Parse(args[1]);
            // Here args[2] must parse as an integer version, while merge reads the same slot as a
            // save path.
            var version = int.Parse(args[2]);

            var xpsServiceApi = repository.GetServerCommandProxy<IXpsServiceApi>(XpsServerConstants.XpsServiceName);
            xpsServiceApi.SignDocument(documentId, version);
        }
    }
}
