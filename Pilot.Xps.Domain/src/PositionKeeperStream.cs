/*
 * Wraps a stream that may be shared and gives each wrapper its own Position. Each read, write and
 * seek locks the inner stream, moves it to this wrapper's position, runs the operation, and stores
 * the new position back. Several wrappers handed out by DocumentContext can therefore read one
 * stream independently. Registration is forwarded to the inner stream when it is a
 * RegistrableStream.
 */
using System.IO;

namespace Pilot.Xps.Domain
{
    /// <summary>
    ///     Seek and position operations are not thread-safe.
    ///     If you perform read or write operations from different threads, you should provide your own synchronization.
    ///     Use position property to keep position tracking coherent.
    /// </summary>
    public class PositionKeeperStream : RegistrableStream
    {
        /// <summary>
        /// The inner stream is also the lock object, the same one DocumentContext.ModifyStream
        /// locks.
        /// </summary>
        private readonly Stream _stream;


        public PositionKeeperStream(Stream stream)
        {
            _stream = stream;
        }

        public override void Flush()
        {
            lock (_stream)
            {
                _stream.Flush();
            }
        }

        /// <summary>
        /// SeekOrigin.Current is relative to this wrapper's position: with Position 100, Seek(20,
        /// Current) moves the inner stream to 100 and then to 120.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            lock (_stream)
            {
                _stream.Position = Position;
                var result = _stream.Seek(offset, origin);
                Position = _stream.Position;
                return result;
            }
        }

        /// <summary>
        /// Position is left as it is, so after a shrink it may lie past the end, and a later Read
        /// then returns 0.
        /// </summary>
        public override void SetLength(long value)
        {
            lock (_stream)
            {
                _stream.SetLength(value);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_stream)
            {
                _stream.Position = Position;
                var length = _stream.Read(buffer, offset, count);
                Position = _stream.Position;
                return length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_stream)
            {
                _stream.Position = Position;
                _stream.Write(buffer, offset, count);
                Position = _stream.Position;
            }
        }

        public override bool CanRead
        {
            get
            {
                lock (_stream)
                {
                    return _stream.CanRead;
                }
            }
        }

        public override bool CanSeek
        {
            get
            {
                lock (_stream)
                {
                    return _stream.CanSeek;
                }
            }
        }

        public override bool CanWrite
        {
            get
            {
                lock (_stream)
                {
                    return _stream.CanWrite;
                }
            }
        }

        public override long Length
        {
            get
            {
                lock (_stream)
                {
                    return _stream.Length;
                }
            }
        }

        /// <summary>
        /// Starts at 0 whatever the inner position is. It is not locked or checked; an invalid
        /// value fails only when the next read, write or seek copies it to the inner stream.
        /// </summary>
        public override long Position { get; set; }

        /// <summary>
        /// Gives false when the inner stream is not a RegistrableStream, for example the original
        /// stream in DocumentContext.
        /// </summary>
        public override bool IsRegistered => _stream is RegistrableStream rs ? rs.IsRegistered : false;

        /// <summary>
        /// Throws NotSupportedException when the inner stream cannot be registered.
        /// </summary>
        public override void Register()
        {
            if (_stream is RegistrableStream rs)
                rs.Register();
            else
                throw new System.NotSupportedException();
        }
    }
}
