/*
 * Signs the checked but still unsigned entries of its Signatures list through the settings object
 * and copies each result back onto the matching entry. It then reads the resulting signatures out
 * of the document context's signatures stream. Callers fill Signatures before calling
 * SignInternal, since the constructor only starts it empty. Failures are either rethrown or
 * wrapped in SignatureException, depending on their type and HRESULT.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Welletec.Pilot.DataClasses;

namespace Pilot.Xps.Domain.Signatures
{
    internal class XpsSignatureManager
    {
        private readonly IXpsSignatureSettings _settings;
        private readonly DocumentContext _documentContext;

        public Collection<SignatureDisplayParams> Signatures { get; protected set; }

        public IXpsSignatureSettings Settings
        {
            get { return _settings; }
        }

        public XpsSignatureManager(IXpsSignatureSettings settings, DocumentContext context)
        {
            _settings = settings;
            _documentContext = context;
            Signatures = new Collection<SignatureDisplayParams>();
        }

        public IList<DigitalSignature> SignInternal(INObject document, X509Certificate2 certificate, bool actualizeSignatures)
        {
            try
            {
                var signaturesToSign = FilterCheckedUnsigned(Signatures);
                foreach (SignatureDisplayParams signed in _settings.SignAs(document, signaturesToSign, _documentContext, certificate, actualizeSignatures))
                {
                    // Single matches by SignId and throws if no entry, or more than one, has that
                    // id; that throw lands in the generic catch and becomes a SignatureException.
                    Signatures.Single(p => p.SignId.Equals(signed.SignId)).Assign(signed);
                }

                return ExportFromXps(_documentContext.GetStream(DocumentUsageArea.Signatures));
            }
            catch (CertificateNotFoundException)
            {
                // Caught first so that the catch-all below does not wrap it.
                throw;
            }
            catch (CryptographicException exception)
            {
                // For this one HRESULT the signing error is ignored and the signatures the stream
                // holds are still exported; any other cryptographic error is rethrown as is, not
                // wrapped.
                if (((uint) Marshal.GetHRForException(exception)).Equals(0x8010006E)) // Not error
                {
                    return ExportFromXps(_documentContext.GetStream(DocumentUsageArea.Signatures));
                }
                throw;
            }
            catch (Exception exception)
            {
                // Two HRESULTs map to SignatureExceptions flagged true; anything else becomes the
                // generic internal-error SignatureException.
                var hResult = (uint) Marshal.GetHRForException(exception);
                if (hResult.Equals(0x80131515))
                {
                    throw new SignatureException("The algorithm is not supported by the certificate, may not set crypto provider", exception, true);
                }
                if (hResult.Equals(0x80131940))
                {
                    throw new SignatureException("No root certificate", exception, true);
                }
                throw new SignatureException("Document was not signed due to internal error", exception);
            }
        }

        private IList<DigitalSignature> ExportFromXps(Stream xpsStream)
        {
            using (Package xpsPackage = Package.Open(xpsStream, FileMode.Open, FileAccess.Read))
            {
                return XpsSignatureUtils.GetDigitalSignatures(xpsPackage);
            }
        }

        private IList<SignatureDisplayParams> FilterCheckedUnsigned(Collection<SignatureDisplayParams> signatures)
        {
            return signatures.Where(s => s.IsChecked && !s.IsSigned).ToList();
        }
    }
}
