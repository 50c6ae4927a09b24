/*
 * Receives server notifications for a client session and forwards only command results to the
 * listener set by SetCallback; every other notification is ignored.
 */
using System;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.DataClasses;

namespace Pilot.Xps.Connection.Client
{
    internal class ServerCallback : IServerCallback
    {
        /// <summary>
        /// Null until SetCallback runs; ClientApi obtains the server API before setting it.
        /// </summary>
        private ICallbackListener _listener;

        public void SetCallback(ICallbackListener listener)
        {
            _listener = listener;
        }

        public void NotifyChangeset(DChangeset changeset)
        {
        }

        public void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset)
        {
        }

        public void NotifyPersonChangeset(PersonChangeset changeset)
        {
        }

        public void NotifyDMetadataChangeset(DMetadataChangeset changeset)
        {
        }

        public void NotifySearchResult(DSearchResult searchResult)
        {
        }

        public void NotifyGeometrySearchResult(DGeometrySearchResult searchResult)
        {
        }

        public void NotifyDNotificationChangeset(DNotificationChangeset changeset)
        {
        }

        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
            // A result delivered while no listener is set is dropped, so no waiting task is
            // completed by it.
            _listener?.UpdateCommandResult(requestId, data, result);
        }
    }
}
