using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Welletec.Pilot.DataClasses;
using Pilot.Xps.Domain.Signatures;

namespace Pilot.Xps.Domain
{
    public interface IXpsDocumentMergeService
    {
        /// <summary>The bytes of the document's XPS with its stored signatures, graphic layers and the type's labels merged in.</summary>
        byte[] MergeDocument(INObject document, INType type);
    }

    public interface IXpsDocumentSigner
    {
        /// <summary>Signs every signature request of the document for the given positions and stores the signatures beside it.</summary>
        void SignDocumentWithCertificate(INObject document, IEnumerable<int> positions, X509Certificate2 certificate);

        IList<DigitalSignature> GetSignatures(INObject document);

        /// <summary>The signatures stored with the file snapshot that was actual at that moment.</summary>
        IList<DigitalSignature> GetSignatures(INObject document, DateTime snapshotDateTime);
    }
}
