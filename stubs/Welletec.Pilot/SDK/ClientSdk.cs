// Stand-in for the client application's plug-in SDK (Welletec.Pilot.SDK): the contracts that a client
// plug-in exports and imports. The client application is the host that implements them; it is not
// rebuilt here, so the examples play its part.
using System;
using System.Collections.Generic;

namespace Welletec.Pilot.SDK
{
    /// <summary>Marks a plug-in that the client application composes through MEF.</summary>
    public interface IDataPlugin
    {
    }

    public interface IClientInfo
    {
        Uri ConnectionString { get; }
    }

    public interface IPilotServiceProvider
    {
        void Register<T>(T service);
    }

    public enum PilotBalloonIcon
    {
        Info
    }

    public interface IPilotDialogService
    {
        void ShowBalloon(string title, string text, PilotBalloonIcon icon);
    }

    /// <summary>The object node that a context menu is built for.</summary>
    public interface IObjectNodeContext
    {
        Guid ObjectNodeId { get; }

        IReadOnlyDictionary<string, object> Attributes { get; }
    }
}

namespace Welletec.Pilot.SDK.Menu
{
    public interface IMenu<in TMenuContext>
    {
        void Build(IMenuBuilder builder, TMenuContext context);

        void OnMenuItemClick(string name, TMenuContext context);
    }

    public interface IMenuBuilder
    {
        int Count { get; }

        void AddSeparator(int index);

        IMenuItemBuilder AddItem(string name, int index);
    }

    public interface IMenuItemBuilder
    {
        IMenuItemBuilder WithHeader(string header);

        IMenuItemBuilder WithIcon(byte[] icon);
    }
}
