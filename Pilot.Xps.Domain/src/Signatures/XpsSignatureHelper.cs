/*
 * Opens an XPS stream as a read-write package and does one of three things: adds signature
 * definitions, merges prepared signatures, or signs each requested spot with one certificate.
 * Empty input lists return before the stream is opened. Each method disposes the package inside
 * its using block, which writes the package changes back to the caller's stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Xps.Packaging;
using Welletec.Pilot.DataClasses;
using Pilot.Xps.Entities;

namespace Pilot.Xps.Domain.Signatures
{
    internal static class XpsSignatureHelper
    {
        public static void AddDefinitions(IList<XpsSignatureDefinition> signatureDefinitions, Stream xpsStream)
        {
            // No definitions means nothing to write, so the stream is never opened as a package.
            if (signatureDefinitions.Count == 0)
            {
                return;
            }

            using (Package xpsPackage = Package.Open(xpsStream, FileMode.Open, FileAccess.ReadWrite))
            {
                using (var xpsDocument = new XpsDocument(xpsPackage))
                {
                    XpsSignatureUtils.AddDefinitions(xpsDocument, signatureDefinitions.ToArray());
                }
            }
        }

        public static SignResult MergeDigitalSignatures(IList<DigitalSignature> digitalSignatures, Stream xpsStream)
        {
            if (digitalSignatures.Count == 0)
            {
                // Returned without opening the stream when there is nothing to merge.
                return SignResult.NoSignatures;
            }

            using (Package xpsPackage = Package.Open(xpsStream, FileMode.Open, FileAccess.ReadWrite))
            {
                return XpsSignatureUtils.SignPackage(xpsPackage, digitalSignatures);
            }
        }

        public static Collection<SignatureDisplayParams> SignRequests(INObject obj, IList<SignatureDisplayParams> signatureDisplayParams, Stream xpsStream, X509Certificate2 cert, IPilotSignatureProxy proxy)
        {
            var result = new Collection<SignatureDisplayParams>();
            using (var package = Package.Open(xpsStream, FileMode.Open, FileAccess.ReadWrite))
            {
                using (var xpsDoc = new XpsDocument(package))
                {
                    var packageDigitalSignatureManager = new PackageDigitalSignatureManager(package);
                    // Every signature already in the package is removed first, so after the loop
                    // the package holds only the signatures made in this call.
                    packageDigitalSignatureManager.RemoveAllSignatures();
                    foreach (var signDisplayParams in signatureDisplayParams)
                    {
                        // A request with no SignId signs under Guid.Empty, since GetValueOrDefault
                        // returns the default Guid for a missing value.
                        var digitalSignature = xpsDoc.SignDigitally(cert, true, XpsDigSigPartAlteringRestrictions.None, signDisplayParams.SignId.GetValueOrDefault());
                        // This definition gets a fresh random SpotId and is used only as the
                        // argument for the proxy's signer-title lookup below.
                        var signDef = new XpsSignatureDefinition
                        {
                            SpotId = Guid.NewGuid(),
                            RequestedSigner = signDisplayParams.SignerName,
                        };

                        // The proxy receives the signer's DNS-type name from the certificate, and
                        // the position argument is an empty string.
                        var certificateSignerName = new X509Certificate2(digitalSignature.SignerCertificate).GetNameInfo(X509NameType.DnsName, false);
                        result.Add(new SignatureDisplayParams
                        {
                            SignId = signDisplayParams.SignId,
                            Certificate = digitalSignature.SignerCertificate,
                            IsSigned = true,
                            IsChecking = true,
                            CanUserSign = false,
                            IsValid = digitalSignature.Verify() == VerifyResult.Success,
                            RequestedSigner = signDisplayParams.SignerName,
                            SignerId = signDisplayParams.SignerId,
                            SignDate = digitalSignature.SigningTime.ToLocalTime().ToString("g"),
                            SignerName = proxy.GetPersonTitleForSignature(obj, signDef, certificateSignerName, ""),
                        });
                    }
                }
            }

            return result;
        }
    }
}
