/*
 * Builds the server, file archive, message and command APIs from one client and receives the
 * server's notifications for them. It passes itself as the callback when requesting the server and
 * message APIs, and forwards only object changesets and nonzero metadata versions to an optional
 * IRemoteApiListener; the other notifications are ignored here.
 */
using System;
using System.Collections.Concurrent;
using Welletec.Pilot.Server.Api;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.DataClasses;

namespace Pilot.Xps.Connection.Server
{
    internal class RemoteApi : IRemoteApi, IServerCallback, IMessageCallback
    {
        private readonly IServerApi _serverApi;
        private readonly IRemoteCommandsApi _remoteCommandsApi;
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly IMessagesApi _messageApi;
        /// <summary>
        /// Stays null until SetRemoteApiListener is called; the forwarding methods check it on each
        /// notification.
        /// </summary>
        private IRemoteApiListener _remoteApiListener;

        public RemoteApi(HttpPilotClient client, string commandProcessorName)
        {
            _serverApi = client.GetServerApi(this);
            _fileArchiveApi = client.GetFileArchiveApi();
            _messageApi = client.GetMessagesApi(this);
            // The method group is passed as a factory so RemoteCommandsApi can hand itself to
            // GetServerCommandApi as the command callback.
            _remoteCommandsApi = new RemoteCommandsApi(client.GetServerCommandApi, commandProcessorName);
        }

        public void SetRemoteApiListener(IRemoteApiListener listener)
        {
            _remoteApiListener = listener;
        }

        public IServerApi GetServerApi()
        {
            return _serverApi;
        }

        public IFileArchiveApi GetFileArchiveApi()
        {
            return _fileArchiveApi;
        }

        public IRemoteCommandsApi GetRemoteCommandsApi()
        {
            return _remoteCommandsApi;
        }

        public IMessagesApi GetMessagesApi()
        {
            return _messageApi;
        }

        public void NotifyChangeset(DChangeset changeset)
        {
            // Null changesets are dropped, as are notifications that arrive before a listener is
            // set.
            if (_remoteApiListener == null || changeset == null)
            {
                return;
            }

            _remoteApiListener.NotifyChangeSet(changeset);
        }

        public void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset)
        {
        }

        public void NotifyPersonChangeset(PersonChangeset changeset)
        {
        }

        public void NotifyDMetadataChangeset(DMetadataChangeset changeset)
        {
            // A changeset with version 0 is not forwarded, so NotifyMetadataChanged never receives
            // 0.
            if (_remoteApiListener == null || changeset == null || changeset.Version == 0)
            {
                return;
            }

            _remoteApiListener.NotifyMetadataChanged(changeset.Version);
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

        /// <summary>
        /// Command results are ignored on this callback; incoming command requests reach
        /// RemoteCommandsApi instead.
        /// </summary>
        public void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result)
        {
        }

        public void NotifyMessageCreated(NotifiableDMessage message)
        {
        }

        public void NotifyTypingMessage(Guid chatId, int personId)
        {
        }

        public void CreateNotification(DNotification notification)
        {
        }
    }
}
