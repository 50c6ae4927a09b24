/*
 * Validates X.509 certificates and XPS digital signatures with the platform's chain and packaging
 * APIs. The certificate check builds the chain twice, first leniently and then strictly with
 * online revocation, and passes only if both builds succeed. The signature check verifies against
 * the embedded signer certificate when there is one.
 */
using System.Security.Cryptography.X509Certificates;
using System.Windows.Xps.Packaging;

namespace Pilot.Xps.Domain.Signatures
{
    internal class SignatureAndCertificateChecker
    {
        public bool CheckCertificate(X509Certificate certificate)
        {
            var certificateLocal = new X509Certificate2(certificate);

            var certChain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationMode = X509RevocationMode.NoCheck,
                    VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority
                }
            };
            // The first pass tolerates expired certificates and unknown roots and skips
            // revocation, so failing here means no chain could be formed at all.
            bool isValid1 = certChain.Build(certificateLocal);
            bool isValid2 = false;
            if (isValid1)
            {
                // Reset clears the first build's results before the strict pass reuses the same
                // chain object.
                certChain.Reset();
                certChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                certChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                isValid2 = certChain.Build(certificateLocal);
            }

            return isValid1 & isValid2;
        }

        public bool CheckSignature(XpsDigitalSignature signature)
        {
            if (signature.SignerCertificate != null)
            {
                var signerCert = new X509Certificate2(signature.SignerCertificate);
                // Only VerifyResult.Success counts; every other result gives false.
                return signature.Verify(signerCert) == System.IO.Packaging.VerifyResult.Success;
            }

            return signature.Verify() == System.IO.Packaging.VerifyResult.Success;
        }
    }
}
