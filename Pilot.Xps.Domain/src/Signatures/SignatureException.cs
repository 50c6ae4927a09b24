/*
 * A signature-failure exception with an optional IsExpected flag; the constructors without that
 * argument leave it false. SignatureBuilder throws it when merging existing digital signatures
 * reports an error.
 */
using System;

namespace Pilot.Xps.Domain.Signatures
{
    public class SignatureException : Exception
    {
        public bool IsExpected { get; private set; }

        public SignatureException(string message)
            : base(message)
        {
        }

        public SignatureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public SignatureException(string message, bool isExpected)
            : base(message)
        {
            IsExpected = isExpected;
        }

        public SignatureException(string message, Exception innerException, bool isExpected)
            : base(message, innerException)
        {
            IsExpected = isExpected;
        }
    }
}
