/*
 * Signing downloads the document's XPS, lets SignatureBuilder build signatures for the given
 * positions inside a DocumentContext over it, then StoreSignatures saves each signature as a file
 * named after its spot and marks the matching signature request as signed, all in one Modifier
 * edit applied through the backend. GetSignatures reads those spot files back, either from the
 * actual file snapshot or from the snapshot that was actual at a given moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Pilot.Xps.BackendImpl;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Domain.Tools;

namespace Pilot.Xps.Domain.Context
{
    /// <summary>
    /// Signs a document's XPS and keeps each resulting signature as a file of the document; reads
    /// them back for export.
    /// </summary>
    public class XpsDocumentSigner : IXpsDocumentSigner
    {
        private readonly IBackend _backend;
        private readonly FileLoader _fileLoader;
        private readonly IFileStorageProvider _fileStorage;

        public XpsDocumentSigner(IBackend backend, FileLoader fileLoader, IFileStorageProvider fileStorage)
        {
            _backend = backend;
            _fileLoader = fileLoader;
            _fileStorage = fileStorage;
        }

        public void SignDocumentWithCertificate(INObject document, IEnumerable<int> positions, X509Certificate2 certificate)
        {
            var files = document.ActualFileSnapshot.Files.ToList();
            // Same choice as in the merge: the first XPS-like file, or InvalidOperationException.
            var xpsFile = files.FirstOrDefault(f => FileExtensionHelper.IsXpsAlike(f.Name))
                ?? throw new InvalidOperationException("The document has no XPS file");

            IList<DigitalSignature> signatures;
            // The context is disposed once the signatures are built; only the signature objects
            // are used after it.
            using (var context = new DocumentContext(new MemoryStream(_fileLoader.Download(xpsFile))))
            {
                var builder = new SignatureBuilder(_backend, new XpsPartLoader(files, _fileLoader));
                signatures = builder.BuildSignatureWithRequestForAllPositions(context, document, positions, certificate);
            }
            StoreSignatures(document, signatures);
        }

        /// <summary>Keeps each signature as the file of its spot, in one change of the document.</summary>
        internal void StoreSignatures(INObject document, IEnumerable<DigitalSignature> signatures)
        {
            // One edit carries all signatures, so they reach the server as a single change when
            // Apply runs.
            var modifier = new Modifier(_backend);
            var change = modifier.Edit(document);
            foreach (var signature in signatures)
            {
                // A signature for spot S becomes the file "S.sig"; AddOrReplaceFile replaces an
                // earlier file of that name, so re-signing a spot keeps one file.
                var fileName = SignatureFiles.GetFileName(signature.SpotId);
                change.AddOrReplaceFile(new DocumentInfo(fileName, signature.Serialize().ReadFully()), fileName, _fileStorage);
                // The request that the signature fills is signed from now on, so that it is not offered again.
                foreach (var request in change.Change.New.ActualFileSnapshot.Files.SelectMany(f => f.Signatures).Where(r => r.Id == signature.SpotId))
                    request.Sign = fileName;
            }
            modifier.Apply();
        }

        public IList<DigitalSignature> GetSignatures(INObject document)
        {
            return SignatureFiles.Load(document.ActualFileSnapshot.Files, _fileLoader);
        }

        public IList<DigitalSignature> GetSignatures(INObject document, DateTime snapshotDateTime)
        {
            // The latest snapshot created at or before the moment: snapshots from 10:00 and 12:00
            // queried at 11:00 give the 10:00 one.
            var snapshot = document.PreviousFileSnapshots
                .Concat(new[] { document.ActualFileSnapshot })
                .Where(s => s.Created <= snapshotDateTime)
                .OrderBy(s => s.Created)
                .LastOrDefault();
            // A moment before every snapshot yields an empty list rather than null.
            return snapshot == null ? new List<DigitalSignature>() : SignatureFiles.Load(snapshot.Files, _fileLoader);
        }
    }
}
