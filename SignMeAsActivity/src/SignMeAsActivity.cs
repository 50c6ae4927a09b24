/*
 * Signs documents with a certificate picked from the current user's store when an automation event
 * runs. RunAsync first checks that the initiating person holds the executor position, if the
 * source object names one. It then keeps the event's documents that have a file with a signature
 * request for that person's main position. Each kept document is passed to the injected signer
 * with a certificate chosen by SelectCertificate, which may ask the user to pick one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Automation;

namespace SignMeAsActivity
{
    [Export(typeof(IAutomationActivity))]
    public class SignMeAsActivity : AutomationActivity
    {
        private readonly IXpsDigitalSigner _digitalSigner;

        /// <summary>
        /// MEF supplies the signer because the class is exported as IAutomationActivity.
        /// </summary>
        [ImportingConstructor]
        public SignMeAsActivity(IXpsDigitalSigner digitalSigner)
        {
            _digitalSigner = digitalSigner;
        }
        
        public override string Name => "SignMeAsActivity";

        public override async Task RunAsync(IObjectModifier modifier, IAutomationBackend backend,
            IAutomationEventContext context, TriggerType triggerType)
        {
            var rootObject = backend.GetObject(context.Source.Id);
            var person = context.InitiatingPerson;
            object executorValue;
            // An executor attribute that is absent, or is not an int array, skips the check, so
            // anyone may sign.
            if (rootObject.Attributes.TryGetValue("executor", out executorValue))
            {
                var attributeExecutor = executorValue as int[];
                if (attributeExecutor != null)
                {
                    // Only the first position in the array counts, and an empty array gives 0.
                    var executor = attributeExecutor.FirstOrDefault();
                    if (person.Positions.FirstOrDefault(p => p.Position == executor) == null)
                        return;
                }
            }
    
            // With no documents the run is cancelled instead of finishing as a no-op.
            var documents = context.GetObjectsToExecute(backend, this).ToList();
            if (!documents.Any())
                throw new AutomationCanceledException();
            // Documents with no signature request for the initiator's main position are skipped,
            // even if other positions they hold were requested.
            var objectsToSign = documents.Where(a => a.ActualFileSnapshot.Files.Any(f => f.Signatures.Any(s => s.PositionId == context.InitiatingPerson.MainPosition.Position)));
           
            foreach (var dataObject in objectsToSign)
            {
                   // A certificate is selected again for every document, so with several
                   // candidates the dialog appears once per document.
                   await _digitalSigner.SignDocumentWithCertificateAsync(dataObject, person.Positions.Select(p => p.Position),
                SelectCertificate(), modifier);
            }
        }

        private static X509Certificate2Collection GetCertificatesCollection()
        {
            // This constructor opens the current user's personal ("My") store.
            var store = new X509Store(StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            var certCollection = store.Certificates;
            store.Close();
            // Passing true keeps only certificates that also pass chain validation.
            certCollection = certCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            certCollection = certCollection.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false);
            var signingCertificates = new X509Certificate2Collection();
            // Without a private key a certificate cannot sign, so it is dropped.
            foreach (var certificate in certCollection.Cast<X509Certificate2>().Where(certificate => certificate.HasPrivateKey))
            {
                signingCertificates.Add(certificate);
            }
            return signingCertificates;
        }
        
        private X509Certificate2 SelectCertificate()
        {
            var certCollection = GetCertificatesCollection();
            if (certCollection.Count == 0)
                throw new AutomationException(
                    "Certificates for signing are not found or do not meet signing criteria");
            if (certCollection.Count == 1)
                return certCollection[0];
            const string selectCertMessage = "You need to choose the certificate for signing";
            certCollection = X509Certificate2UI.SelectFromCollection(
                certCollection,
                "Select certificate",
                selectCertMessage, 
                X509SelectionFlag.SingleSelection);
            // An empty result means the user closed the dialog without choosing.
            if (certCollection.Count == 0)
                throw new AutomationException(selectCertMessage);
            return certCollection[0];
        }
        
        }
}
