/*
 * Settings the connection side reads: ConnectionParams become client credentials, LicenseCode is
 * passed at login, and the signing values feed CertificateStorageSettings for certificate lookup.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Pilot.Xps.Connection
{
    public interface IAppSettings
    {
        IConnectionSettings ConnectionSettings { get; }

        ISigningSettings SigningSettings { get; }
    }

    public interface IConnectionSettings
    {
        int LicenseCode { get; }

        Welletec.Pilot.Common.Connection.ConnectionParams ConnectionParams { get; set; }
    }

    public interface ISigningSettings
    {
        Dictionary<string, string> CertificatesMap { get; set; }

        StoreLocation StoreLocation { get; set; }
    }
}
