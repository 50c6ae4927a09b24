using System;
using Welletec.Pilot.Transport;

namespace Pilot.Xps.Connection.Server
{
    internal partial class RemoteCommandsApi
    {
        /// <summary>
        /// Serves the calls of T's methods that clients make through GetServerCommandProxy&lt;T&gt; with
        /// this processor's name: each request is run on the handler, and its result, or the exception
        /// it threw, is published back to the caller.
        /// </summary>
        public void RegisterCommandHandler<T>(T handler)
        {
            var commandName = CommandNameParser.GetCommandName(typeof(T).Name, _commandProcessorName);
            var unmarshaller = new Unmarshaller<T>(handler);

            _commandListeners[typeof(T)] = (name, requestId, data) =>
            {
                if (name != commandName)
                {
                    return;
                }

                byte[] result;
                try
                {
                    result = unmarshaller.Call(data);
                }
                catch (Exception ex)
                {
                    PublishException<T>(requestId, Unmarshaller<T>.WriteException(ex));
                    return;
                }

                PublishResult<T>(requestId, result);
            };
            _serverCommandApi.RegisterCommandHandler(commandName);
        }
    }
}
