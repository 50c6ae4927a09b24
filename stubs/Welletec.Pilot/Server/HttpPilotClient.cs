// Stand-in for the document server's client (Welletec.Pilot.Server.Api): connects to the server
// stand-in (stubs/PilotServer) at the address of the connection string over .NET Remoting on TCP,
// loopback only, opens one session per connection and reports a lost server to its listener.
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Welletec.Pilot.Common.Connection;
using Welletec.Pilot.Server.Api.Contracts;

namespace Welletec.Pilot.Server.Api
{
    public interface IConnectionLostListener
    {
        void ConnectionLost(Exception ex = null);
    }

    [Serializable]
    public class PilotServerOfflineException : Exception
    {
        public PilotServerOfflineException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        protected PilotServerOfflineException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class ConnectionCredentials
    {
        private string _serverUrl;

        public string DatabaseName { get; private set; }

        public string Username { get; private set; }

        public string ProtectedPassword { get; private set; }

        public bool UseWindowsAuth { get; private set; }

        /// <summary>Server address and database from ConnectionParams.Server, e.g. http://localhost:5545/bim.</summary>
        public static ConnectionCredentials GetConnectionCredentials(ConnectionParams connectionParams)
        {
            var uri = new Uri(connectionParams.Server);
            return new ConnectionCredentials
            {
                _serverUrl = uri.GetLeftPart(UriPartial.Authority),
                DatabaseName = uri.AbsolutePath.Trim('/'),
                Username = connectionParams.UserName,
                ProtectedPassword = ProtectPassword(ToPlain(connectionParams.Password)),
                UseWindowsAuth = false,
            };
        }

        public string GetConnectionString() => _serverUrl;

        public IWebProxy GetConnectionProxy() => null;

        /// <summary>The form in which a password travels: base64 of its SHA-256.</summary>
        public static string ProtectPassword(string password)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)));
        }

        private static string ToPlain(SecureString secure)
        {
            if (secure == null)
                return string.Empty;
            var bstr = Marshal.SecureStringToBSTR(secure);
            try
            {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }

    /// <summary>What the server stand-in publishes under <see cref="ObjectUri"/>.</summary>
    public interface IPilotServer
    {
        IPilotSession OpenSession(IPilotClientCallback callback);
    }

    /// <summary>One connection's session on the server stand-in.</summary>
    public interface IPilotSession : IAuthenticationApi, IServerApi, IFileArchiveApi, IServerCommandApi, IMessagesApi
    {
        void Ping();

        void Close();
    }

    /// <summary>What the server stand-in calls back on a connection.</summary>
    public interface IPilotClientCallback
    {
        void NotifyCommandRequested(string commandName, Guid requestId, byte[] data);

        void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }

    public static class RemotingSetup
    {
        public const string ObjectUri = "PilotServer";
        private static readonly object Locker = new object();
        private static bool _registered;

        /// <summary>Registers this process's TCP channel once, on loopback; port 0 takes a free port for callbacks.</summary>
        public static void RegisterChannel(int port)
        {
            lock (Locker)
            {
                if (_registered)
                    return;
                IDictionary properties = new Hashtable { ["port"] = port, ["bindTo"] = "127.0.0.1", ["machineName"] = "127.0.0.1" };
                var serverSinks = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
                ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverSinks), false);
                _registered = true;
            }
        }
    }

    public class HttpPilotClient : IDisposable
    {
        private const int HEARTBEAT_PERIOD = 1000;

        private readonly Uri _server;
        private readonly CallbackRelay _relay = new CallbackRelay();
        private IConnectionLostListener _listener;
        private IPilotSession _session;

        public HttpPilotClient(string connectionString, IWebProxy proxy)
        {
            _server = new Uri(connectionString);
        }

        public void SetConnectionLostListener(IConnectionLostListener listener)
        {
            _listener = listener;
        }

        public void Connect(bool useCompression)
        {
            Disconnect();
            RemotingSetup.RegisterChannel(0);
            var host = _server.IsLoopback ? "127.0.0.1" : _server.Host;
            var server = (IPilotServer)Activator.GetObject(typeof(IPilotServer), $"tcp://{host}:{_server.Port}/{RemotingSetup.ObjectUri}");
            try
            {
                _session = server.OpenSession(_relay);
            }
            catch (Exception e) when (e is SocketException || e is RemotingException)
            {
                throw new PilotServerOfflineException($"The server {_server} is offline", e);
            }
            var session = _session;
            new Thread(() => Heartbeat(session)) { IsBackground = true, Name = "Pilot server heartbeat" }.Start();
        }

        public void Disconnect()
        {
            var session = StopSession();
            try
            {
                session?.Close();
            }
            catch (Exception e) when (e is SocketException || e is RemotingException)
            {
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        public IAuthenticationApi GetAuthenticationApi() => Session;

        public IServerApi GetServerApi(IServerCallback callback)
        {
            _relay.ServerCallback = callback;
            return Session;
        }

        public IFileArchiveApi GetFileArchiveApi() => Session;

        /// <summary>The server stand-in sends no messages, so the callback is never called.</summary>
        public IMessagesApi GetMessagesApi(IMessageCallback callback) => Session;

        public IServerCommandApi GetServerCommandApi(IServerCommandCallback callback)
        {
            _relay.CommandCallback = callback;
            return Session;
        }

        private IPilotSession Session => _session ?? throw new PilotServerOfflineException("Not connected to " + _server);

        private IPilotSession StopSession()
        {
            lock (_relay)
            {
                var session = _session;
                _session = null;
                return session;
            }
        }

        /// <summary>
        /// Pings the session on a thread of its own until it is closed or replaced; the first failure
        /// is reported to the listener, on this thread.
        /// </summary>
        private void Heartbeat(IPilotSession session)
        {
            while (true)
            {
                Thread.Sleep(HEARTBEAT_PERIOD);
                try
                {
                    lock (_relay)
                    {
                        if (_session != session)
                            return;
                    }
                    session.Ping();
                }
                catch (Exception e)
                {
                    lock (_relay)
                    {
                        if (_session != session)
                            return;
                        _session = null;
                    }
                    try
                    {
                        _listener?.ConnectionLost(new PilotServerOfflineException("Connection to the server is lost", e));
                    }
                    catch (Exception listenerError)
                    {
                        // An error escaping this thread would end the process.
                        Console.Error.WriteLine("Reconnecting failed: " + listenerError.Message);
                    }
                    return;
                }
            }
        }

        /// <summary>Receives the server's calls and hands them to the callbacks of this connection.</summary>
        private class CallbackRelay : MarshalByRefObject, IPilotClientCallback
        {
            public IServerCallback ServerCallback { get; set; }

            public IServerCommandCallback CommandCallback { get; set; }

            public void NotifyCommandRequested(string commandName, Guid requestId, byte[] data)
            {
                CommandCallback?.NotifyCommandRequested(commandName, requestId, data);
            }

            public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
            {
                ServerCallback?.NotifyCommandResult(requestId, data, result);
            }

            public override object InitializeLifetimeService() => null;
        }
    }
}
