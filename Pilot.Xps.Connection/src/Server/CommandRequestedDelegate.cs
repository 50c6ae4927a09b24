/*
 * Callback shape for an incoming server command: its name, request identifier and payload.
 */
using System;

namespace Pilot.Xps.Connection.Server
{
    internal delegate void CommandRequestedDelegate(string commandName, Guid requestId, byte[] data);
}
