/*
 * Lookups go to the server on every call: database id and current person come from the
 * DDatabaseInfo given at construction, while objects, types, people and organisation units are
 * fetched through IServerApi and filtered in memory. Apply sends the new file bodies through
 * ChangesetUploader first and only then asks the server to apply the change, so the bodies are
 * already in the archive when the change arrives.
 */
using System;
using System.Linq;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api.Contracts;
using Pilot.Xps.Domain;

namespace Pilot.Xps.BackendImpl
{
    /// <summary>
    /// The XPS service's backend: looks objects, types, people and units up on the server, and applies
    /// changes after their new file bodies are sent.
    /// </summary>
    public class Backend : IBackend
    {
        private readonly IServerApi _serverApi;
        private readonly DDatabaseInfo _databaseInfo;
        private readonly IMessagesApi _messagesApi;
        private readonly ChangesetUploader _changesetUploader;

        public Backend(IServerApi serverApi, DDatabaseInfo databaseInfo, IMessagesApi messagesApi, ChangesetUploader changesetUploader)
        {
            _serverApi = serverApi;
            _databaseInfo = databaseInfo;
            _messagesApi = messagesApi;
            _changesetUploader = changesetUploader;
        }

        public Guid GetDatabaseId() => _databaseInfo.DatabaseId;

        public INPerson CurrentPerson() => _databaseInfo.Person;

        /// <summary>
        /// Null when the server returns no object for the id.
        /// </summary>
        public INObject GetObject(Guid id) => _serverApi.GetObjects(new[] { id }).FirstOrDefault();

        /// <summary>
        /// Fetches all metadata on each call and searches its types; null when no type has that id.
        /// </summary>
        public INType GetType(int id) => _serverApi.GetMetadata().Types.FirstOrDefault(t => t.Id == id);

        public INPerson GetPerson(int id) => _serverApi.GetPeople().FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// The first person, in the server's order, whose positions include the id; null when
        /// nobody holds it.
        /// </summary>
        public INPerson GetMainPersonOnPosition(int positionId) => _serverApi.GetPeople().FirstOrDefault(p => p.Positions.Contains(positionId));

        /// <summary>
        /// Falls back to DOrganisationUnit.Null instead of null for an unknown id.
        /// </summary>
        public INOrganisationUnit GetOrganisationUnit(int id) => _serverApi.GetOrganisationUnits().FirstOrDefault(u => u.Id == id) ?? DOrganisationUnit.Null;

        public void Apply(DChangesetData change)
        {
            // If an upload throws, the change is never applied; files already sent have been
            // deleted from local storage by then.
            _changesetUploader.Upload(change);
            _serverApi.ApplyChange(change);
        }
    }
}
