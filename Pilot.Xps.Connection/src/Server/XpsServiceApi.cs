/*
 * Serves XPS requests that arrive as server commands: merging a document's content, signing it
 * with a person's certificate, and returning its signatures serialized. Each method first loads
 * the object through the backend; merge returns null for an unknown id, while the signing and
 * signature methods throw. Signing resolves the person and then that person's certificate before
 * handing all three to the document signer.
 */
using System;
using Welletec.Pilot.DataModifier;
using Pilot.Xps.Domain;
using Pilot.Xps.Domain.CertificateStorage;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Entities;

namespace Pilot.Xps.Connection.Server
{
    internal class XpsServiceApi : IXpsServiceApi
    {
        private readonly IXpsDocumentMergeService _mergeService;
        private readonly IXpsDocumentSigner _documentSigner;
        private readonly IBackend _backend;
        private readonly ICertificateStorage _certificateStorage;

        public XpsServiceApi(IXpsDocumentMergeService mergeService, IXpsDocumentSigner documentSigner, IBackend backend, ICertificateStorage certificateStorage)
        {
            _mergeService = mergeService;
            _documentSigner = documentSigner;
            _backend = backend;
            _certificateStorage = certificateStorage;
        }

        public bool CheckConnected()
        {
            // Returns true on every call; reaching it at all shows that the command route to this
            // service works.
            return true;
        }

        public byte[] MergeXpsDocument(Guid documentId)
        {
            var nObject = _backend.GetObject(documentId);
            if (nObject == null)
            {
                // Unknown ids give null here rather than an exception, unlike the other methods.
                return null;
            }

            var nType = _backend.GetType(nObject.TypeId);

            return _mergeService.MergeDocument(nObject, nType);
        }

        public SignResult SignDocument(Guid documentId, int personId)
        {
            var nObject = _backend.GetObject(documentId);
            if (nObject == null)
            {
                // Checks run in the order document, person, certificate; the first missing one
                // stops the call with a plain Exception whose message names it.
                throw new Exception("Document not found");
            }

            var person = _backend.GetPerson(personId);
            if (person == null)
            {
                throw new Exception("Person not found");
            }

            var certificate = _certificateStorage.GetCertificate2(person);
            if (certificate == null)
            {
                throw new Exception("Certificate not found");
            }

            // Uses the positions stored on the person; the overload below takes them from the
            // caller instead.
            _documentSigner.SignDocumentWithCertificate(nObject, person.Positions, certificate);
            // Success is returned whenever the signer returns without throwing; failures surface
            // only as exceptions.
            return SignResult.Success;
        }

        public SignResult SignDocument(Guid documentId, int[] positions, int personId)
        {
            var nObject = _backend.GetObject(documentId);
            if (nObject == null)
            {
                throw new Exception("Document not found");
            }

            var person = _backend.GetPerson(personId);
            if (person == null)
            {
                throw new Exception("Person not found");
            }

            var certificate = _certificateStorage.GetCertificate2(person);
            if (certificate == null)
            {
                throw new Exception("Certificate not found");
            }

            _documentSigner.SignDocumentWithCertificate(nObject, positions, certificate);
            return SignResult.Success;
        }

        public byte[] GetSignatures(Guid documentId)
        {
            var nObject = _backend.GetObject(documentId);
            if (nObject == null)
            {
                throw new Exception("Document not found");
            }

            var documentSignatures = _documentSigner.GetSignatures(nObject);

            // The signatures are returned as bytes, the form a command result carries.
            return XpsDigitalSignatureSerializer.Serialize(documentSignatures);
        }

        public byte[] GetSignatures(Guid documentId, DateTime snapshotDateTime)
        {
            var nObject = _backend.GetObject(documentId);
            if (nObject == null)
            {
                throw new Exception("Document not found");
            }

            // Same as the overload above, but the signer also receives snapshotDateTime.
            var documentSignatures = _documentSigner.GetSignatures(nObject, snapshotDateTime);

            return XpsDigitalSignatureSerializer.Serialize(documentSignatures);
        }
    }
}
