using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Automation;

namespace SignMeHost
{
    /// <summary>
    /// Example host for the automation plug-in (SignMeAsActivity): does the automation host's part. It composes the
    /// activity through MEF with a signer that reports each request, builds the event from its
    /// arguments and runs the activity once.
    /// Usage: SignMeHost.exe positions=5,6 [main=5] [executor=5] [doc=5,7 ...]
    ///   positions: the initiating person's positions (the first is the main one unless main= is given)
    ///   executor:  the source object's "executor" attribute
    ///   doc:       one document to execute, with signature requests for these positions
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var values = args.Select(a => a.Split(new[] { '=' }, 2)).ToLookup(p => p[0], p => p.Length > 1 ? p[1] : "");
            var positions = Ints(values["positions"].FirstOrDefault());
            var main = values["main"].Any() ? int.Parse(values["main"].First()) : positions.FirstOrDefault();

            var source = new DataObject(Guid.NewGuid(), new int[0]);
            if (values["executor"].Any())
                source.Attributes["executor"] = Ints(values["executor"].First());
            var documents = values["doc"].Select(d => new DataObject(Guid.NewGuid(), Ints(d))).ToList();
            var context = new EventContext(source, new Person(positions, main), documents);

            var signer = new ReportingSigner();
            var activity = Compose(signer);
            Console.WriteLine($"Running {activity.Name}: {documents.Count} document(s) to execute");
            try
            {
                activity.RunAsync(new ObjectModifier(), new AutomationBackend(source), context, TriggerType.Manual).GetAwaiter().GetResult();
                Console.WriteLine($"Run finished, {signer.Requests.Count} document(s) passed to the signer");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Run ended with {e.GetType().Name}: {e.Message}");
            }
        }

        private static int[] Ints(string text) =>
            string.IsNullOrEmpty(text) ? new int[0] : text.Split(',').Select(int.Parse).ToArray();

        /// <summary>Composes the activities of the plug-in, handing in the host's signer.</summary>
        public static IAutomationActivity Compose(IXpsDigitalSigner signer)
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(SignMeAsActivity.SignMeAsActivity).Assembly));
            container.ComposeExportedValue(signer);
            return container.GetExportedValues<IAutomationActivity>().Single();
        }
    }

    /// <summary>The host's signer: reports each request it gets instead of signing the XPS.</summary>
    public class ReportingSigner : IXpsDigitalSigner
    {
        public List<IDataObject> Requests { get; } = new List<IDataObject>();

        public Task SignDocumentWithCertificateAsync(IDataObject document, IEnumerable<int> positions, X509Certificate2 certificate, IObjectModifier modifier)
        {
            Requests.Add(document);
            Console.WriteLine($"Sign document {document.Id} for positions {string.Join(",", positions)} with certificate {certificate.Subject}");
            return Task.CompletedTask;
        }
    }

    public class DataObject : IDataObject, IFilesSnapshot, IFile
    {
        /// <summary>A document with one file that holds signature requests for the given positions.</summary>
        public DataObject(Guid id, IEnumerable<int> requestedPositions)
        {
            Id = id;
            Signatures = requestedPositions.Select(p => (IFileSignature)new FileSignature(p)).ToList();
        }

        public Guid Id { get; }

        public Dictionary<string, object> Attributes { get; } = new Dictionary<string, object>();

        IReadOnlyDictionary<string, object> IDataObject.Attributes => Attributes;

        public IFilesSnapshot ActualFileSnapshot => this;

        public IReadOnlyList<IFile> Files => new IFile[] { this };

        public IReadOnlyList<IFileSignature> Signatures { get; }
    }

    public class FileSignature : IFileSignature, IPosition
    {
        public FileSignature(int position)
        {
            PositionId = position;
        }

        public int PositionId { get; }

        public int Position => PositionId;
    }

    public class Person : IPerson
    {
        public Person(IEnumerable<int> positions, int mainPosition)
        {
            Positions = positions.Select(p => (IPosition)new FileSignature(p)).ToList();
            MainPosition = new FileSignature(mainPosition);
        }

        public IReadOnlyList<IPosition> Positions { get; }

        public IPosition MainPosition { get; }
    }

    public class EventContext : IAutomationEventContext
    {
        private readonly IEnumerable<IDataObject> _objectsToExecute;

        public EventContext(IDataObject source, IPerson initiatingPerson, IEnumerable<IDataObject> objectsToExecute)
        {
            Source = source;
            InitiatingPerson = initiatingPerson;
            _objectsToExecute = objectsToExecute;
        }

        public IDataObject Source { get; }

        public IPerson InitiatingPerson { get; }

        public IEnumerable<IDataObject> GetObjectsToExecute(IAutomationBackend backend, AutomationActivity activity) => _objectsToExecute;
    }

    public class AutomationBackend : IAutomationBackend
    {
        private readonly IDataObject _source;

        public AutomationBackend(IDataObject source)
        {
            _source = source;
        }

        public IDataObject GetObject(Guid id) => id == _source.Id ? _source : null;
    }

    public class ObjectModifier : IObjectModifier
    {
    }
}
