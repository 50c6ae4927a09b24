using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Pilot.Xps.Domain.Signatures;

namespace Pilot.Xps.Entities
{
    /// <summary>
    /// What the XPS service serves to its clients as a server command processor.
    /// </summary>
    public interface IXpsServiceApi
    {
        bool CheckConnected();

        /// <summary>The document's XPS with everything stored beside it merged in; null for an unknown document.</summary>
        byte[] MergeXpsDocument(Guid documentId);

        /// <summary>Signs the document for every position of the person.</summary>
        SignResult SignDocument(Guid documentId, int personId);

        SignResult SignDocument(Guid documentId, int[] positions, int personId);

        /// <summary>The document's stored signatures, written by XpsDigitalSignatureSerializer.</summary>
        byte[] GetSignatures(Guid documentId);

        /// <summary>The signatures stored with the files the document had at that moment.</summary>
        byte[] GetSignatures(Guid documentId, DateTime snapshotDateTime);
    }

    public static class XpsServerConstants
    {
        /// <summary>The command processor name the service registers its API under.</summary>
        public const string XpsServiceName = "PilotXpsService";
    }

    public enum SignResult
    {
        Success,
        NoSignatures,
        InvalidSignatures
    }

    public enum ConnectionState
    {
        Offline,
        Connected
    }

    public static class XpsDigitalSignatureSerializer
    {
        /// <summary>The signatures as one BinaryFormatter list of DigitalSignature.</summary>
        public static byte[] Serialize(IEnumerable<DigitalSignature> signatures)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, signatures.ToList());
                return stream.ToArray();
            }
        }
    }
}
