using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using RengaHost;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Menu;
using Xunit;

namespace Tests
{
    public class RengaModuleTests
    {
        /// <summary>
        /// The same node id is used for building menus and for the click.
        /// </summary>
        private static readonly Guid NodeId = Guid.Parse("2f0a3c55-1f3e-4a5e-9b1e-0c5d2a6e7f10");

        private readonly HostServiceProvider _services = new HostServiceProvider();
        private readonly ConsoleDialogService _dialogs = new ConsoleDialogService();
        private readonly IMenu<IObjectNodeContext> _menu;
        private readonly ResourceManager _resources;

        public RengaModuleTests()
        {
            // Compose registers the plugin in _services. Assert.Same checks that the menu service
            // is that very object.
            var plugin = Program.Compose(new ClientInfo(new Uri("http://localhost:5545/bim")), _services, _dialogs);
            _menu = _services.Get<IMenu<IObjectNodeContext>>();
            Assert.Same(plugin, _menu);
            // Reads strings from the plugin's own assembly, so the expected texts follow its
            // resources.
            _resources = new ResourceManager("Welletec.Pilot.Bim.SDK.RengaModuleSample.Properties.Resources", plugin.GetType().Assembly);
        }

        private List<MenuEntry> Build(IReadOnlyDictionary<string, object> attributes)
        {
            // "miProperties" sits at index 0 before the module runs, so the module's entries
            // appearing ahead of it show that they are inserted before the last entry.
            var builder = new HostMenuBuilder();
            builder.AddItem("miProperties", 0).WithHeader("Properties");
            _menu.Build(builder, new ObjectNodeContext(NodeId, attributes));
            return builder.Items;
        }

        [Theory]
        [InlineData("IFCAPPLICATION_ID", "Renga Architecture")]
        [InlineData("FILE_NAME", "house.RengaProject")]
        public void A_part_made_by_renga_gets_separator_show_and_copy_before_the_last_entry(string attribute, string value)
        {
            // Either attribute alone is enough to be taken as a Renga part.
            var items = Build(new Dictionary<string, object> { [attribute] = value });

            // The null name is the separator entry.
            Assert.Equal(new[] { null, "miShowObjectInRengaCommand", "miCopyLinkToObjectInRengaCommand", "miProperties" }, items.Select(i => i.Name));
            Assert.Equal(_resources.GetString("ShowObjectInRengaCommand"), items[1].Header);
            Assert.Equal(_resources.GetString("CopyLinkToObjectInRengaCommand"), items[2].Header);
            // Both icons must equal the SVG file in the module's source folder, found through the
            // checkout root.
            var svg = File.ReadAllBytes(Path.Combine(ProgramRunner.RepoRoot(), "Welletec.Pilot.Bim.SDK.RengaModuleSample", "src", "Resources", "Renga_logo.svg"));
            Assert.Equal(svg, items[1].Icon);
            Assert.Equal(svg, items[2].Icon);
        }

        /// <summary>
        /// A non-Renga application with an .ifc file, a "Renga" value under a different attribute,
        /// and no attributes at all.
        /// </summary>
        public static IEnumerable<object[]> OtherParts => new[]
        {
            new object[] { new Dictionary<string, object> { ["IFCAPPLICATION_ID"] = "Revit", ["FILE_NAME"] = "house.ifc" } },
            new object[] { new Dictionary<string, object> { ["Title"] = "Renga" } },
            new object[] { null },
        };

        [Theory]
        [MemberData(nameof(OtherParts))]
        public void Other_parts_and_nodes_without_attributes_get_nothing(Dictionary<string, object> attributes)
        {
            // Only the prefilled entry remains, and null attributes do not throw.
            Assert.Equal(new[] { "miProperties" }, Build(attributes).Select(i => i.Name));
        }

        [Fact]
        public void Show_for_an_object_that_no_instance_holds_shows_the_info_balloon()
        {
            _menu.OnMenuItemClick("miShowObjectInRengaCommand", new ObjectNodeContext(NodeId, new Dictionary<string, object>()));

            // The expected text mirrors how the test's dialog service records a balloon: icon,
            // title, then message.
            var balloon = $"[{PilotBalloonIcon.Info}] {_resources.GetString("ShowObjectInRengaTitle")}: {_resources.GetString("RengaInstanceWithSourceProjectNotFoundMessage")}";
            Assert.Equal(new[] { balloon }, _dialogs.Balloons);
        }
    }
}
