/*
 * Adds two context-menu commands to object nodes whose attributes mark them as coming from the
 * RENGA application, and handles clicks on them. The class is exported for composition. Its
 * constructor registers it as the object-node menu provider and launches a helper executable if
 * one sits beside the assembly. Build filters nodes through CanProvideCommands before inserting
 * items. OnMenuItemClick dispatches on the same command-name constants, either asking Adapter to
 * show the object or passing the node id and connection URI to UriHelper to copy a link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Welletec.Pilot.Bim.SDK.RengaComAdapterSample;
using Welletec.Pilot.Bim.SDK.RengaModuleSample.Properties;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Menu;

namespace Welletec.Pilot.Bim.SDK.RengaModuleSample
{
    [Export(typeof(IDataPlugin))]
    public class RengaModule : IDataPlugin, IMenu<IObjectNodeContext>
    {
        private readonly IClientInfo _clientInfo;
        private readonly IPilotDialogService _dialogService;
        /// <summary>
        /// Build registers these names and OnMenuItemClick compares against them, so both sides
        /// must use the same constants.
        /// </summary>
        const string SHOW_OBJECT_IN_RENGA_COMMAND_NAME = "miShowObjectInRengaCommand";
        const string COPY_LINK_TO_OBJECT_IN_RENGA_COMMAND_NAME = "miCopyLinkToObjectInRengaCommand";
        const string RENGA_ICON_NAME = "Renga_logo.svg";
        const string MODEL_PART_IFC_APPLICATION_ID_ATTR_NAME = "IFCAPPLICATION_ID";
        const string MODEL_PART_FILE_NAME_ATTR_NAME = "FILE_NAME";
        const string RENGA_APP_IFC_NAME = "RENGA";

        [ImportingConstructor]
        public RengaModule(IClientInfo clientInfo, IPilotServiceProvider serviceProvider, IPilotDialogService dialogService)
        {
            _clientInfo = clientInfo;
            _dialogService = dialogService;

            // Registration happens before the helper process starts, so the menu is available even
            // if no helper executable exists.
            serviceProvider.Register<IMenu<IObjectNodeContext>>(this);
            StartProtocolHandler();
        }

        private void StartProtocolHandler()
        {
            // The helper is looked up in the folder of the plug-in assembly, not the working
            // directory; if it is absent, nothing starts and no error is raised.
            var rengaProtocolHandlerPath = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName, "RengaProtocolHandler.exe");
            if (!File.Exists(rengaProtocolHandlerPath))
                return;

            // Started with "--init" and not awaited, so plug-in construction does not block on it
            // and its exit code is ignored; disposing releases the handle, not the process.
            using (var protocolHandlerApp = new Process
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    FileName = rengaProtocolHandlerPath,
                    Arguments = "--init"
                }
            })
            {
                protocolHandlerApp.Start();
            }
        }

        public void Build(IMenuBuilder builder, IObjectNodeContext context)
        {
            // Nodes with no attribute dictionary get no commands.
            if (context.Attributes == null)
                return;

            if (!CanProvideCommands(context.Attributes))
                return;

            var rengaIcon = IconLoader.GetIcon(RENGA_ICON_NAME);

            // Each position is read from builder.Count at the moment of the call. Starting with n
            // items, the separator goes in at n-1, "show" at n and "copy" at n+1. The result is
            // separator, show, copy, then the entry that was last before.
            builder.AddSeparator(builder.Count - 1);

            builder.AddItem(SHOW_OBJECT_IN_RENGA_COMMAND_NAME, builder.Count - 1)
                .WithHeader(Resources.ShowObjectInRengaCommand)
                .WithIcon(rengaIcon);

            builder.AddItem(COPY_LINK_TO_OBJECT_IN_RENGA_COMMAND_NAME, builder.Count - 1)
                .WithHeader(Resources.CopyLinkToObjectInRengaCommand)
                .WithIcon(rengaIcon);
        }

        public void OnMenuItemClick(string name, IObjectNodeContext context)
        {
            // Names other than the two command constants are ignored.
            if (name == SHOW_OBJECT_IN_RENGA_COMMAND_NAME)
            {
                ShowObjectInRenga(context.ObjectNodeId);
                return;
            }

            if (name == COPY_LINK_TO_OBJECT_IN_RENGA_COMMAND_NAME)
            {
                UriHelper.CopyObjectUriToClipboard(context.ObjectNodeId, _clientInfo.ConnectionString);
            }
        }

        private void ShowObjectInRenga(Guid id)
        {
            // A false result from Adapter only produces an informational balloon; no exception is
            // raised.
            if (!Adapter.ShowObjectInRenga(id))
            {
                _dialogService.ShowBalloon(Resources.ShowObjectInRengaTitle,
                                           Resources.RengaInstanceWithSourceProjectNotFoundMessage,
                                           PilotBalloonIcon.Info);
            }
        }

        /// <summary>
        /// The IFCAPPLICATION_ID attribute is checked first and FILE_NAME second. Matching is a
        /// case-insensitive substring test, so an application id of "Renga Architecture" matches
        /// because its upper-case form contains "RENGA".
        /// </summary>
        private bool CanProvideCommands(IReadOnlyDictionary<string, object> attributes)
        {
            if (attributes.TryGetValue(MODEL_PART_IFC_APPLICATION_ID_ATTR_NAME, out var applicationId) &&
                applicationId.ToString().ToUpper().Contains(RENGA_APP_IFC_NAME))
            {
                return true;
            }
            if (attributes.TryGetValue(MODEL_PART_FILE_NAME_ATTR_NAME, out var fileName) &&
                fileName.ToString().ToUpper().Contains(RENGA_APP_IFC_NAME))
            {
                return true;
            }
            return false;
        }
    }
}
