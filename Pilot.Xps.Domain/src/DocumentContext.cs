/*
 * Keeps one stream for each DocumentUsageArea in a concurrent dictionary, starting with the
 * original stream passed in, and owns every stream it holds. Callers get PositionKeeperStream
 * wrappers, each with its own position over a shared stream. A stream from CreateStream stays
 * hidden from GetStream until the caller registers it. ModifyStream swaps in a fresh copy and
 * moves the old stream aside. Dispose releases both current and set-aside streams.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Pilot.Xps.Domain
{
    public class DocumentContext : IDisposable
    {
        private readonly ConcurrentDictionary<DocumentUsageArea, Stream> _streams =
            new ConcurrentDictionary<DocumentUsageArea, Stream>();

        /// <summary>
        /// Old streams replaced by ModifyStream wait here until Dispose, so wrappers handed out
        /// earlier still point at an open stream.
        /// </summary>
        internal readonly ConcurrentBag<Stream> _abandonedStreams = new ConcurrentBag<Stream>();

        public DocumentContext(Stream originalStream)
        {
            // The original stream becomes owned by this context, and Dispose or RemoveStream
            // disposes it.
            _streams.TryAdd(DocumentUsageArea.Original, originalStream);
        }

        public RegistrableStream CreateStream(DocumentUsageArea area)
        {
            var stream = new RegistrableMemoryStream();
            if (!_streams.TryAdd(area, stream))
            {
                throw new InvalidOperationException("Stream with the same name has already been added.");
            }
            // The caller must call Register on the returned wrapper before GetStream will return
            // this area.
            return new PositionKeeperStream(stream);
        }

        public Stream GetStream(DocumentUsageArea usageArea)
        {
            if (_streams.TryGetValue(usageArea, out var stream))
            {
                // An unregistered memory stream reads as absent: GetStream gives null, while
                // StreamExists still gives true.
                if (stream is RegistrableMemoryStream rms && !rms.IsRegistered)
                    return null;

                return new PositionKeeperStream(stream);
            }
            return null;
        }

        public Stream CloneStream(DocumentUsageArea source, DocumentUsageArea destination)
        {
            if (_streams.TryGetValue(source, out var originalStream))
            {
                // Both areas now share one stream object, so RemoveStream on either area disposes
                // the stream seen through the other.
                if (_streams.TryAdd(destination, originalStream))
                {
                    // This can still be null if the source is an unregistered memory stream.
                    return GetStream(destination);
                }

                throw new InvalidOperationException("Destination stream already exists");
            }

            throw new InvalidOperationException("Source stream doesn't exist");
        }

        public bool StreamExists(DocumentUsageArea usageArea)
        {
            return _streams.ContainsKey(usageArea);
        }

        public void Dispose()
        {
            foreach (var stream in _streams)
            {
                stream.Value.Dispose();
            }
            _streams.Clear();

            while (_abandonedStreams.TryTake(out var stream))
            {
                stream.Dispose();
            }
        }

        public RegistrableStream ModifyStream(DocumentUsageArea usageArea)
        {
            if (_streams.TryGetValue(usageArea, out var writeStream))
            {
                // PositionKeeperStream locks on the same inner stream, so wrapper reads and writes
                // cannot interleave with the copy.
                lock (writeStream)
                {
                    var writeCopy = new RegistrableMemoryStream();

                    // The old stream's position is saved and restored, so readers of the abandoned
                    // stream see it unchanged.
                    var position = writeStream.Position;
                    writeStream.Position = 0;
                    writeStream.CopyTo(writeCopy);
                    _abandonedStreams.Add(_streams[usageArea]);
                    _streams[usageArea] = writeCopy;

                    writeStream.Position = position;
                    // The copy starts at zero, so the returned wrapper and later wrappers read
                    // from the start.
                    writeCopy.Position = 0;

                    return new PositionKeeperStream(writeCopy);
                }
            }

            throw new InvalidOperationException("There is no such stream.");
        }

        public void RemoveStream(DocumentUsageArea area)
        {
            if (_streams.TryRemove(area, out var stream))
            {
                stream.Dispose();
            }
        }
    }
}
