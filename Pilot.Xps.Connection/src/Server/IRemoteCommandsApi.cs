/*
 * Registers handlers for server commands, either by command name with a callback or as a typed
 * handler.
 */
namespace Pilot.Xps.Connection.Server
{
    internal interface IRemoteCommandsApi
    {
        void RegisterCommand(string commandName, CommandRequestedDelegate callback);
        void RegisterCommandHandler<T>(T handler);
    }
}
