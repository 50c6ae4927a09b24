/*
 * Runs the client plug-in outside the client. Main checks the arguments, and Compose loads the
 * plug-in DLL beside the host and exports client info, the service registry and the dialogs to it
 * through MEF. Main then fetches the object-node menu from the registry, lets the plug-in add to a
 * console menu builder, prints the result and runs one command by name. HostMenuBuilder and
 * MenuEntry only record what the plug-in adds, and ConsoleDialogService prints and keeps balloons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Menu;

namespace RengaHost
{
    /// <summary>
    /// Example host for the client plug-in (RengaModule): does the client application's part. It composes the
    /// plug-in through MEF, builds the context menu of one object node and runs one command.
    /// Usage: RengaHost.exe &lt;server uri&gt; &lt;node id&gt; &lt;command name or -&gt; [ATTRIBUTE=value ...]
    /// </summary>
    public class Program
    {
        public const string PluginFile = "Welletec.Pilot.Bim.SDK.RengaModuleSample.dll";

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: RengaHost.exe <server uri> <node id> <command name or -> [ATTRIBUTE=value ...]");
                return;
            }

            var services = new HostServiceProvider();
            var dialogs = new ConsoleDialogService();
            // new Uri throws UriFormatException when the first argument is not an absolute URI.
            Compose(new ClientInfo(new Uri(args[0])), services, dialogs);
            // This host never calls Register, so the menu exists only if the plug-in registered it
            // while it was being composed. Otherwise Get gives null.
            var menu = services.Get<IMenu<IObjectNodeContext>>();

            // Each argument is split at its first '=', so "A=x=y" gives A → "x=y" and "A" gives A
            // → "". A repeated name makes ToDictionary throw.
            var attributes = args.Skip(3).Select(a => a.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => (object)(p.Length > 1 ? p[1] : string.Empty));
            // Guid.Parse throws FormatException for a malformed node id.
            var node = new ObjectNodeContext(Guid.Parse(args[1]), attributes);

            var builder = new HostMenuBuilder();
            // Puts an entry in the menu before Build, so the plug-in sees Count 1 and can place
            // its items relative to it.
            builder.AddItem("miProperties", 0).WithHeader("Properties");
            menu.Build(builder, node);
            Console.WriteLine("Context menu:");
            foreach (var item in builder.Items)
                Console.WriteLine(item);

            // A command name of "-" only lists the menu.
            if (args[2] == "-")
                return;
            Console.WriteLine($"Running {args[2]}");
            try
            {
                // A failing command is printed with its exception type instead of ending the host.
                menu.OnMenuItemClick(args[2], node);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Command failed: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Composes the plug-in that lies beside this host, exporting the host's services to it.
        /// </summary>
        public static IDataPlugin Compose(IClientInfo clientInfo, IPilotServiceProvider services, IPilotDialogService dialogs)
        {
            // Resolves the DLL from the host assembly's folder, not from the working directory.
            var pluginPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), PluginFile);
            // The catalog holds the exported types only: an AssemblyCatalog would inspect every
            // member of every type, and Mono can't load the WPF types that the clipboard code uses.
            var exportedTypes = Assembly.LoadFrom(pluginPath).GetTypes().Where(t => t.IsDefined(typeof(ExportAttribute), false));
            var container = new CompositionContainer(new TypeCatalog(exportedTypes));
            // ComposeExportedValue<T> uses the static type as the contract. Because the parameters
            // are typed as interfaces, the exports match imports of IClientInfo,
            // IPilotServiceProvider and IPilotDialogService.
            container.ComposeExportedValue(clientInfo);
            container.ComposeExportedValue(services);
            container.ComposeExportedValue(dialogs);
            // Single throws InvalidOperationException unless exactly one IDataPlugin is exported.
            return container.GetExportedValues<IDataPlugin>().Single();
        }
    }

    public class ClientInfo : IClientInfo
    {
        public ClientInfo(Uri connectionString)
        {
            ConnectionString = connectionString;
        }

        public Uri ConnectionString { get; }
    }

    public class HostServiceProvider : IPilotServiceProvider
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        /// <summary>
        /// Keyed by the static type argument: a service registered as Register&lt;object&gt;(x) is
        /// found only by Get&lt;object&gt;. A second registration of the same type replaces the
        /// first.
        /// </summary>
        public void Register<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        /// <summary>
        /// The stored value was registered under typeof(T), so the cast matches. An unregistered
        /// type gives default(T).
        /// </summary>
        public T Get<T>() => _services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
    }

    public class ConsoleDialogService : IPilotDialogService
    {
        public List<string> Balloons { get; } = new List<string>();

        public void ShowBalloon(string title, string text, PilotBalloonIcon icon)
        {
            var balloon = $"[{icon}] {title}: {text}";
            Balloons.Add(balloon);
            Console.WriteLine("Balloon " + balloon);
        }
    }

    public class ObjectNodeContext : IObjectNodeContext
    {
        public ObjectNodeContext(Guid id, IReadOnlyDictionary<string, object> attributes)
        {
            ObjectNodeId = id;
            Attributes = attributes;
        }

        public Guid ObjectNodeId { get; }

        public IReadOnlyDictionary<string, object> Attributes { get; }
    }

    /// <summary>A context menu as a list of entries; a separator is an entry without a name.</summary>
    public class HostMenuBuilder : IMenuBuilder
    {
        public List<MenuEntry> Items { get; } = new List<MenuEntry>();

        public int Count => Items.Count;

        /// <summary>
        /// Insert accepts an index from 0 to Count, where Count appends. Any other index throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void AddSeparator(int index)
        {
            Items.Insert(index, new MenuEntry(null));
        }

        public IMenuItemBuilder AddItem(string name, int index)
        {
            var entry = new MenuEntry(name);
            Items.Insert(index, entry);
            // Returns the entry itself, so WithHeader and WithIcon chained by the caller set this
            // entry.
            return entry;
        }
    }

    public class MenuEntry : IMenuItemBuilder
    {
        public MenuEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Header { get; private set; }

        public byte[] Icon { get; private set; }

        public IMenuItemBuilder WithHeader(string header)
        {
            Header = header;
            return this;
        }

        public IMenuItemBuilder WithIcon(byte[] icon)
        {
            Icon = icon;
            return this;
        }

        /// <summary>
        /// A separator prints as "  ----", and an item as `  miProperties: "Properties"`. An item
        /// with a 512-byte icon adds " (icon, 512 bytes)".
        /// </summary>
        public override string ToString() =>
            Name == null ? "  ----" : $"  {Name}: \"{Header}\"" + (Icon != null ? $" (icon, {Icon.Length} bytes)" : "");
    }
}
