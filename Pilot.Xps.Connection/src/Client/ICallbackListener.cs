/*
 * Receives a server command's reply bytes and status, keyed by the request identifier the caller
 * generated.
 */
using System;
using Welletec.Pilot.Server.Api.Contracts;


namespace Pilot.Xps.Connection.Client
{
    internal interface ICallbackListener
    {
        void UpdateCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }
}
