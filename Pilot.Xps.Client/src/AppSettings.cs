/*
 * Supplies fixed connection settings through IConnectionSettings: a license code, a server
 * address, a user name, and a password converted to a SecureString in the constructor.
 */
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Common.DataProtection;
using Pilot.Xps.Connection;

namespace Pilot.Xps.Client
{
    class AppSettings : IConnectionSettings
    {
        public AppSettings()
        {
            LicenseCode = 100;
            ConnectionParams = new ConnectionParams();
            ConnectionParams.Server = "http://localhost:5545/bim";
            ConnectionParams.UserName = "demo_user";
            ConnectionParams.Password = SecureStringEx.ConvertToSecureString("<PASSWORD>");
        }

        /// <summary>
        /// Get-only, so it keeps the constructor's value.
        /// </summary>
        public int LicenseCode { get; }

        public ConnectionParams ConnectionParams { get; set; }
    }
}
