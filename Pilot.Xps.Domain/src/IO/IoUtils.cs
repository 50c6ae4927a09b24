/*
 * Stream copy helpers that rewind the streams to position 0 before and after copying, so callers
 * can read the results from the start.
 */
using System.IO;

namespace Pilot.Xps.Domain.IO
{
    internal class IoUtils
    {
        public static Stream CreateMemoryStream(Stream source)
        {
            source.Position = 0;
            // The source length is cast to int to set the initial capacity, so the source must
            // have a known length.
            var destination = new MemoryStream((int)source.Length);
            source.CopyTo(destination);

            destination.Position = 0;
            source.Position = 0;
            return destination;
        }

        /// <summary>
        /// Копирует содержимое одного потока в другой
        /// </summary>
        /// <param name="source">Исходный поток</param>
        /// <param name="dest">Поток назначения</param>
        public static void CopyStream(Stream source, Stream dest)
        {
            source.Position = 0;
            // Truncating dest first makes sure no old bytes remain after the copied content when
            // dest was longer than source.
            dest.SetLength(0);

            source.CopyTo(dest);

            source.Position = 0;
            dest.Position = 0;
        }
    }
}
