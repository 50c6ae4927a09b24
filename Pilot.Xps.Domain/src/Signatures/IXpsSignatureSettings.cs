/*
 * Declares two internal contracts for signing: settings that yield and sign the display parameters
 * of a document's signature slots, and a proxy that decides who may sign a slot and how the signer
 * is titled. Most members come in pairs, one taking the document object and one taking its list of
 * files, so callers holding only the files can ask the same questions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Xps.Packaging;
using Welletec.Pilot.DataClasses;

namespace Pilot.Xps.Domain.Signatures
{
    internal interface IXpsSignatureSettings
    {
        Collection<SignatureDisplayParams> GetSignatureDisplayParams(INObject document, Stream xpsStream);

        Collection<SignatureDisplayParams> GetSignatureDisplayParams(IList<INFile> files, Stream xpsStream);

        /// <summary>
        /// Returns the display parameters as a new collection after signing in the given context
        /// with the certificate.
        /// </summary>
        Collection<SignatureDisplayParams> SignAs(INObject document, IList<SignatureDisplayParams> signatureDisplayParams,
            DocumentContext context, X509Certificate2 cert, bool actualizeSignatures);
    }

    /// <summary>
    /// Answers who may sign a signature slot of a document and how its signer is shown.
    /// </summary>
    internal interface IPilotSignatureProxy
    {
        bool CanSign(INObject obj, XpsSignatureDefinition definition);

        bool CanSign(IList<INFile> files, XpsSignatureDefinition definition);

        /// <summary>
        /// The slot is given by its spot id, which may be null, and the signer by the ids of the
        /// positions they hold.
        /// </summary>
        bool CanSign(INObject obj, Guid? spotId, IEnumerable<int> positionIds);

        Guid? GetSignerId(INObject obj, XpsSignatureDefinition signatureDefinition);

        Guid? GetSignerId(IList<INFile> files, XpsSignatureDefinition signatureDefinition);

        string GetPersonTitleForDefinition(INObject obj, XpsSignatureDefinition signatureDefinition);

        string GetPersonTitleForDefinition(IList<INFile> files, XpsSignatureDefinition signatureDefinition);

        /// <summary>
        /// Unlike the definition overloads, these take the signer's name and position as well.
        /// </summary>
        string GetPersonTitleForSignature(INObject obj, XpsSignatureDefinition signatureDefinition, string signerName, string position);

        string GetPersonTitleForSignature(IList<INFile> files, XpsSignatureDefinition signatureDefinition, string signerName, string position);
    }
}
