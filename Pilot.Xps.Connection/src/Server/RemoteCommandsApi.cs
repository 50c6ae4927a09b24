/*
 * Receives command requests from the server, dispatches them to registered callbacks, and
 * publishes results back with an Ok or Exception status. The constructor hands itself to the
 * supplied factory, so the server command API it gets back delivers requests to
 * NotifyCommandRequested.
 */
using System;
using System.Collections.Concurrent;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.Transport;

namespace Pilot.Xps.Connection.Server
{
    internal partial class RemoteCommandsApi : IRemoteCommandsApi, IServerCommandCallback
    {
        private readonly string _commandProcessorName;
        private readonly IServerCommandApi _serverCommandApi;
        private readonly ConcurrentDictionary<Type, CommandRequestedDelegate> _commandListeners = new ConcurrentDictionary<Type, CommandRequestedDelegate>();
        /// <summary>
        /// Callbacks keyed by command name; registering the same name again replaces the earlier
        /// callback.
        /// </summary>
        private readonly ConcurrentDictionary<string, CommandRequestedDelegate> _commandByNameListeners = new ConcurrentDictionary<string, CommandRequestedDelegate>();

        public RemoteCommandsApi(Func<IServerCommandCallback, IServerCommandApi> serverCommandApiFunc, string commandProcessorName)
        {
            _commandProcessorName = commandProcessorName;
            _serverCommandApi = serverCommandApiFunc(this);
        }

        public void RegisterCommand(string commandName, CommandRequestedDelegate callback)
        {
            // The server learns the name before the callback is stored, so a request arriving in
            // between finds no callback and is not dispatched by name.
            _serverCommandApi.RegisterCommandHandler(commandName);
            _commandByNameListeners[commandName] = callback;
        }

        public void NotifyCommandRequested(string commandName, Guid requestId, byte[] data)
        {
            // Every type-keyed listener sees each command, whatever its name, before the
            // name-matched callback runs.
            foreach (var listener in _commandListeners.Values)
            {
                listener.Invoke(commandName, requestId, data);
            }

            if (_commandByNameListeners.TryGetValue(commandName, out var callback))
            {
                callback.Invoke(commandName, requestId, data);
            }
        }

        private void PublishResult<T>(Guid id, byte[] data)
        {
            _serverCommandApi.PublishCommandResult(id, data, ServerCommandResult.Ok);
        }

        private void PublishException<T>(Guid id, byte[] data)
        {
            _serverCommandApi.PublishCommandResult(id, data, ServerCommandResult.Exception);
        }
    }
}
