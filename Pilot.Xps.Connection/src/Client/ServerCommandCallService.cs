/*
 * Sends one serialized call as a named server command and turns the reply back into bytes or an
 * exception; the Marshaller built in Repository uses it as its ICallService.
 */
using System;
using Welletec.Pilot.Transport;


namespace Pilot.Xps.Connection.Client
{
    public class ServerCommandCallService<T> : ICallService
    {
        private readonly IRepository _repository;
        private readonly string _commandName;

        public ServerCommandCallService(IRepository repository, string processorName = null)
        {
            _repository = repository;
            _commandName = CommandNameParser.GetCommandName(typeof(T).Name, processorName);
        }

        public byte[] Call(byte[] data)
        {
            var task = _repository.InvokeServerCommand(_commandName, data);
            // Blocks the calling thread until the server answers; GetResult rethrows a send
            // failure directly rather than wrapped in an AggregateException.
            var response = task.GetAwaiter().GetResult();

            switch (response.Result)
            {
                case Welletec.Pilot.Server.Api.Contracts.ServerCommandResult.Ok:
                    return response.Data;
                case Welletec.Pilot.Server.Api.Contracts.ServerCommandResult.Exception:
                    throw TransportClient.ReadException(response.Data);
                default:
                    throw new InvalidOperationException("Unable to deserialize server command response");
            }
        }
    }
}
