// Part of the document server stand-in (see Program.cs): the object it publishes, one session per
// connection with the login check and the data calls, and the relay of server commands between
// connections.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.Transport;

namespace PilotServer
{
    public class Server : MarshalByRefObject, IPilotServer
    {
        private readonly ConcurrentDictionary<string, Session> _handlers = new ConcurrentDictionary<string, Session>();
        private readonly ConcurrentDictionary<Guid, Session> _callers = new ConcurrentDictionary<Guid, Session>();

        public Server(Database database)
        {
            Database = database;
        }

        public Database Database { get; }

        public IPilotSession OpenSession(IPilotClientCallback callback) => new Session(this, callback);

        public override object InitializeLifetimeService() => null;

        public void RegisterHandler(string commandName, Session session)
        {
            _handlers[commandName] = session;
            Log($"{session.UserName} handles '{commandName}'");
        }

        public void RemoveHandlers(Session session)
        {
            foreach (var registration in _handlers.Where(h => h.Value == session).ToList())
                _handlers.TryRemove(registration.Key, out _);
        }

        /// <summary>Hands the request to the registered handler; its result comes back through Publish.</summary>
        public void Invoke(Session caller, string commandName, Guid requestId, byte[] data)
        {
            if (!_handlers.TryGetValue(commandName, out var handler))
                throw new InvalidOperationException($"No handler is registered for the server command '{commandName}'");

            _callers[requestId] = caller;
            Task.Run(() =>
            {
                try
                {
                    handler.Callback.NotifyCommandRequested(commandName, requestId, data);
                }
                catch (Exception e)
                {
                    // The handler's connection is gone: the caller gets the error instead of waiting.
                    RemoveHandlers(handler);
                    var error = new InvalidOperationException($"The handler of the server command '{commandName}' is not reachable", e);
                    Publish(requestId, Unmarshaller<object>.WriteException(error), ServerCommandResult.Exception);
                }
            });
        }

        public void Publish(Guid requestId, byte[] data, ServerCommandResult result)
        {
            if (_callers.TryRemove(requestId, out var caller))
                Task.Run(() => caller.Callback.NotifyCommandResult(requestId, data, result));
        }

        public static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
    }

    public class Session : MarshalByRefObject, IPilotSession
    {
        private readonly Server _server;

        public Session(Server server, IPilotClientCallback callback)
        {
            _server = server;
            Callback = callback;
        }

        public IPilotClientCallback Callback { get; }

        public string UserName { get; private set; }

        /// <summary>The licence code the client logged in with; recorded only, nothing depends on it.</summary>
        public int LicenseCode { get; private set; }

        private Database Db => UserName != null ? _server.Database : throw new UnauthorizedAccessException("Not logged in");

        public override object InitializeLifetimeService() => null;

        public void Login(string databaseName, string userName, string protectedPassword, bool useWindowsAuth, int licenseCode)
        {
            var database = _server.Database;
            if (!string.Equals(databaseName, database.Name, StringComparison.OrdinalIgnoreCase))
                throw new AuthenticationException($"Database '{databaseName}' not found");
            if (userName == null || !database.Passwords.TryGetValue(userName, out var password) || ConnectionCredentials.ProtectPassword(password) != protectedPassword)
            {
                Server.Log($"Login refused for '{userName}'");
                throw new AuthenticationException("Wrong user name or password");
            }
            UserName = userName;
            LicenseCode = licenseCode;
            Server.Log($"{userName} logged in to '{database.Name}' (licence code {licenseCode})");
        }

        public void Ping()
        {
        }

        public void Close()
        {
            _server.RemoveHandlers(this);
            if (UserName != null)
                Server.Log($"{UserName} disconnected");
        }

        public DDatabaseInfo OpenDatabase() => new DDatabaseInfo
        {
            DatabaseId = Db.Id,
            Person = Db.People.FirstOrDefault(p => string.Equals(p.Login, UserName, StringComparison.OrdinalIgnoreCase)),
        };

        public DObject[] GetObjects(Guid[] ids) => Db.GetObjects(ids);

        public DPerson[] GetPeople() => Db.People.ToArray();

        public DOrganisationUnit[] GetOrganisationUnits() => Db.Units.ToArray();

        public DMetadata GetMetadata() => Db.Metadata;

        public void ApplyChange(DChangesetData change)
        {
            Db.ApplyChange(change);
            Server.Log($"{UserName} changed {change.Changes.Count} object(s)");
        }

        public byte[] GetFile(Guid fileId) => Db.GetFile(fileId);

        public void PutFile(Guid fileId, byte[] body) => Db.PutFile(fileId, body);

        public void RegisterCommandHandler(string commandName)
        {
            var _ = Db;
            _server.RegisterHandler(commandName, this);
        }

        public void InvokeCommand(string commandName, Guid requestId, byte[] data)
        {
            var _ = Db;
            _server.Invoke(this, commandName, requestId, data);
        }

        public void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            var _ = Db;
            _server.Publish(requestId, data, result);
        }
    }
}
