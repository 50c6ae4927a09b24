/*
 * Forwards every stream member to a private MemoryStream and adds a registration flag that starts
 * false. Register sets the flag and nothing clears it, so IsRegistered stays true for the rest of
 * the stream's life.
 */
using System.IO;

namespace Pilot.Xps.Domain
{
    /// <summary>
    /// An in-memory stream that stays unregistered until its writer calls Register.
    /// </summary>
    public class RegistrableMemoryStream : RegistrableStream
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private bool _isRegistered;

        public override bool IsRegistered => _isRegistered;

        public override void Register()
        {
            // Setting it again has no further effect.
            _isRegistered = true;
        }

        public override bool CanRead => _stream.CanRead;

        public override bool CanSeek => _stream.CanSeek;

        public override bool CanWrite => _stream.CanWrite;

        public override long Length => _stream.Length;

        public override long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        public override void Flush() => _stream.Flush();

        public override int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);

        public override long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);

        public override void SetLength(long value) => _stream.SetLength(value);

        public override void Write(byte[] buffer, int offset, int count) => _stream.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            // The inner stream is disposed only on an explicit Dispose, not from a finalizer, and
            // the base class is disposed in both cases.
            if (disposing)
                _stream.Dispose();
            base.Dispose(disposing);
        }
    }
}
