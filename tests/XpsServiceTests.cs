/*
 * Integration tests of the XPS service and its clients, meeting through a real server process. One
 * TestServer is shared by the whole class as a fixture. xUnit builds a new class instance for each
 * test, so each test starts its own XpsServiceContext as xps_service and stops it in Dispose.
 * Tests log in as demo_user through ClientApi and call the service through a command proxy chosen
 * by processor name. The restart test stops and starts the shared server, so tests after it rely
 * on the service having reconnected. The disconnect test uses a server of its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Authentication;
using System.Threading;
using Pilot.Xps.Connection;
using Pilot.Xps.Connection.Client;
using Pilot.Xps.Connection.Server;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Entities;
using Pilot.Xps.Server;
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Common.DataProtection;
using Welletec.Pilot.Server.Api;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The XPS service and a client meeting through the server stand-in, as the programs join them.
    /// </summary>
    public class XpsServiceTests : IClassFixture<TestServer>, IDisposable
    {
        private readonly TestServer _server;
        private readonly XpsServiceContext _service;

        public XpsServiceTests(TestServer server)
        {
            _server = server;
            // CertificatesMap is given as login=thumbprint text, and it maps only designer, to a
            // thumbprint absent from the store.
            _service = new XpsServiceContext(new ServiceSettings(new NameValueCollection
            {
                ["Server"] = server.Url,
                ["UserName"] = "xps_service",
                ["Password"] = "xps",
                ["LicenseCode"] = "100",
                ["StoreLocation"] = "CurrentUser",
                ["CertificatesMap"] = "designer=00112233445566778899AABBCCDDEEFF00112233",
            }));
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
        }

        private class ClientSettings : IConnectionSettings
        {
            /// <summary>
            /// The same 100 the service gets as LicenseCode.
            /// </summary>
            public int LicenseCode => 100;

            public ConnectionParams ConnectionParams { get; set; }
        }

        /// <summary>
        /// The default password is demo_user's password in database.xml; a wrong one is refused
        /// here, at connect.
        /// </summary>
        private IRepository Connect(string password = "secret")
        {
            var client = new ClientApi();
            client.Connect(new ClientSettings
            {
                ConnectionParams = new ConnectionParams { Server = _server.Url, UserName = "demo_user", Password = SecureStringEx.ConvertToSecureString(password) }
            });
            return client.GetRemoteApi();
        }

        /// <summary>
        /// The proxy is bound to a processor name; a name nothing registered fails on the first
        /// call, with the processor name and the interface name in the message.
        /// </summary>
        private IXpsServiceApi XpsService(string processorName = XpsServerConstants.XpsServiceName) =>
            Connect().GetServerCommandProxy<IXpsServiceApi>(processorName);

        [Fact]
        public void A_call_reaches_the_service_and_its_result_comes_back()
        {
            Assert.Equal(Pilot.Xps.Entities.ConnectionState.Connected, _service.GetConnectionState());

            var bytes = XpsService().GetSignatures(TestServer.DocumentId);

            // The reply is a BinaryFormatter-serialized List<DigitalSignature>; Single also
            // asserts there is exactly one entry.
            var signatures = (List<DigitalSignature>)new BinaryFormatter().Deserialize(new MemoryStream(bytes));
            Assert.Equal(TestServer.StoredSignature, signatures.Single().Data);
        }

        [Fact]
        public void SignDocument_errors_reach_the_caller_with_their_message()
        {
            var xpsService = XpsService();

            // A random document id, a person id of 99 that is not in database.xml, and the third
            // overload each fail with their own message passed through unchanged.
            Assert.Equal("Document not found", Assert.ThrowsAny<Exception>(() => xpsService.SignDocument(Guid.NewGuid(), 1)).Message);
            Assert.Equal("Person not found", Assert.ThrowsAny<Exception>(() => xpsService.SignDocument(TestServer.DocumentId, 99)).Message);
            Assert.Equal("Certificate not found", Assert.ThrowsAny<Exception>(() => xpsService.SignDocument(TestServer.DocumentId, new[] { 2 }, 1)).Message);
        }

        [Fact]
        public void MergeXpsDocument_of_an_unknown_document_gives_null_at_the_caller()
        {
            // For an unknown document the caller gets null rather than an exception.
            Assert.Null(XpsService().MergeXpsDocument(Guid.NewGuid()));
        }

        public interface ISigningCheck
        {
            void Check();
        }

        private class FailingCheck : ISigningCheck
        {
            // SignatureException is not serializable.
            public void Check() => throw new SignatureException("No root certificate", true);
        }

        [Fact]
        public void An_error_that_cant_be_serialized_reaches_the_caller_with_its_message_and_the_handler_stays_registered()
        {
            using (var handlerClient = _server.LoginAsXpsService())
            {
                // The handler is registered under the name "Test" through a separate xps_service
                // client, and it stays registered only while that client is alive.
                new RemoteCommandsApi(handlerClient.GetServerCommandApi, "Test").RegisterCommandHandler<ISigningCheck>(new FailingCheck());

                var check = Connect().GetServerCommandProxy<ISigningCheck>("Test");
                Assert.Equal("No root certificate", Assert.ThrowsAny<Exception>(() => check.Check()).Message);
                // The second identical failure shows the handler is still registered after the
                // first one threw.
                Assert.Equal("No root certificate", Assert.ThrowsAny<Exception>(() => check.Check()).Message);
            }
        }

        [Fact]
        public void A_wrong_password_is_refused_at_connect()
        {
            Assert.Equal("Wrong user name or password", Assert.Throws<AuthenticationException>(() => Connect("wrong")).Message);
        }

        [Fact]
        public void A_command_that_nothing_registered_fails_with_its_name()
        {
            var error = Assert.ThrowsAny<Exception>(() => XpsService("NoSuchService").CheckConnected());

            Assert.Contains("'NoSuchService-IXpsServiceApi'", error.Message);
        }

        [Fact]
        public void After_the_server_restarts_the_service_reconnects_and_serves_again()
        {
            // Restarts the shared server on the same folder and port; nothing here reconnects the
            // service, so it must reconnect on its own.
            _server.Stop();
            _server.Start();

            var watch = Stopwatch.StartNew();
            // Retries every 500 ms; once 30 seconds have passed the filter stops catching, so the
            // last error fails the test.
            while (true)
            {
                try
                {
                    Assert.True(XpsService().CheckConnected());
                    return;
                }
                catch (Exception) when (watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Ignores connection events; the test only reads IsConnected.
        /// </summary>
        private class NoListener : IConnectionListener
        {
            public void Connected()
            {
            }

            public void Disconnected(Exception exception = null)
            {
            }
        }

        [Fact]
        public void Disconnect_while_the_lost_server_stays_away_returns_and_ends_reconnecting()
        {
            // A separate server, so stopping it leaves the shared fixture running.
            using (var server = new TestServer())
            {
                var settings = new ServiceSettings(new NameValueCollection { ["Server"] = server.Url, ["UserName"] = "xps_service", ["Password"] = "xps" });
                var credentials = ConnectionCredentials.GetConnectionCredentials(settings.ConnectionParams);
                var connection = new ConnectionService(new HttpPilotClient(credentials.GetConnectionString(), null), credentials, new NoListener(), settings);
                connection.FirstConnect();

                server.Stop();
                // Waits, with no time limit, until the connection has noticed that the server is
                // gone.
                while (connection.IsConnected)
                    Thread.Sleep(100);
                // Disconnect runs on a background thread, so a hang fails through the Join timeout
                // instead of blocking the run.
                var disconnect = new Thread(connection.Disconnect) { IsBackground = true };
                disconnect.Start();
                Assert.True(disconnect.Join(TimeSpan.FromSeconds(10)));

                // A reconnect attempt comes every 5 seconds: none may follow the disconnect.
                server.Start();
                // Seven seconds is longer than the five-second reconnect interval, so a reconnect
                // left running would have connected by now.
                Thread.Sleep(7000);
                Assert.False(connection.IsConnected);
            }
        }
    }
}
