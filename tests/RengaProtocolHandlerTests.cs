/*
 * Runs RengaProtocolHandler.exe under mono with a fresh HOME each time and checks its standard
 * output. Mono stores the per-user registry as folders with a values.xml per key, so the tests
 * check registration by reading those files.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class RengaProtocolHandlerTests
    {
        private const string Exe = "RengaProtocolHandler.exe";
        /// <summary>
        /// Ends in "\n" only because Run strips "\r".
        /// </summary>
        private const string Registered = "Protocol 'rengauri' registered successfully.\n";

        /// <summary>
        /// Sits under software/classes, the folder that NewHome creates in advance.
        /// </summary>
        private static string SchemeKey(string home) =>
            Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes", "rengauri");

        /// <summary>
        /// Finds the one value element with that name; the key's default value has the name "".
        /// Single throws if the value is missing or appears twice.
        /// </summary>
        private static string Value(string key, string name) =>
            XDocument.Load(Path.Combine(key, "values.xml")).Root.Elements("value")
                .Single(v => (string)v.Attribute("name") == name).Value;

        [Fact]
        public void Register_writes_the_scheme_key_and_init_afterwards_changes_nothing()
        {
            var home = ProgramRunner.NewHome();

            Assert.Equal(Registered, ProgramRunner.Run(home, Exe, "--register"));

            var key = SchemeKey(home);
            var exePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, Exe);
            Assert.Equal("URL:Renga Protocol", Value(key, ""));
            // An empty "URL Protocol" value is what marks the key as a URL scheme.
            Assert.Equal("", Value(key, "URL Protocol"));
            var commandKey = Path.Combine(key, "shell", "open", "command");
            // The command passes the link as one quoted argument through "%1".
            Assert.Equal($"\"{exePath}\" \"%1\"", Value(commandKey, ""));

            var before = File.ReadAllText(Path.Combine(commandKey, "values.xml"));
            // After a registration, --init prints nothing, and the command file stays byte for
            // byte the same.
            Assert.Equal("", ProgramRunner.Run(home, Exe, "--init"));
            Assert.Equal(before, File.ReadAllText(Path.Combine(commandKey, "values.xml")));
        }

        [Fact]
        public void Init_registers_on_an_empty_registry_and_unregister_removes_the_key()
        {
            var home = ProgramRunner.NewHome();

            // On an empty registry, --init registers and prints the same message as --register.
            Assert.Equal(Registered, ProgramRunner.Run(home, Exe, "--init"));
            Assert.True(Directory.Exists(Path.Combine(SchemeKey(home), "shell", "open", "command")));

            Assert.Equal("Protocol 'rengauri' unregistered successfully.\n", ProgramRunner.Run(home, Exe, "--unregister"));
            // Unregistering removes the whole scheme key folder, not just the command.
            Assert.False(Directory.Exists(SchemeKey(home)));
        }

        [Fact]
        public void A_link_reaches_the_adapter_with_the_guid_taken_from_it()
        {
            var id = "2f0a3c55-1f3e-4a5e-9b1e-0c5d2a6e7f10";

            var output = ProgramRunner.Run(ProgramRunner.NewHome(), Exe, $"rengauri://renga-application/{id}?a=b");

            // The id is the path segment after the host, and the query is dropped. With no Renga
            // running, the adapter reports that no instance holds the object.
            Assert.Equal($"Run application with id = {id}\nNo running Renga instance holds the object {id}.\n", output);
        }

        [Fact]
        public void Missing_or_wrong_parameters_are_reported()
        {
            var home = ProgramRunner.NewHome();

            Assert.Equal("No params set.\n", ProgramRunner.Run(home, Exe));
            // Every argument is echoed back, joined by ", ".
            Assert.Equal("Wrong parameters\nhttp://x, y\n", ProgramRunner.Run(home, Exe, "http://x", "y"));
        }
    }
}
