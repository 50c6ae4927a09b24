/*
 * Copies an INSignature's requested signer, id and role into a new XPS signature definition as
 * RequestedSigner, SpotId and Intent.
 */
using System.Windows.Xps.Packaging;
using Welletec.Pilot.DataClasses;
using System.IO.Packaging;

namespace Pilot.Xps.Domain.Signatures
{
    internal static class SignatureExtensions
    {
        public static XpsSignatureDefinition ToXpsSignatureDefinition(this INSignature signature)
        {
            return new XpsSignatureDefinition
            {
                RequestedSigner = signature.RequestedSigner,
                SpotId = signature.Id,
                Intent = signature.Role
            };
        }
    }
}
