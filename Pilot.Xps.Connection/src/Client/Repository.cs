/*
 * Tracks outgoing server commands by a fresh request Guid and completes each caller's task when
 * the server reports back. InvokeServerCommand stores a TaskCompletionSource before sending, and
 * ServerCallback later routes NotifyCommandResult here through ICallbackListener. A send failure
 * faults the task instead of throwing to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.Transport;

namespace Pilot.Xps.Connection.Client
{
    public class Repository : IRepository, ICallbackListener
    {
        private readonly IServerApi _serverApi;
        /// <summary>
        /// Pending requests; TryRemove before completing means each task is completed at most once,
        /// and later or duplicate results for the same id are ignored.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ServerCommandRequestResult>> _serverCommands = new ConcurrentDictionary<Guid, TaskCompletionSource<ServerCommandRequestResult>>();

        public Repository(IServerApi serverApi)
        {
            _serverApi = serverApi;

        }

        public T GetServerCommandProxy<T>(string commandProcessorName) where T : class
        {
            // Each proxy call goes through ServerCommandCallService, which sends it with
            // InvokeServerCommand under a name built from T and the processor name.
            return new Marshaller(new ServerCommandCallService<T>(this, commandProcessorName)).Get<T>();
        }

        public Task<ServerCommandRequestResult> InvokeServerCommand(string commandName, byte[] data)
        {
            var requestId = Guid.NewGuid();
            var tcs = new TaskCompletionSource<ServerCommandRequestResult>();
            // Stored before sending, so a result arriving on another thread before InvokeCommand
            // returns still finds its task.
            _serverCommands[requestId] = tcs;
            InvokeServerCommand(commandName, requestId, data);
            return tcs.Task;
        }

        private void InvokeServerCommand(string commandName, Guid requestId, byte[] data)
        {
            try
            {
                _serverApi.InvokeCommand(commandName, requestId, data);
            }
            catch (Exception ex)
            {
                UpdateCommandError(requestId, ex);
            }
        }

        private void UpdateCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            if (_serverCommands.TryRemove(requestId, out var tcs))
            {
                tcs.SetResult(new ServerCommandRequestResult(data, result));
            }
        }

        private void UpdateCommandError(Guid requestId, Exception exception)
        {
            if (_serverCommands.TryRemove(requestId, out var tcs))
            {
                tcs.SetException(exception);
            }
        }

        void ICallbackListener.UpdateCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            UpdateCommandResult(requestId, data, result);
        }
    }
}
