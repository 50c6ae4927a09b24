/*
 * Keeps one HTTP client logged in to the server and reports each login and disconnect to an
 * IConnectionListener. FirstConnect makes a single attempt, Connect retries on transient errors,
 * and a lost-connection notification clears IsConnected and enters that retry loop. Disconnect and
 * ForceOffline set a flag that the loop checks before each attempt.
 */
using System;
using System.Threading;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Transport;


namespace Pilot.Xps.Connection.Server
{
    internal class ConnectionService : IConnectionService, IConnectionLostListener
    {
        private const int RECONNECT_TIMEOUT = 5000;

        private readonly HttpPilotClient _client;
        private readonly ConnectionCredentials _credentials;
        private readonly IConnectionListener _connectionListener;
        private readonly IConnectionSettings _connectionSettings;
        /// <summary>
        /// Set by Disconnect and ForceOffline; when the Connect loop sees it true, it calls
        /// Disconnect and stops.
        /// </summary>
        private bool _isForceDisconnected;
        readonly object _locker = new object();

        public ConnectionService(HttpPilotClient client, ConnectionCredentials credentials, IConnectionListener connectionListener, IConnectionSettings connectionSettings)
        {
            _client = client;
            _credentials = credentials;
            _connectionListener = connectionListener;
            _connectionSettings = connectionSettings;

            client.SetConnectionLostListener(this);
            IsConnected = false;
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            // Clears any earlier stop request, so a new Connect call retries even after a previous
            // Disconnect.
            _isForceDisconnected = false;
            while (!IsConnected)
            {
                try
                {
                    if (_isForceDisconnected)
                    {
                        Disconnect();
                        break;
                    }

                    ConnectionProcess();
                }
                catch (Exception ex)
                {
                    // Only the four exception types in ReconnectCouldHelp lead to a retry; any
                    // other error leaves the loop and reaches the caller.
                    if (ReconnectCouldHelp(ex))
                    {
                        Thread.Sleep(RECONNECT_TIMEOUT);
                        continue;
                    }

                    throw;
                }
            }
        }

        public void FirstConnect()
        {
            ConnectionProcess();
        }

        public void Disconnect()
        {
            lock (_locker)
            {
                try
                {
                    // Ends a reconnect loop that runs on another thread.
                    _isForceDisconnected = true;
                    _client.Disconnect();
                    // Only reached when the client disconnect succeeded; on failure IsConnected
                    // keeps its value and the listener receives the exception instead.
                    IsConnected = false;
                    _connectionListener.Disconnected();
                }
                catch (Exception e)
                {
                    _connectionListener.Disconnected(e);
                }
            }
        }

        public void ForceOffline()
        {
            // Marks the service offline without touching the client; a running Connect loop then
            // calls Disconnect on its next pass.
            _isForceDisconnected = true;
            IsConnected = false;
        }

        public void ConnectionLost(Exception ex = null)
        {
            lock (_locker)
            {
                IsConnected = false;
            }
            // Each attempt takes the lock in ConnectionProcess; the waits between them don't hold
            // it, so Disconnect is not blocked while the server stays away.
            Connect();
        }

        public static bool ReconnectCouldHelp(Exception ex)
        {
            return ex is TransportException ||
                ex is PilotServerOfflineException ||
                ex is UnauthorizedAccessException ||
                ex is TimeoutException;
        }

        private void ConnectionProcess()
        {
            // The unlocked check avoids the lock when already connected; the repeat inside covers
            // a thread that logged in while this one waited.
            if (IsConnected)
            {
                return;
            }
            
            lock (_locker)
            {
                if (IsConnected)
                {
                    return;
                }

                _client.Connect(false);
                _client.GetAuthenticationApi().Login(_credentials.DatabaseName, _credentials.Username, _credentials.ProtectedPassword, _credentials.UseWindowsAuth, _connectionSettings.LicenseCode);
                IsConnected = true;

                // Raised while still holding the lock, so Disconnect waits until the listener has
                // finished its setup.
                _connectionListener.Connected();
            }
        }

    }
}
