/*
 * Builds display entries for the signatures of an XPS stream and signs requested spots through
 * XpsSignatureHelper. The injected proxy supplies signer names, ids and sign permissions. Reading
 * pairs each signature definition with the package signature whose Id equals its SpotId and emits
 * one entry per definition, in definition order. It then appends an entry for each signature left
 * without a definition. The two read overloads differ only in passing either a document object or
 * a list of files to the proxy, and any failure while reading surfaces as SignatureException.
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

namespace Pilot.Xps.Domain.Signatures
{
    internal class XpsSignatureSettings : IXpsSignatureSettings
    {
        /// <summary>
        /// The only outside source for person titles, signer ids and the CanSign decision used in
        /// this class.
        /// </summary>
        private readonly IPilotSignatureProxy _proxy;

        public XpsSignatureSettings(IPilotSignatureProxy proxy)
        {
            _proxy = proxy;
        }

        /// <summary>
        /// Example: with definitions A and B and package signatures with ids A and C, the result is
        /// a signed entry for A, an unsigned entry for B, then a trailing entry for C with no role
        /// or requested signer.
        /// </summary>
        public Collection<SignatureDisplayParams> GetSignatureDisplayParams(INObject document, Stream xpsStream)
        {
            try
            {
                var signatureInfoList = new Collection<SignatureDisplayParams>();
                // Opened read-only, so this method never changes the stream.
                using (Package signedPackage = Package.Open(xpsStream, FileMode.Open, FileAccess.Read))
                {
                    using (var xpsDoc = new XpsDocument(signedPackage))
                    {
                        // Definitions drive the output order; signature order matters only for the
                        // trailing unmatched entries.
                        var xpsSignatureDefinitions = XpsSignatureUtils.GetSignatureDefinitions(xpsDoc);
                        var packageDigitalSignatureManager = new PackageDigitalSignatureManager(signedPackage);
                        // Materialised into a list so that matched signatures can be removed from
                        // it while the definitions are walked.
                        var packageSignatures = packageDigitalSignatureManager.Signatures.Select(packageDigitalSignature => new XpsDigitalSignature(packageDigitalSignature, xpsDoc)).ToList();
                        // One checker instance serves both the signature check and the certificate
                        // check for every entry.
                        var certificateChecker = new SignatureAndCertificateChecker();
                        // For an unsigned definition the proxy decides CanUserSign, while signed
                        // entries in this method are always marked as not signable by the user.
                        foreach (var sd in xpsSignatureDefinitions)
                        {
                            // Only the first signature with a matching id is taken; a second
                            // signature sharing that id stays in the list and is reported later as
                            // an unmatched entry.
                            XpsDigitalSignature associatedSign = packageSignatures.FirstOrDefault(sign => sign.Id == sd.SpotId);
                            // has signatures
                            if (associatedSign != null)
                            {
                                // Removing the match keeps it from being paired again: if two
                                // definitions share a SpotId, the second finds nothing and is
                                // shown unsigned.
                                packageSignatures.Remove(associatedSign);
                                var certificate = new X509Certificate2(associatedSign.SignerCertificate);
                                // The position string comes from the certificate subject and is
                                // passed to the proxy along with the DNS-type signer name.
                                string position = XpsSignatureUtils.GetPositionFromCertificate(certificate.Subject);
                                // IsValid and IsCertificateValid are checked separately, so an
                                // entry can carry a valid signature with a certificate that fails
                                // its own check, or the reverse.
                                signatureInfoList.Add(new SignatureDisplayParams
                                {
                                    Certificate = certificate,
                                    SignerName = _proxy.GetPersonTitleForSignature(document, sd, certificate.GetNameInfo(X509NameType.DnsName, false), position),
                                    RequestedSigner = sd.RequestedSigner,
                                    SignerId = _proxy.GetSignerId(document, sd),
                                    CanUserSign = false,
                                    IsSigned = true,
                                    IsChecking = true,
                                    IsValid = certificateChecker.CheckSignature(associatedSign),
                                    SignId = sd.SpotId,
                                    Role = sd.Intent,
                                    SignDate = associatedSign.SigningTime.ToLocalTime().ToString("g"),
                                    IsCertificateValid = certificateChecker.CheckCertificate(certificate)
                                });
                            }
                            else
                            {
                                //dosnt has signs
                                signatureInfoList.Add(new SignatureDisplayParams
                                {
                                    Certificate = null,
                                    SignerName = _proxy.GetPersonTitleForDefinition(document, sd),
                                    RequestedSigner = sd.RequestedSigner,
                                    SignerId = _proxy.GetSignerId(document, sd),
                                    CanUserSign = _proxy.CanSign(document, sd),
                                    IsSigned = false,
                                    IsValid = false,
                                    IsChecking = false,
                                    SignId = sd.SpotId,
                                    Role = sd.Intent
                                });
                            }
                        }

                        // Whatever is still in the list had no definition; these entries pass a
                        // null definition to the proxy and carry no RequestedSigner, SignerId or
                        // Role.
                        packageSignatures.ForEach(s =>
                        {
                            var certificate = new X509Certificate2(s.SignerCertificate);
                            var position = XpsSignatureUtils.GetPositionFromCertificate(certificate.Subject);
                            signatureInfoList.Add(new SignatureDisplayParams
                            {
                                Certificate = certificate,
                                SignerName = _proxy.GetPersonTitleForSignature(document, null, certificate.GetNameInfo(X509NameType.DnsName, false), position),
                                CanUserSign = false,
                                IsSigned = true,
                                IsChecking = true,
                                SignDate = s.SigningTime.ToLocalTime().ToString("g"),
                                IsValid = certificateChecker.CheckSignature(s),
                                IsCertificateValid = certificateChecker.CheckCertificate(certificate),
                                SignId = s.Id,
                            });
                        });
                    }
                }

                // An empty definition list with no signatures yields an empty collection, not an
                // error.
                return signatureInfoList;
            }
            catch (Exception exception)
            {
                // Wraps everything, including proxy failures and packages that cannot be opened,
                // so callers see one exception type with the cause as inner exception.
                throw new SignatureException("Error reading signatures", exception);
            }
        }

        /// <summary>
        /// Same pairing and ordering as the document overload; only the proxy calls receive the
        /// file list instead of a document object.
        /// </summary>
        public Collection<SignatureDisplayParams> GetSignatureDisplayParams(IList<INFile> files, Stream xpsStream)
        {
            try
            {
                var signatureInfoList = new Collection<SignatureDisplayParams>();
                using (Package signedPackage = Package.Open(xpsStream, FileMode.Open, FileAccess.Read))
                {
                    using (var xpsDoc = new XpsDocument(signedPackage))
                    {
                        var xpsSignatureDefinitions = XpsSignatureUtils.GetSignatureDefinitions(xpsDoc);
                        var packageDigitalSignatureManager = new PackageDigitalSignatureManager(signedPackage);
                        var packageSignatures = packageDigitalSignatureManager.Signatures.Select(packageDigitalSignature => new XpsDigitalSignature(packageDigitalSignature, xpsDoc)).ToList();
                        var certificateChecker = new SignatureAndCertificateChecker();
                        foreach (var sd in xpsSignatureDefinitions)
                        {
                            // Same first-match rule: duplicates of an id fall through to the
                            // unmatched list.
                            XpsDigitalSignature associatedSign = packageSignatures.FirstOrDefault(sign => sign.Id == sd.SpotId);
                            // has signatures
                            if (associatedSign != null)
                            {
                                // Removal again means a repeated SpotId yields an unsigned entry
                                // for its second definition.
                                packageSignatures.Remove(associatedSign);
                                var certificate = new X509Certificate2(associatedSign.SignerCertificate);
                                string position = XpsSignatureUtils.GetPositionFromCertificate(certificate.Subject);
                                signatureInfoList.Add(new SignatureDisplayParams
                                {
                                    Certificate = certificate,
                                    SignerName = _proxy.GetPersonTitleForSignature(files, sd, certificate.GetNameInfo(X509NameType.DnsName, false), position),
                                    RequestedSigner = sd.RequestedSigner,
                                    SignerId = _proxy.GetSignerId(files, sd),
                                    CanUserSign = false,
                                    IsSigned = true,
                                    IsChecking = true,
                                    IsValid = certificateChecker.CheckSignature(associatedSign),
                                    SignId = sd.SpotId,
                                    Role = sd.Intent,
                                    SignDate = associatedSign.SigningTime.ToLocalTime().ToString("g"),
                                    IsCertificateValid = certificateChecker.CheckCertificate(certificate)
                                });
                            }
                            else
                            {
                                //dosnt has signs
                                signatureInfoList.Add(new SignatureDisplayParams
                                {
                                    Certificate = null,
                                    SignerName = _proxy.GetPersonTitleForDefinition(files, sd),
                                    RequestedSigner = sd.RequestedSigner,
                                    SignerId = _proxy.GetSignerId(files, sd),
                                    CanUserSign = _proxy.CanSign(files, sd),
                                    IsSigned = false,
                                    IsValid = false,
                                    IsChecking = false,
                                    SignId = sd.SpotId,
                                    Role = sd.Intent
                                });
                            }
                        }

                        // Unmatched signatures pass a null definition to the file-list proxy
                        // overloads.
                        packageSignatures.ForEach(s =>
                        {
                            var certificate = new X509Certificate2(s.SignerCertificate);
                            var position = XpsSignatureUtils.GetPositionFromCertificate(certificate.Subject);
                            signatureInfoList.Add(new SignatureDisplayParams
                            {
                                Certificate = certificate,
                                SignerName = _proxy.GetPersonTitleForSignature(files, null, certificate.GetNameInfo(X509NameType.DnsName, false), position),
                                CanUserSign = false,
                                IsSigned = true,
                                IsChecking = true,
                                SignDate = s.SigningTime.ToLocalTime().ToString("g"),
                                IsValid = certificateChecker.CheckSignature(s),
                                IsCertificateValid = certificateChecker.CheckCertificate(certificate),
                                SignId = s.Id,
                            });
                        });
                    }
                }

                return signatureInfoList;
            }
            catch (Exception exception)
            {
                // Same wrapping and message as the document overload.
                throw new SignatureException("Error reading signatures", exception);
            }
        }

        /// <summary>
        /// Signs through a stream obtained for modification and registers that stream only after
        /// signing has returned.
        /// </summary>
        public Collection<SignatureDisplayParams> SignAs(INObject document,
            IList<SignatureDisplayParams> signatureDisplayParams,
            DocumentContext context,
            X509Certificate2 cert,
            bool actualizeSignatures)
        {
            // ModifyStream hands back the stream that XpsSignatureHelper.SignRequests opens
            // read-write and rewrites.
            RegistrableStream xpsStream = context.ModifyStream(DocumentUsageArea.Signatures);
            Collection<SignatureDisplayParams> signedInfos = XpsSignatureHelper.SignRequests(
                document,
                signatureDisplayParams,
                xpsStream,
                cert,
                _proxy);
            // Registered after SignRequests has disposed its package, so the stream already holds
            // the new signatures; if signing throws, Register is never reached.
            xpsStream.Register();
            // The returned entries carry only the requested spots' results, and
            // XpsSignatureManager copies them onto its own list by SignId.
            return signedInfos;
        }
    }
}
