/*
 * Returns the whole content of a stream as a byte array, reading from the beginning.
 */
using Welletec.Pilot.Transport;
using System.IO;

namespace Pilot.Xps.Domain.Tools
{
    static class StreamExtensions
    {
        public static byte[] ReadFully(this Stream input)
        {
            // Setting Position requires a seekable stream; rewinding means earlier reads do not
            // cut off the start of the content.
            input.Position = 0;
            return input.ToByteArray();
        }
    }
}
