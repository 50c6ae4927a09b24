// Stand-in for the server-side automation SDK (Welletec.Pilot.SDK, .Automation): the data-object
// contracts and the automation activity contracts. The automation host implements the interfaces and
// hands them in; it is not rebuilt here, so the example plays its part.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Welletec.Pilot.SDK.Automation;

namespace Welletec.Pilot.SDK
{
    public interface IDataObject
    {
        Guid Id { get; }

        IReadOnlyDictionary<string, object> Attributes { get; }

        IFilesSnapshot ActualFileSnapshot { get; }
    }

    public interface IFilesSnapshot
    {
        IReadOnlyList<IFile> Files { get; }
    }

    public interface IFile
    {
        IReadOnlyList<IFileSignature> Signatures { get; }
    }

    public interface IFileSignature
    {
        int PositionId { get; }
    }

    public interface IPosition
    {
        int Position { get; }
    }

    public interface IPerson
    {
        IReadOnlyList<IPosition> Positions { get; }

        IPosition MainPosition { get; }
    }

    /// <summary>Signs a document's XPS for the given positions; handed in by the host.</summary>
    public interface IXpsDigitalSigner
    {
        Task SignDocumentWithCertificateAsync(IDataObject document, IEnumerable<int> positions, X509Certificate2 certificate, IObjectModifier modifier);
    }
}

namespace Welletec.Pilot.SDK.Automation
{
    public enum TriggerType
    {
        Manual
    }

    /// <summary>Collects the changes an activity makes; applied by the host after the run.</summary>
    public interface IObjectModifier
    {
    }

    public interface IAutomationBackend
    {
        IDataObject GetObject(Guid id);
    }

    public interface IAutomationEventContext
    {
        IDataObject Source { get; }

        IPerson InitiatingPerson { get; }

        IEnumerable<IDataObject> GetObjectsToExecute(IAutomationBackend backend, AutomationActivity activity);
    }

    public interface IAutomationActivity
    {
        string Name { get; }

        Task RunAsync(IObjectModifier modifier, IAutomationBackend backend, IAutomationEventContext context, TriggerType triggerType);
    }

    public abstract class AutomationActivity : IAutomationActivity
    {
        public abstract string Name { get; }

        public abstract Task RunAsync(IObjectModifier modifier, IAutomationBackend backend, IAutomationEventContext context, TriggerType triggerType);
    }

    /// <summary>Ends a run that has nothing to do.</summary>
    public class AutomationCanceledException : Exception
    {
        public AutomationCanceledException() : base("The automation was canceled")
        {
        }
    }

    public class AutomationException : Exception
    {
        public AutomationException(string message) : base(message)
        {
        }
    }
}
