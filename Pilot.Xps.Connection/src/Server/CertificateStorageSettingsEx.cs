/*
 * Adapts signing settings to the certificate storage settings type that CertificateStorage takes,
 * as XpsServiceContext does on each connect.
 */
using System.Security.Cryptography.X509Certificates;
using Pilot.Xps.Domain.CertificateStorage;

namespace Pilot.Xps.Connection.Server
{
    internal static class CertificateStorageSettingsEx
    {
        public static ICertificateStorageSettings ToCertificateStorageSettings(this ISigningSettings settings)
        {
            return new CertificateStorageSettings(settings);
        }
    }

    internal class CertificateStorageSettings : ICertificateStorageSettings
    {
        public CertificateStorageSettings(ISigningSettings settings)
        {
            StoreLocation = settings.StoreLocation;
            // StoreLocation is copied by value, but the dictionary instance is shared, so later
            // map edits on either side are visible to both.
            CertificatesMap = settings.CertificatesMap;
        }

        public StoreLocation StoreLocation { get; set; }

        public System.Collections.Generic.IDictionary<string, string> CertificatesMap { get; set; }
    }
}
