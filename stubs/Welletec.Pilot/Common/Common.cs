// Stand-in for the shared helpers of the client and server libraries (Welletec.Pilot.Common and its
// .Connection, .DataProtection and .Utils namespaces): titles of people and units, file kinds, temp
// folders, connection parameters and parsing helpers. Called members only.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.Common
{
    /// <summary>An error that names the process it happened in.</summary>
    [Serializable]
    public class ContextException : Exception
    {
        public ContextException(string message, string processName) : base(message)
        {
            ProcessName = processName;
        }

        protected ContextException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            ProcessName = info.GetString(nameof(ProcessName));
        }

        public string ProcessName { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ProcessName), ProcessName);
        }
    }

    public static class OrganisationUtils
    {
        /// <summary>"Name (position)", or the one of them that is given.</summary>
        public static string GetTitle(string name, string position)
        {
            if (string.IsNullOrEmpty(position))
                return name ?? string.Empty;
            if (string.IsNullOrEmpty(name))
                return position;
            return $"{name} ({position})";
        }

        /// <summary>The person on the unit with the unit's title; the title alone when nobody is on it.</summary>
        public static string GetTitle(INOrganisationUnit unit, INPerson person)
        {
            return GetTitle(person == null ? null : GetActualDisplayName(person), unit.Title);
        }

        public static string GetActualDisplayName(INPerson person)
        {
            return string.IsNullOrEmpty(person.DisplayName) ? person.Login : person.DisplayName;
        }
    }

    public static class SpecialDirectoryProvider
    {
        public static string GetTempPath() => Path.GetTempPath();
    }

    public static class FileExtensionHelper
    {
        public static bool IsXpsAlike(string fileName)
        {
            var extension = Path.GetExtension(fileName ?? string.Empty);
            return extension.Equals(".xps", StringComparison.OrdinalIgnoreCase) || extension.Equals(".oxps", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ObjectExtensions
    {
        /// <summary>Runs the action on the value when there is one.</summary>
        public static T Do<T>(this T value, Action<T> action)
        {
            if (value != null)
                action(value);
            return value;
        }
    }

    public static class NumeratorDescription
    {
        /// <summary>Starts a value whose number is not assigned yet.</summary>
        public const string Deferred = "#deferred#";
    }
}

namespace Welletec.Pilot.Common.Utils
{
    public static class CultureInvariantDoublesParseHelper
    {
        /// <summary>Reads a number written with either a point or a comma as its decimal separator.</summary>
        public static bool TryParseDouble(string text, out double value)
        {
            return double.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}

namespace Welletec.Pilot.Common.Connection
{
    public class ConnectionParams
    {
        /// <summary>The server's address with the database as its path, e.g. http://localhost:5545/bim.</summary>
        public string Server { get; set; }

        public string UserName { get; set; }

        public SecureString Password { get; set; }
    }
}

namespace Welletec.Pilot.Common.DataProtection
{
    public static class SecureStringEx
    {
        public static SecureString ConvertToSecureString(string text)
        {
            var secure = new SecureString();
            foreach (var c in text)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }
    }
}
