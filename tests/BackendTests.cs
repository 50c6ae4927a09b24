/*
 * Runs the XPS backend against a live test server: each test instance logs in as the XPS service
 * and builds a Backend from the server API, its opened database, the messages API and a changeset
 * uploader that stages files in a private temp folder. The TestServer fixture is shared by the
 * class, while xUnit makes a new instance, and so a new login and folder, for each test. The tests
 * check lookups, storing and reading signatures, and the task states behind signature requests.
 */
using System;
using System.IO;
using System.Linq;
using Pilot.Xps.BackendImpl;
using Pilot.Xps.Domain.Context;
using Pilot.Xps.Domain.Signatures;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;
using Xunit;

namespace Tests
{
    public class BackendTests : IClassFixture<TestServer>, IDisposable
    {
        private readonly HttpPilotClient _client;
        private readonly Backend _backend;
        private readonly FileLoader _fileLoader;
        private readonly FileStorageProvider _fileStorage;
        /// <summary>
        /// A new name per instance, so the emptiness check after storing sees only this test's
        /// files.
        /// </summary>
        private readonly string _storageFolder = Path.Combine(Path.GetTempPath(), "pilot-storage-" + Guid.NewGuid().ToString("N"));

        public BackendTests(TestServer server)
        {
            _client = server.LoginAsXpsService();

            var serverApi = _client.GetServerApi(null);
            var fileArchiveApi = _client.GetFileArchiveApi();
            _fileStorage = new FileStorageProvider(_storageFolder);
            _fileLoader = new FileLoader(fileArchiveApi);
            // The uploader uses the same file archive API as the loader and stages its files in
            // _storageFolder.
            _backend = new Backend(serverApi, serverApi.OpenDatabase(), _client.GetMessagesApi(null), new ChangesetUploader(fileArchiveApi, _fileStorage, null));
        }

        public void Dispose()
        {
            // Ends this instance's login; the shared server stays up.
            _client.Dispose();
        }

        [Fact]
        public void Backend_looks_objects_types_people_and_units_up_on_the_server()
        {
            // These literals are expected to match what the TestServer fixture serves.
            Assert.Equal(Guid.Parse("5d1f0c2a-8e43-4b7a-9f0e-2b6c1a7d3e10"), _backend.GetDatabaseId());
            Assert.Equal("xps_service", _backend.CurrentPerson().Login);

            var document = _backend.GetObject(TestServer.DocumentId);
            Assert.Equal("BIM-001", document.Attributes["code"].Value);
            // An unknown object id gives null rather than an exception.
            Assert.Null(_backend.GetObject(Guid.NewGuid()));
            Assert.Equal("document", _backend.GetType(document.TypeId).Name);

            Assert.Equal(new[] { 2, 3 }, _backend.GetPerson(1).Positions);
            Assert.Null(_backend.GetPerson(99));
            Assert.Equal("Demo User", _backend.GetMainPersonOnPosition(3).DisplayName);
            Assert.Equal("Chief engineer", _backend.GetOrganisationUnit(2).Title);
            // An unknown unit gives DOrganisationUnit.Null, not null, so it needs a different
            // check than the unknown person above.
            Assert.Equal(DOrganisationUnit.Null, _backend.GetOrganisationUnit(99));
        }

        [Fact]
        public void A_stored_signature_replaces_its_spot_file_signs_its_request_and_is_read_back_by_snapshot_date()
        {
            var signer = new XpsDocumentSigner(_backend, _fileLoader, _fileStorage);
            var document = _backend.GetObject(TestServer.DocumentId);
            // Before storing, the document carries exactly one signature.
            Assert.Equal(TestServer.StoredSignature, signer.GetSignatures(document).Single().Data);

            // Taken before storing, so a read by this date gets the snapshot as it was before the
            // new one.
            var before = DateTime.UtcNow;
            var newSignature = XpsDomainTests.SignaturePackage("_x0033_f2e1d0c-b9a8-4765-8432-10fedcba9876");
            var otherFileSignature = XpsDomainTests.SignaturePackage(TestServer.OtherFileSpotId.ToString());
            signer.StoreSignatures(document, new[] { newSignature, otherFileSignature });

            // Storing leaves no staged files behind in the temp folder.
            Assert.Empty(Directory.GetFiles(_storageFolder));
            var changed = _backend.GetObject(TestServer.DocumentId);
            Assert.Equal(4, changed.ActualFileSnapshot.Files.Count);
            // OrderBy on id != SpotId puts false first, so SpotId leads whatever order the
            // signatures are read in. Only these two spots come back, so the new signature at
            // SpotId takes the place of the one read earlier.
            Assert.Equal(new[] { TestServer.SpotId, TestServer.OtherFileSpotId }, signer.GetSignatures(changed).Select(s => s.SpotId).OrderBy(id => id != TestServer.SpotId));
            // The requests that the signatures fill are signed, so that they are not offered again.
            var requests = changed.ActualFileSnapshot.Files.SelectMany(f => f.Signatures).ToList();
            // A filled request's Sign holds the signature file name for its spot.
            Assert.Equal(SignatureFiles.GetFileName(TestServer.OtherFileSpotId), requests.Single(r => r.Id == TestServer.OtherFileSpotId).Sign);
            // The started task's request gets no signature, so its Sign stays null.
            Assert.Null(requests.Single(r => r.Id == TestServer.StartedTaskSpotId).Sign);
            Assert.Equal(TestServer.StoredSignature, signer.GetSignatures(changed, before).Single().Data);
            // No snapshot is as old as this date, so nothing is found.
            Assert.Empty(signer.GetSignatures(changed, new DateTime(2019, 1, 1)));
        }

        [Fact]
        public void A_task_state_comes_back_as_the_Guid_that_decides_whether_its_requests_can_be_signed()
        {
            // PilotSignatureProxy.IsRelatedTaskStarted reads it through DValue.GuidValue; the proxy itself
            // implements WPF signatures, which Mono can't load.
            var document = _backend.GetObject(TestServer.DocumentId);
            // Each spot's request points through ObjectId to a task object, whose "state"
            // attribute is read as a Guid.
            var states = new[] { TestServer.StartedTaskSpotId, TestServer.RevokedTaskSpotId, TestServer.NotStartedTaskSpotId }
                .Select(spot => document.ActualFileSnapshot.Files.SelectMany(f => f.Signatures).Single(r => r.Id == spot).ObjectId)
                .Select(task => _backend.GetObject(task).Attributes["state"].GuidValue);

            // Expected in the order of the spots above: started, revoked, not started.
            Assert.Equal(new Guid?[] { Guid.Parse("e1000000-0000-4000-8000-000000000001"), SystemStates.TASK_REVOKED_STATE_ID, SystemStates.NONE_STATE_ID }, states);
        }
    }
}
