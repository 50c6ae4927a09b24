// Stand-in for the object modifier library (Welletec.Pilot.DataModifier): what a backend must answer
// for it, and a modifier that edits an object's files and applies the change through that backend.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.DataModifier
{
    public interface IModifierBackend
    {
        Guid GetDatabaseId();

        INOrganisationUnit GetOrganisationUnit(int id);

        INPerson CurrentPerson();

        INPerson GetMainPersonOnPosition(int positionId);

        INObject GetObject(Guid id);

        INType GetType(int id);

        /// <summary>Sends the bodies of the change's new files, then stores the change.</summary>
        void Apply(DChangesetData change);
    }

    /// <summary>A file to add: its name and its body.</summary>
    public interface IDocumentInfo
    {
        string Name { get; }

        Stream OpenRead();
    }

    public class DocumentInfo : IDocumentInfo
    {
        private readonly byte[] _body;

        public DocumentInfo(string name, byte[] body)
        {
            Name = name;
            _body = body;
        }

        public string Name { get; }

        public Stream OpenRead() => new MemoryStream(_body, false);
    }

    /// <summary>Keeps the bodies of new files until they are sent.</summary>
    public interface IFileStorageProvider
    {
        void Put(Guid fileId, Stream body);

        Stream Open(Guid fileId);

        void Delete(Guid fileId);
    }

    public interface IObjectChangeBuilder
    {
        DObjectChange Change { get; }

        void DeleteFile(Guid fileId);

        INFile AddFile(IDocumentInfo document, IFileStorageProvider fileStorageProvider);
    }

    /// <summary>Collects object changes and applies them together.</summary>
    public class Modifier
    {
        private readonly IModifierBackend _backend;
        private readonly DChangesetData _changeset = new DChangesetData();

        public Modifier(IModifierBackend backend)
        {
            _backend = backend;
        }

        public IObjectChangeBuilder Edit(INObject obj)
        {
            var change = new DObjectChange { Old = Copy(obj), New = Copy(obj) };
            _changeset.Changes.Add(change);
            return new ObjectChangeBuilder(change);
        }

        public void Apply()
        {
            _backend.Apply(_changeset);
        }

        private static DObject Copy(INObject obj) => new DObject
        {
            Id = obj.Id,
            TypeId = obj.TypeId,
            Attributes = new Dictionary<string, DValue>(obj.Attributes),
            ActualFileSnapshot = Copy(obj.ActualFileSnapshot),
            PreviousFileSnapshots = obj.PreviousFileSnapshots.Select(Copy).ToList(),
        };

        private static DFilesSnapshot Copy(INFilesSnapshot snapshot) => new DFilesSnapshot
        {
            Created = snapshot.Created,
            Files = snapshot.Files.Select(f => new DFile
            {
                Id = f.Id,
                Name = f.Name,
                Signatures = f.Signatures.Select(s => new DSignature
                {
                    Id = s.Id, PositionId = s.PositionId, DatabaseId = s.DatabaseId, ObjectId = s.ObjectId,
                    RequestedSigner = s.RequestedSigner, Role = s.Role, Sign = s.Sign
                }).ToList()
            }).ToList()
        };

        private class ObjectChangeBuilder : IObjectChangeBuilder
        {
            public ObjectChangeBuilder(DObjectChange change)
            {
                Change = change;
            }

            public DObjectChange Change { get; }

            public void DeleteFile(Guid fileId)
            {
                Change.New.ActualFileSnapshot.Files.RemoveAll(f => f.Id == fileId);
            }

            public INFile AddFile(IDocumentInfo document, IFileStorageProvider fileStorageProvider)
            {
                var file = new DFile { Id = Guid.NewGuid(), Name = document.Name };
                using (var body = document.OpenRead())
                    fileStorageProvider.Put(file.Id, body);
                Change.New.ActualFileSnapshot.Files.Add(file);
                return file;
            }
        }
    }
}
