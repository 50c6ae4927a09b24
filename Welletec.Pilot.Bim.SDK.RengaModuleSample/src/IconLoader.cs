/*
 * Reads an embedded resource of this assembly, found by appending the name to the fixed
 * "...Resources." prefix, and returns its contents as a byte array.
 */
using System;
using System.IO;

namespace Welletec.Pilot.Bim.SDK.RengaModuleSample
{
    class IconLoader
    {
        public static byte[] GetIcon(string resourceName)
        {
            using(var stream = typeof(IconLoader).Assembly.GetManifestResourceStream("Welletec.Pilot.Bim.SDK.RengaModuleSample.Resources." + resourceName))
            {
                return ReadBytes(stream);
            }
        }
        private static byte[] ReadBytes(Stream input)
        {
            using(var memoryStream = new MemoryStream())
            {
                // Copying into a MemoryStream first means the size of the input stream need not be
                // known in advance.
                input.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
