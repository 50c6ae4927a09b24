/*
 * Pairs a server command's reply bytes with its status; Data holds either the result or a
 * serialized exception, depending on Result.
 */
using Welletec.Pilot.Server.Api.Contracts;

namespace Pilot.Xps.Connection.Client
{
    public class ServerCommandRequestResult
    {
        public ServerCommandRequestResult(byte[] data, ServerCommandResult result)
        {
            Data = data;
            Result = result;
        }

        public byte[] Data { get; }

        public ServerCommandResult Result { get; }
    }
}
