/*
 * Holds one signature package as a private byte array. The array is copied when the object is
 * built and again on every read of Data, so no caller shares the buffer. SpotId opens those bytes
 * as a package each time it is read, and serialization stores them under one "rawBytes" entry.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Runtime.Serialization;

namespace Pilot.Xps.Domain.Signatures
{
    [Serializable]
    public class DigitalSignature : ISerializable
    {
        private readonly byte[] _rawBytes;

        public byte[] Data
        {
            get { return (byte[])_rawBytes.Clone(); }
        }

        public Guid SpotId
        {
            get
            {
                using (var ms = new MemoryStream(Data))
                using (Package signature = Package.Open(ms))
                    return XpsSignatureUtils.GetSignatureId(signature);
            }
        }

        public DigitalSignature(byte[] sourceBytes)
        {
            _rawBytes = new byte[sourceBytes.Length];
            sourceBytes.CopyTo(_rawBytes, 0);
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("rawBytes", _rawBytes, typeof(byte[]));
        }

        public DigitalSignature(SerializationInfo info, StreamingContext context)
        {
            // The serialization constructor must read the same "rawBytes" key that GetObjectData
            // writes.
            _rawBytes = info.GetValue("rawBytes", typeof(byte[])) as byte[];
        }
    }
}
