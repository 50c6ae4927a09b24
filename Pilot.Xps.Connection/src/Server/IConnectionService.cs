/*
 * Connection lifecycle: a single or retrying connect, a disconnect, and marking offline without
 * closing the client.
 */
namespace Pilot.Xps.Connection.Server
{
    public interface IConnectionService
    {
        bool IsConnected { get; }

        void Connect();

        void FirstConnect();

        void Disconnect();

        void ForceOffline();
    }
}
