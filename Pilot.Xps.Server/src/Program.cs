using System;
using System.Configuration;
using System.Threading;
using Pilot.Xps.Connection.Server;

namespace Pilot.Xps.Server
{
    /// <summary>
    /// Starts the XPS service with the settings of its config file and stops it on Ctrl+C or Enter.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            var settings = new ServiceSettings(ConfigurationManager.AppSettings);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            // With no console input (a background run) ReadLine gives null at once: only a typed line stops.
            new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();

            using (var context = new XpsServiceContext(settings))
            {
                Console.WriteLine($"Connecting to {settings.ConnectionParams.Server} as {settings.ConnectionParams.UserName}");
                try
                {
                    context.Start();
                }
                catch (Exception e)
                {
                    Console.WriteLine($"The XPS service could not start: {e.Message}");
                    return 1;
                }

                Console.WriteLine($"XPS service {context.GetConnectionState()}. Press Ctrl+C or Enter to stop.");
                stop.WaitOne();
                context.Stop();
                Console.WriteLine("XPS service stopped");
            }
            return 0;
        }
    }
}
