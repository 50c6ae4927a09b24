/*
 * Notified after each successful login and after each disconnect, with the failure if one
 * occurred.
 */
using System;

namespace Pilot.Xps.Connection.Server
{
    public interface IConnectionListener
    {
        void Connected();

        void Disconnected(Exception exception = null);
    }
}
