/*
 * Composes the SignMe automation activity over a ReportingSigner that records requests, then runs
 * it manually. The source object may carry an "executor" attribute, and the person holds positions
 * 5 and 6, with 5 passed as the main one. The documents are given position arrays, and the tests
 * check when signing is requested, skipped, canceled or failed.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SignMeHost;
using Welletec.Pilot.SDK;
using Welletec.Pilot.SDK.Automation;
using Xunit;

namespace Tests
{
    public class SignMeAsActivityTests
    {
        private readonly ReportingSigner _signer = new ReportingSigner();
        private readonly IAutomationActivity _activity;

        public SignMeAsActivityTests()
        {
            _activity = Program.Compose(_signer);
        }

        /// <summary>
        /// The executor attribute is set only when one is given; null leaves the source without it.
        /// </summary>
        private Task Run(int[] executor, params DataObject[] documents)
        {
            var source = new DataObject(Guid.NewGuid(), new int[0]);
            if (executor != null)
                source.Attributes["executor"] = executor;
            var context = new EventContext(source, new Person(new[] { 5, 6 }, 5), documents);
            return _activity.RunAsync(new ObjectModifier(), new AutomationBackend(source), context, TriggerType.Manual);
        }

        [Fact]
        public async Task An_executor_the_person_does_not_hold_ends_the_run_and_one_held_goes_on()
        {
            // With executor [7, 5] the run ends quietly, and the signer gets no request even
            // though the document lists position 5.
            await Run(new[] { 7, 5 }, new DataObject(Guid.NewGuid(), new[] { 5 }));
            Assert.Empty(_signer.Requests);

            // Going on with nothing to execute cancels the run.
            await Assert.ThrowsAsync<AutomationCanceledException>(() => Run(new[] { 6 }));
        }

        [Fact]
        public async Task A_request_for_the_main_position_without_a_usable_certificate_fails()
        {
            // The user's store must exist (README); under Mono it holds no private keys.
            using (var store = new X509Store(StoreLocation.CurrentUser))
                store.Open(OpenFlags.ReadWrite);

            // Position 5, the main one, is listed, and without a certificate with a private key
            // the run fails with this message.
            var error = await Assert.ThrowsAsync<AutomationException>(() => Run(null, new DataObject(Guid.NewGuid(), new[] { 5, 9 })));

            Assert.Equal("Certificates for signing are not found or do not meet signing criteria", error.Message);
        }

        [Fact]
        public async Task A_document_with_requests_only_for_other_positions_is_not_signed()
        {
            // Position 6 is the person's but not the main one 5, and 9 is not held at all.
            await Run(null, new DataObject(Guid.NewGuid(), new[] { 6, 9 }));

            Assert.Empty(_signer.Requests);
        }
    }
}
