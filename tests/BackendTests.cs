using System;
using System.IO;
using System.Linq;
using Pilot.Xps.BackendImpl;
using Pilot.Xps.Domain.Context;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Domain.Tools;
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Common.DataProtection;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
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
        private readonly string _storageFolder = Path.Combine(Path.GetTempPath(), "pilot-storage-" + Guid.NewGuid().ToString("N"));

        public BackendTests(TestServer server)
        {
            var credentials = ConnectionCredentials.GetConnectionCredentials(new ConnectionParams
            {
                Server = server.Url,
                UserName = "xps_service",
                Password = SecureStringEx.ConvertToSecureString("xps"),
            });
            _client = new HttpPilotClient(credentials.GetConnectionString(), credentials.GetConnectionProxy());
            _client.Connect(false);
            _client.GetAuthenticationApi().Login(credentials.DatabaseName, credentials.Username, credentials.ProtectedPassword, false, 100);

            var serverApi = _client.GetServerApi(null);
            var fileArchiveApi = _client.GetFileArchiveApi();
            _fileStorage = new FileStorageProvider(_storageFolder);
            _fileLoader = new FileLoader(fileArchiveApi);
            _backend = new Backend(serverApi, serverApi.OpenDatabase(), _client.GetMessagesApi(null), new ChangesetUploader(fileArchiveApi, _fileStorage, null));
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        [Fact]
        public void Backend_looks_objects_types_people_and_units_up_on_the_server()
        {
            Assert.Equal(Guid.Parse("5d1f0c2a-8e43-4b7a-9f0e-2b6c1a7d3e10"), _backend.GetDatabaseId());
            Assert.Equal("xps_service", _backend.CurrentPerson().Login);

            var document = _backend.GetObject(TestServer.DocumentId);
            Assert.Equal("BIM-001", document.Attributes["code"].Value);
            Assert.Null(_backend.GetObject(Guid.NewGuid()));
            Assert.Equal("document", _backend.GetType(document.TypeId).Name);

            Assert.Equal(new[] { 2, 3 }, _backend.GetPerson(1).Positions);
            Assert.Null(_backend.GetPerson(99));
            Assert.Equal("Demo User", _backend.GetMainPersonOnPosition(3).DisplayName);
            Assert.Equal("Chief engineer", _backend.GetOrganisationUnit(2).Title);
            Assert.Equal(DOrganisationUnit.Null, _backend.GetOrganisationUnit(99));
        }

        [Fact]
        public void A_replaced_signature_file_is_sent_stored_and_read_back_by_snapshot_date()
        {
            var signer = new XpsDocumentSigner(_backend, _fileLoader, _fileStorage);
            var document = _backend.GetObject(TestServer.DocumentId);
            Assert.Equal(TestServer.StoredSignature, signer.GetSignatures(document).Single().Data);

            // What the signer does with a new signature: the file of its spot is replaced.
            var before = DateTime.UtcNow;
            var newSignature = new byte[] { 9, 8, 7 };
            var fileName = SignatureFiles.GetFileName(TestServer.SpotId);
            var modifier = new Modifier(_backend);
            modifier.Edit(document).AddOrReplaceFile(new DocumentInfo(fileName, new DigitalSignature(newSignature).Serialize().ReadFully()), fileName, _fileStorage);
            modifier.Apply();

            Assert.Empty(Directory.GetFiles(_storageFolder));
            var changed = _backend.GetObject(TestServer.DocumentId);
            Assert.Equal(2, changed.ActualFileSnapshot.Files.Count);
            Assert.Equal(newSignature, signer.GetSignatures(changed).Single().Data);
            Assert.Equal(TestServer.StoredSignature, signer.GetSignatures(changed, before).Single().Data);
            Assert.Empty(signer.GetSignatures(changed, new DateTime(2019, 1, 1)));
        }
    }
}
