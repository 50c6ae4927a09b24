/*
 * Round-trips a DigitalSignature through BinaryFormatter in a MemoryStream, with a binder on the
 * read side that resolves every stored type name to DigitalSignature.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Pilot.Xps.Domain.Signatures
{
    internal static class DigitalSignatureSerializer
    {
        public static Stream Serialize(this DigitalSignature ds)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, ds);
            // The stream comes back positioned at its end; Deserialize rewinds it to zero before
            // reading.
            return stream;
        }

        public static DigitalSignature Deserialize(Stream stream)
        {
            stream.Position = 0;
            return new BinaryFormatter
            {
                Binder = new DigitalSignatureBinder()
            }.Deserialize(stream) as DigitalSignature;
        }

        private class DigitalSignatureBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                return typeof(DigitalSignature);
            }
        }
    }
}
