/*
 * Builds the XPS service's connection, license, certificate store and login-to-certificate map
 * from an appSettings collection, all at construction. Missing keys fall back to an empty
 * password, license 0, the CurrentUser store and an empty map. The same object is handed out as
 * both its connection and signing settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Common.DataProtection;
using Pilot.Xps.Connection;

namespace Pilot.Xps.Server
{
    /// <summary>
    /// The XPS service's settings, read from the appSettings of its config file, so that each machine
    /// sets its own without a rebuild.
    /// </summary>
    public class ServiceSettings : IAppSettings, IConnectionSettings, ISigningSettings
    {
        public ServiceSettings(NameValueCollection appSettings)
        {
            ConnectionParams = new ConnectionParams
            {
                Server = appSettings["Server"],
                UserName = appSettings["UserName"],
                Password = SecureStringEx.ConvertToSecureString(appSettings["Password"] ?? string.Empty),
            };
            // int.Parse throws FormatException when the LicenseCode value is not an integer.
            LicenseCode = int.Parse(appSettings["LicenseCode"] ?? "0");
            // Enum.Parse here is case-sensitive and throws ArgumentException for a name that is
            // not a StoreLocation member.
            StoreLocation = (StoreLocation)Enum.Parse(typeof(StoreLocation), appSettings["StoreLocation"] ?? nameof(StoreLocation.CurrentUser));
            // "login=thumbprint;login=thumbprint"
            CertificatesMap = (appSettings["CertificatesMap"] ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : string.Empty);
        }

        /// <summary>
        /// Returns this object, so callers see the same instance through the narrower interface.
        /// </summary>
        public IConnectionSettings ConnectionSettings => this;

        public ISigningSettings SigningSettings => this;

        public int LicenseCode { get; }

        public ConnectionParams ConnectionParams { get; set; }

        /// <summary>
        /// Filled by splitting on ';' and then on the first '='. For example, "a=AB12; b" gives
        /// {"a":"AB12","b":""}. A login that appears twice makes ToDictionary throw
        /// ArgumentException.
        /// </summary>
        public Dictionary<string, string> CertificatesMap { get; set; }

        public StoreLocation StoreLocation { get; set; }
    }
}
