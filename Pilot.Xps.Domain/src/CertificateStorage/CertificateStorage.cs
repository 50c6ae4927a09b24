using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Welletec.Pilot.DataClasses;

namespace Pilot.Xps.Domain.CertificateStorage
{
    public interface ICertificateStorageSettings
    {
        StoreLocation StoreLocation { get; set; }

        /// <summary>A person's login to the thumbprint of their certificate.</summary>
        IDictionary<string, string> CertificatesMap { get; set; }
    }

    public interface ICertificateStorage
    {
        /// <summary>The person's certificate from the My store; null when it has none or it is not there.</summary>
        X509Certificate2 GetCertificate2(INPerson person);
    }

    public class CertificateStorage : ICertificateStorage
    {
        private readonly ICertificateStorageSettings _settings;

        public CertificateStorage(ICertificateStorageSettings settings)
        {
            _settings = settings;
        }

        public X509Certificate2 GetCertificate2(INPerson person)
        {
            if (_settings.CertificatesMap == null || person.Login == null || !_settings.CertificatesMap.TryGetValue(person.Login, out var thumbprint))
                return null;

            var store = new X509Store(StoreName.My, _settings.StoreLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A store that does not exist holds no certificate.
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
