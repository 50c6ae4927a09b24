/*
 * A mutable display model for one signature spot, with texts derived from Role and IsSigned.
 * Equality and hashing use only certificate, sign date, spot id and signer name, which lets LINQ
 * Union in SignatureBuilder drop duplicates.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Pilot.Xps.Domain.Signatures
{
    public class SignatureDisplayParams
    {
        private string _signerName;

        public bool IsSigned { get; set; }

        public bool IsValid { get; set; }

        public bool IsChecking { get; set; }

        public bool IsCertificateValid { get; set; }

        public bool CanUserSign { get; set; }

        /// <summary>
        /// The getter never yields null or empty; an unset name reads as "Unknown position".
        /// </summary>
        public string SignerName
        {
            get
            {
                if (!string.IsNullOrEmpty(_signerName))
                {
                    return _signerName;
                }

                return "Unknown position";
            }
            set
            {
                _signerName = value;
                // Setting the name also overwrites RequestedSigner, so set RequestedSigner
                // afterwards if it must differ.
                RequestedSigner = _signerName;
            }
        }

        public Guid? SignerId { get; set; }

        public string RequestedSigner { get; set; }

        public Guid? SignId { get; set; }

        public X509Certificate Certificate { get; set; }

        public bool IsChecked { get; set; }

        public string SignDate { get; set; }

        public string Role { get; set; }

        public string NoSignText
        {
            get
            {
                var noSignText = "No signature";
                // Role "Chief" gives: No signature "Chief". No role while signed gives: No
                // signature "". No role while unsigned gives plain: No signature.
                return !string.IsNullOrEmpty(Role) || IsSigned ? noSignText + " \"" + Role + "\"" : noSignText;
            }
        }

        public string SignedText
        {
            get
            {
                var signedText = "Signed";
                // This text is non-empty only for a signed spot without a role.
                return string.IsNullOrEmpty(Role) && IsSigned ? signedText : string.Empty;
            }
        }

        public bool IsAdditional { get; set; }

        public override bool Equals(object obj)
        {
            var signature = obj as SignatureDisplayParams;
            if (signature == null)
            {
                return false;
            }
            var certEquals = (Certificate != null && signature.Certificate != null && Certificate.Equals(signature.Certificate)) ||
                             (Certificate == null && signature.Certificate == null);
            var dateEquals = (SignDate != null && signature.SignDate != null && SignDate.Equals(signature.SignDate)) ||
                             (SignDate == null && signature.SignDate == null);
            var idEquals = (SignId != null && signature.SignId != null && SignId.Equals(signature.SignId)) ||
                             (SignId == null && signature.SignId == null);
            // SignerName is read through its getter, so two params with no name both compare as
            // "Unknown position" and match on this field.
            var personEquals = (SignerName != null && signature.SignerName != null && SignerName.Equals(signature.SignerName)) ||
                             (SignerName == null && signature.SignerName == null);
            return certEquals && dateEquals && idEquals && personEquals;
        }

        public override int GetHashCode()
        {
            var certHash = Certificate != null ? Certificate.GetHashCode() : 0;
            var dateHash = SignDate != null ? SignDate.GetHashCode() : 0;
            var idHash = SignId != null ? SignId.GetHashCode() : 0;
            var personHash = SignerName != null ? SignerName.GetHashCode() : 0;
            // XOR of the same four fields Equals compares, so equal objects hash equally; null
            // fields add 0.
            return certHash ^ idHash ^ dateHash ^ personHash;
        }

        public void Assign(SignatureDisplayParams displayParams)
        {
            IsSigned = displayParams.IsSigned;
            IsValid = displayParams.IsValid;
            CanUserSign = displayParams.CanUserSign;
            // The name goes through the setter; a source without a name copies "Unknown position",
            // and the next line replaces the RequestedSigner the setter wrote.
            SignerName = displayParams.SignerName;
            RequestedSigner = displayParams.RequestedSigner;
            SignerId = displayParams.SignerId;
            SignId = displayParams.SignId;
            Certificate = displayParams.Certificate;
            SignDate = displayParams.SignDate;
            // IsChecked is reset to false rather than copied from the source.
            IsChecked = false;
            IsAdditional = displayParams.IsAdditional;
        }
    }
}
