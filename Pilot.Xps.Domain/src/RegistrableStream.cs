/*
 * Adds a registered flag and a Register action to Stream.
 */
using System.IO;

namespace Pilot.Xps.Domain
{
    public abstract class RegistrableStream : Stream
    {
        public abstract bool IsRegistered { get; }
        public abstract void Register();
    }
}
