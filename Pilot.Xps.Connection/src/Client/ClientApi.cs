/*
 * Opens a client session to the server and exposes server commands through a Repository. Connect
 * replaces any earlier client, logs in, wires a ServerCallback to a new Repository so command
 * results reach the waiting tasks, and then opens the database.
 */
using System;
using Welletec.Pilot.Server.Api;

namespace Pilot.Xps.Connection.Client
{
    public class ClientApi : IConnectionLostListener
    {
        private HttpPilotClient _client;
        private Repository _repository;

        public void Connect(IConnectionSettings connectionSettings)
        {
            if (connectionSettings == null)
            {
                throw new ArgumentNullException(nameof(connectionSettings));
            }

            _client?.Dispose();

            var credentials = ConnectionCredentials.GetConnectionCredentials(connectionSettings.ConnectionParams);

            _client = new HttpPilotClient(credentials.GetConnectionString(), credentials.GetConnectionProxy());
            _client.SetConnectionLostListener(this);
            _client.Connect(false);
            _client.GetAuthenticationApi().Login(credentials.DatabaseName, credentials.Username, credentials.ProtectedPassword, false, connectionSettings.LicenseCode);

            var serverCallback = new ServerCallback();
            var serverApi = _client.GetServerApi(serverCallback);
            _repository = new Repository(serverApi);
            // GetServerApi needs the callback object, but the Repository needs the returned server
            // API, so the listener is attached afterwards; results arriving before this line are
            // dropped.
            serverCallback.SetCallback(_repository);

            serverApi.OpenDatabase();
        }

        public IRepository GetRemoteApi()
        {
            // Null until Connect has reached the Repository creation.
            return _repository;
        }

        public void ConnectionLost(Exception ex = null)
        {
        }
    }
}
