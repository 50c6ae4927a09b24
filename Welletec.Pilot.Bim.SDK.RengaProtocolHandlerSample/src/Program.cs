/*
 * A console entry point that registers, removes or handles a custom URL scheme for the current
 * user. The arguments "--init", "--register" and "--unregister" manage keys under
 * HKCU\SOFTWARE\classes, where the open command launches this executable with the URL as its
 * quoted argument. Any other first argument that contains the scheme name is treated as an
 * incoming URL. Its fourth path piece is printed as an id and, if it parses as a GUID, passed to
 * Adapter.ShowObjectInRenga. IsProtocolRegistered rebuilds the same command string that
 * RegisterProtocol writes, so the two formats must stay in step.
 */
using System;
using System.Text.RegularExpressions;
using Welletec.Pilot.Bim.SDK.RengaComAdapterSample;

namespace Welletec.Pilot.Bim.SDK.RengaProtocolHandlerSample
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // проверка параметров
            if (args.Length == 0)
            {
                Console.WriteLine("No params set.");
                return;
            }

            const string protocol = "rengauri";
            // Only args[0] is read. When the scheme launches the program, the whole URL arrives
            // here because the registered command passes "%1".
            string command = args[0];

            // проверка команд
            switch (command)
            {
                case "--init":
                    // Nothing is written when the stored command already points at this
                    // executable's path. If the executable is moved, the check fails and --init
                    // registers the scheme again.
                    if (IsProtocolRegistered(protocol)) return;

                    RegisterProtocol(protocol, "URL:Renga Protocol");
                    Console.WriteLine($"Protocol '{protocol}' registered successfully.");
                    break;

                case "--register":
                    RegisterProtocol(protocol, "URL:Renga Protocol");
                    Console.WriteLine($"Protocol '{protocol}' registered successfully.");
                    return;

                case "--unregister":
                    UnregisterProtocol(protocol);
                    Console.WriteLine($"Protocol '{protocol}' unregistered successfully.");
                    return;

                default:
                    // обработка протокола
                    if (!command.Contains(protocol))
                    {
                        Console.WriteLine("Wrong parameters");
                        Console.WriteLine(string.Join(", ", args));
                        return;
                    }

                    string objectId = HandleProtocol(command);

                    Console.WriteLine($"Run application with id = {objectId}");

                    // The id is printed even when it is empty or not a GUID. ShowObjectInRenga
                    // then does nothing for such input.
                    ShowObjectInRenga(objectId);

                    return;
            }
        }

        /// <summary>
        /// Регистрация схемы протокола
        /// </summary>
        private static void RegisterProtocol(string protocol, string description)
        {
            // путь к exe-файлу текущего приложения
            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            using (var hkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default))
            {
                using (var softwareClasses = hkcu.OpenSubKey(@"SOFTWARE\classes", true))
                {
                    using (var protocolKey = softwareClasses.CreateSubKey(protocol))
                    {
                        // The empty name sets the key's default value, which holds the
                        // description.
                        protocolKey.SetValue("", description);
                        // The value is deleted and then written back as an empty string, so it
                        // exists with an empty value. Windows treats a class key that has a "URL
                        // Protocol" value as a URL scheme.
                        protocolKey.DeleteValue("URL Protocol", false);
                        protocolKey.SetValue("URL Protocol", "");

                        // CreateSubKey also opens keys that already exist, so registering again
                        // overwrites the command instead of failing.
                        var shell = protocolKey.CreateSubKey("shell");
                        var open = shell.CreateSubKey("open");
                        var command = open.CreateSubKey("command");

                        // This produces, for example, "C:\app\x.exe" "%1". Windows replaces %1
                        // with the full URL that was opened.
                        command.SetValue("", $"\"{exePath}\" \"%1\"");
                    }
                }
            }
        }

        /// <summary>
        /// Удаление схемы протокола
        /// </summary>
        private static void UnregisterProtocol(string protocol)
        {
            using (var hkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default))
            {
                using (var softwareClasses = hkcu.OpenSubKey(@"SOFTWARE\classes", true))
                {
                    if (softwareClasses == null) return;

                    // The false argument suppresses the exception when the scheme key is absent,
                    // so unregistering twice does no harm.
                    softwareClasses.DeleteSubKeyTree(protocol, false);
                }
            }
        }

        /// <summary>
        /// проверка - зарегистрирован ли протокол
        /// </summary>
        private static bool IsProtocolRegistered(string protocol)
        {
            using (var hkcu = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default))
            {
                var commandKeyPath = $@"SOFTWARE\classes\{protocol}\shell\open\command";
                // The key is opened read-only. The result is null when any key along the path is
                // missing.
                using (var commandKey = hkcu.OpenSubKey(commandKeyPath, false))
                {
                    if (commandKey == null) return false;

                    // The `as string` cast gives null for a missing or non-string value, and null
                    // fails the comparison below.
                    var value = commandKey.GetValue("") as string;

                    string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    string expectedValue = $"\"{exePath}\" \"%1\"";

                    // This is an exact ordinal comparison. Any difference in case or quoting
                    // counts as not registered.
                    return value == expectedValue;
                }
            }
        }

        /// <summary>
        /// разбор запроса
        /// </summary>
        private static string HandleProtocol(string url)
        {
            // пример строки запроса: 
            // rengauri://renga-application/<guid>?param1=value1&param2=value2

            string[] items = Regex.Split(url, "[/?]");
            // Index 3 is the fourth piece after splitting on every "/" and "?": the id between the
            // host and the query. Fewer pieces give an empty string, which the caller ignores.
            return items.Length >= 4
                ? items[3]
                : string.Empty;
        }

        /// <summary>
        /// команда выделения в модели objectId
        /// </summary>
        private static void ShowObjectInRenga(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return;

            // Input that does not parse as a GUID is dropped silently.
            if (Guid.TryParse(guid, out var id))
                Adapter.ShowObjectInRenga(id);
        }
    }
}
