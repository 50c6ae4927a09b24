/*
 * Owns the service's connection to the server and rebuilds the XPS command handler each time a
 * login succeeds. Start creates credentials, a client and a ConnectionService, then makes one
 * connection attempt; ConnectionService calls back Connected, which opens the database, builds
 * storage, loader, backend, signer and certificate storage, and registers an XpsServiceApi as the
 * IXpsServiceApi handler. Disconnected disposes the client.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Server.Api.Contracts;
using Pilot.Xps.BackendImpl;
using Pilot.Xps.Domain;
using Pilot.Xps.Domain.CertificateStorage;
using Pilot.Xps.Domain.Context;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Entities;

namespace Pilot.Xps.Connection.Server
{
    public class XpsServiceContext : IDisposable, IConnectionListener
    {
        private readonly IAppSettings _appSettings;

        private ConnectionCredentials _credentials;
        private HttpPilotClient _client;
        private ConnectionService _connectionService;
        private XpsServiceApi _xpsServiceApi;

        public XpsServiceContext(IAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// Offline both before the first Start and whenever the connection service reports no
        /// login.
        /// </summary>
        public ConnectionState GetConnectionState()
        {
            if (_connectionService == null)
            {
                return ConnectionState.Offline;
            }

            if (!_connectionService.IsConnected)
            {
                return ConnectionState.Offline;
            }

            return ConnectionState.Connected;
        }

        public void Start()
        {
            if (GetConnectionState() == ConnectionState.Connected)
            {
                return;
            }

            // Disposes the client from any earlier Start before replacing it.
            Dispose();

            _credentials = ConnectionCredentials.GetConnectionCredentials(_appSettings.ConnectionSettings.ConnectionParams);

            _client = new HttpPilotClient(_credentials.GetConnectionString(), _credentials.GetConnectionProxy());
            _connectionService = new ConnectionService(_client, _credentials, this, _appSettings.ConnectionSettings);
            // A single attempt: failures propagate out of Start, and later reconnects are driven
            // by ConnectionService after a lost connection.
            _connectionService.FirstConnect();
        }

        public void Stop()
        {
            if (GetConnectionState() != ConnectionState.Connected)
            {
                return;
            }

            // Disconnect reports back through Disconnected, which disposes the client.
            _connectionService.Disconnect();
        }

        public void Connected()
        {
            // Runs on every successful login, reconnects included, so each one builds a new
            // RemoteApi and service graph over the same client.
            var remoteApi = new RemoteApi(_client, XpsServerConstants.XpsServiceName);
            var remoteCommandsApi = remoteApi.GetRemoteCommandsApi();
            var fileArchiveApi = remoteApi.GetFileArchiveApi();
            var serverApi = remoteApi.GetServerApi();
            var messagesApi = remoteApi.GetMessagesApi();
            // The database info it returns feeds the Backend, so this call must come before the
            // backend is created.
            var readerInfo = serverApi.OpenDatabase();

            var fileStorage = new FileStorageProvider(GetFileStorageFolder());
            var fileLoader = new FileLoader(fileArchiveApi);
            var mergeService = new XpsDocumentMergeService(fileLoader);

            var changesetUploader = new ChangesetUploader(fileArchiveApi, fileStorage, null);
            var backend = new Backend(serverApi, readerInfo, messagesApi, changesetUploader);

            var documentSigner = new XpsDocumentSigner(backend, fileLoader, fileStorage);
            var certificateStorage = new CertificateStorage(_appSettings.SigningSettings.ToCertificateStorageSettings());

            _xpsServiceApi = new XpsServiceApi(mergeService, documentSigner, backend, certificateStorage);

            remoteCommandsApi.RegisterCommandHandler<IXpsServiceApi>(_xpsServiceApi);
        }

        public void Disconnected(Exception exception = null)
        {
            Dispose();
        }

        public void Dispose()
        {
            _client?.Dispose();
        }

        private string GetFileStorageFolder()
        {
            // A fixed folder under the machine-wide application data directory, shared by all
            // users.
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExampleVendor"), "Pilot-XPS-Service", "FileStorage");
        }
    }
}
