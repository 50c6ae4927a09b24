// Stand-in for the server's data classes (Welletec.Pilot.DataClasses): objects with attributes and
// file snapshots, files with signature requests, people, organisation units, types and the change and
// notification classes that travel between the server and its clients. All are serializable, as they
// cross the connection by value.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welletec.Pilot.DataClasses
{
    public interface INObject
    {
        Guid Id { get; }

        int TypeId { get; }

        IDictionary<string, DValue> Attributes { get; }

        INFilesSnapshot ActualFileSnapshot { get; }

        /// <summary>The snapshots that the actual one replaced, oldest first.</summary>
        IReadOnlyList<INFilesSnapshot> PreviousFileSnapshots { get; }
    }

    public interface INFilesSnapshot
    {
        DateTime Created { get; }

        IReadOnlyList<INFile> Files { get; }
    }

    public interface INFile
    {
        Guid Id { get; }

        string Name { get; }

        IReadOnlyList<INSignature> Signatures { get; }
    }

    /// <summary>A signature request of a file: who is to sign it, and the sign once given.</summary>
    public interface INSignature
    {
        Guid Id { get; }

        int PositionId { get; }

        Guid DatabaseId { get; }

        /// <summary>The task the request belongs to; Guid.Empty when none.</summary>
        Guid ObjectId { get; }

        string RequestedSigner { get; }

        string Role { get; }

        string Sign { get; }
    }

    public interface INPerson
    {
        int Id { get; }

        string Login { get; }

        string DisplayName { get; }

        IReadOnlyList<int> Positions { get; }
    }

    public enum OrgUnitKind
    {
        Department,
        Position,
        Person
    }

    public interface INOrganisationUnit
    {
        int Id { get; }

        OrgUnitKind Kind { get; }

        string Title { get; }
    }

    public interface INType
    {
        int Id { get; }

        string Name { get; }

        IReadOnlyList<INAttribute> Attributes { get; }
    }

    public interface INAttribute
    {
        string Name { get; }

        string Configuration { get; }
    }

    public static class SystemStates
    {
        public static readonly Guid NONE_STATE_ID = new Guid("00000000-0000-0000-0000-000000000001");
        public static readonly Guid TASK_REVOKED_STATE_ID = new Guid("00000000-0000-0000-0000-000000000002");
    }

    [Serializable]
    public class DValue
    {
        public DValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public Guid? GuidValue => Value as Guid?;
    }

    [Serializable]
    public class DSignature : INSignature
    {
        public Guid Id { get; set; }
        public int PositionId { get; set; }
        public Guid DatabaseId { get; set; }
        public Guid ObjectId { get; set; }
        public string RequestedSigner { get; set; }
        public string Role { get; set; }
        public string Sign { get; set; }
    }

    [Serializable]
    public class DFile : INFile
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<DSignature> Signatures { get; set; } = new List<DSignature>();

        IReadOnlyList<INSignature> INFile.Signatures => Signatures;
    }

    [Serializable]
    public class DFilesSnapshot : INFilesSnapshot
    {
        public DateTime Created { get; set; }

        public List<DFile> Files { get; set; } = new List<DFile>();

        IReadOnlyList<INFile> INFilesSnapshot.Files => Files;
    }

    [Serializable]
    public class DObject : INObject
    {
        public Guid Id { get; set; }

        public int TypeId { get; set; }

        public IDictionary<string, DValue> Attributes { get; set; } = new Dictionary<string, DValue>();

        public DFilesSnapshot ActualFileSnapshot { get; set; } = new DFilesSnapshot();

        public List<DFilesSnapshot> PreviousFileSnapshots { get; set; } = new List<DFilesSnapshot>();

        INFilesSnapshot INObject.ActualFileSnapshot => ActualFileSnapshot;

        IReadOnlyList<INFilesSnapshot> INObject.PreviousFileSnapshots => PreviousFileSnapshots;
    }

    [Serializable]
    public class DPerson : INPerson
    {
        public int Id { get; set; }

        public string Login { get; set; }

        public string DisplayName { get; set; }

        public List<int> Positions { get; set; } = new List<int>();

        IReadOnlyList<int> INPerson.Positions => Positions;
    }

    [Serializable]
    public class DOrganisationUnit : INOrganisationUnit
    {
        /// <summary>Stands for a unit that is not found.</summary>
        public static readonly DOrganisationUnit Null = new DOrganisationUnit { Id = -1, Title = string.Empty };

        public int Id { get; set; }

        public OrgUnitKind Kind { get; set; }

        public string Title { get; set; }

        public override bool Equals(object obj) => obj is DOrganisationUnit unit && unit.Id == Id && unit.Kind == Kind && unit.Title == Title;

        public override int GetHashCode() => Id;
    }

    [Serializable]
    public class DAttribute : INAttribute
    {
        public string Name { get; set; }

        public string Configuration { get; set; }
    }

    [Serializable]
    public class DType : INType
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public List<DAttribute> Attributes { get; set; } = new List<DAttribute>();

        IReadOnlyList<INAttribute> INType.Attributes => Attributes;
    }

    [Serializable]
    public class DMetadata
    {
        public List<DType> Types { get; set; } = new List<DType>();
    }

    /// <summary>What OpenDatabase tells a client: the database and the person it works as.</summary>
    [Serializable]
    public class DDatabaseInfo
    {
        public Guid DatabaseId { get; set; }

        public DPerson Person { get; set; }
    }

    /// <summary>A change of one object: its state before and the state to store.</summary>
    [Serializable]
    public class DObjectChange
    {
        public DObject Old { get; set; }

        public DObject New { get; set; }

        /// <summary>Files of New whose bodies are to be sent before the change is applied.</summary>
        public IEnumerable<DFile> NewFiles => New.ActualFileSnapshot.Files.Where(f => Old == null || Old.ActualFileSnapshot.Files.All(o => o.Id != f.Id));
    }

    [Serializable]
    public class DChangesetData
    {
        public List<DObjectChange> Changes { get; set; } = new List<DObjectChange>();
    }

    [Serializable]
    public class DChangeset
    {
    }

    [Serializable]
    public class OrganisationUnitChangeset
    {
    }

    [Serializable]
    public class PersonChangeset
    {
    }

    [Serializable]
    public class DMetadataChangeset
    {
        public long Version { get; set; }
    }

    [Serializable]
    public class DSearchResult
    {
    }

    [Serializable]
    public class DGeometrySearchResult
    {
    }

    [Serializable]
    public class DNotificationChangeset
    {
    }

    [Serializable]
    public class NotifiableDMessage
    {
    }

    [Serializable]
    public class DNotification
    {
    }
}
