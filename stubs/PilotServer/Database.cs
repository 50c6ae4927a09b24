// Part of the document server stand-in (see Program.cs): the database it serves, loaded from the
// data folder's database.xml and the file bodies beside it, and changed in memory afterwards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Welletec.Pilot.DataClasses;

namespace PilotServer
{
    public class Database
    {
        private readonly object _locker = new object();
        private readonly Dictionary<Guid, DObject> _objects = new Dictionary<Guid, DObject>();
        private readonly Dictionary<Guid, byte[]> _bodies = new Dictionary<Guid, byte[]>();

        public string Name { get; private set; }
        public Guid Id { get; private set; }
        public Dictionary<string, string> Passwords { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<DPerson> People { get; } = new List<DPerson>();
        public List<DOrganisationUnit> Units { get; } = new List<DOrganisationUnit>();
        public DMetadata Metadata { get; } = new DMetadata();

        /// <summary>
        /// Reads folder/database.xml: the database element (name, id) holding user (login, password),
        /// unit (id, kind, title), person (id, login, name, positions), type (id, name; attribute name,
        /// configuration) and object (id, type; attribute name, value; file id, name, body path relative
        /// to the folder; signature id, position, role, signer, task) elements.
        /// </summary>
        public static Database Load(string folder)
        {
            var root = XElement.Load(Path.Combine(folder, "database.xml"));
            var db = new Database { Name = (string)root.Attribute("name"), Id = (Guid)root.Attribute("id") };
            foreach (var user in root.Elements("user"))
                db.Passwords[(string)user.Attribute("login")] = (string)user.Attribute("password");
            db.Units.AddRange(root.Elements("unit").Select(u => new DOrganisationUnit
            {
                Id = (int)u.Attribute("id"),
                Kind = (OrgUnitKind)Enum.Parse(typeof(OrgUnitKind), (string)u.Attribute("kind")),
                Title = (string)u.Attribute("title"),
            }));
            db.People.AddRange(root.Elements("person").Select(p => new DPerson
            {
                Id = (int)p.Attribute("id"),
                Login = (string)p.Attribute("login"),
                DisplayName = (string)p.Attribute("name"),
                Positions = ((string)p.Attribute("positions") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(),
            }));
            db.Metadata.Types.AddRange(root.Elements("type").Select(t => new DType
            {
                Id = (int)t.Attribute("id"),
                Name = (string)t.Attribute("name"),
                Attributes = t.Elements("attribute").Select(a => new DAttribute { Name = (string)a.Attribute("name"), Configuration = (string)a.Attribute("configuration") }).ToList(),
            }));
            foreach (var o in root.Elements("object"))
            {
                var obj = new DObject
                {
                    Id = (Guid)o.Attribute("id"),
                    TypeId = (int)o.Attribute("type"),
                    Attributes = o.Elements("attribute").ToDictionary(a => (string)a.Attribute("name"), a => new DValue(ParseValue((string)a.Attribute("value")))),
                };
                obj.ActualFileSnapshot.Created = ((DateTime?)o.Attribute("created") ?? DateTime.UtcNow).ToUniversalTime();
                foreach (var f in o.Elements("file"))
                {
                    var file = new DFile { Id = (Guid)f.Attribute("id"), Name = (string)f.Attribute("name") };
                    file.Signatures = f.Elements("signature").Select(s => new DSignature
                    {
                        Id = (Guid)s.Attribute("id"),
                        PositionId = (int)s.Attribute("position"),
                        DatabaseId = db.Id,
                        ObjectId = (Guid?)s.Attribute("task") ?? Guid.Empty,
                        Role = (string)s.Attribute("role"),
                        RequestedSigner = (string)s.Attribute("signer"),
                    }).ToList();
                    obj.ActualFileSnapshot.Files.Add(file);
                    db._bodies[file.Id] = File.ReadAllBytes(Path.Combine(folder, (string)f.Attribute("body")));
                }
                db._objects[obj.Id] = obj;
            }
            return db;
        }

        /// <summary>An attribute value that is a Guid (a task's state) is given as a Guid, any other as text.</summary>
        private static object ParseValue(string value) => Guid.TryParse(value, out var id) ? (object)id : value;

        public DObject[] GetObjects(Guid[] ids)
        {
            lock (_locker)
                return ids.Where(_objects.ContainsKey).Select(id => _objects[id]).ToArray();
        }

        public byte[] GetFile(Guid fileId)
        {
            lock (_locker)
                return _bodies.TryGetValue(fileId, out var body) ? body : throw new FileNotFoundException($"No file {fileId} in the archive");
        }

        public void PutFile(Guid fileId, byte[] body)
        {
            lock (_locker)
                _bodies[fileId] = body;
        }

        /// <summary>
        /// Stores each changed object as sent; when its files change, the snapshot it had is kept in
        /// its history and the new one dates from now (UTC).
        /// </summary>
        public void ApplyChange(DChangesetData changeset)
        {
            lock (_locker)
            {
                foreach (var change in changeset.Changes)
                {
                    if (!_objects.ContainsKey(change.New.Id))
                        throw new InvalidOperationException($"Object {change.New.Id} not found");
                    var missing = change.New.ActualFileSnapshot.Files.FirstOrDefault(f => !_bodies.ContainsKey(f.Id));
                    if (missing != null)
                        throw new InvalidOperationException($"The body of file '{missing.Name}' was not sent");
                }
                foreach (var change in changeset.Changes)
                {
                    var stored = _objects[change.New.Id];
                    var updated = change.New;
                    updated.PreviousFileSnapshots = stored.PreviousFileSnapshots;
                    var oldIds = stored.ActualFileSnapshot.Files.Select(f => f.Id);
                    if (!oldIds.SequenceEqual(updated.ActualFileSnapshot.Files.Select(f => f.Id)))
                    {
                        updated.PreviousFileSnapshots.Add(stored.ActualFileSnapshot);
                        updated.ActualFileSnapshot.Created = DateTime.UtcNow;
                    }
                    _objects[updated.Id] = updated;
                }
            }
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "database '{0}': {1} people, {2} types, {3} objects, {4} files", Name, People.Count, Metadata.Types.Count, _objects.Count, _bodies.Count);
    }
}
