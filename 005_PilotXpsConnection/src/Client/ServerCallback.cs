using System;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.DataClasses;

namespace Pilot.Xps.Connection.Client
{
    internal class ServerCallback : IServerCallback
    {
        private ICallbackListener _listener;

        public void SetCallback(ICallbackListener listener)
        {
            _listener = listener;
        }

        public void NotifyChangeset(DChangeset changeset)
        {
            var repository = _listener;
        }

        public void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset)
        {
            var repository = _listener;
        }

        public void NotifyPersonChangeset(PersonChangeset changeset)
        {
            var repository = _listener;
        }

        public void NotifyDMetadataChangeset(DMetadataChangeset changeset)
        {
            var repository = _listener;
        }

        public void NotifySearchResult(DSearchResult searchResult)
        {
            var repository = _listener;
        }

        public void NotifyGeometrySearchResult(DGeometrySearchResult searchResult)
        {
            var repository = _listener;
        }

        public void NotifyDNotificationChangeset(DNotificationChangeset changeset)
        {
			var repository = _listener;
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            var repository = _listener;
            repository?.UpdateCommandResult(requestId, data, result);
        }
    }
}
