/*
 * Exception for a missing signing certificate, which XpsSignatureManager.SignInternal rethrows
 * unchanged rather than wrapping in SignatureException.
 */
using Welletec.Pilot.Common;
using System;

namespace Pilot.Xps.Domain.Signatures
{
    [Serializable]
    public class CertificateNotFoundException : ContextException
    {
        public CertificateNotFoundException(string message, string processName)
            : base(message, processName)
        {
        }
    }
}
