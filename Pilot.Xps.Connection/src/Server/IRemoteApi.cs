/*
 * Groups the server-side APIs obtained from one client, plus a listener for object changesets and
 * metadata version changes that RemoteApi forwards.
 */
using Welletec.Pilot.Server.Api.Contracts;


namespace Pilot.Xps.Connection.Server
{
    internal interface IRemoteApi
    {
        IServerApi GetServerApi();

        IFileArchiveApi GetFileArchiveApi();

        IRemoteCommandsApi GetRemoteCommandsApi();

        IMessagesApi GetMessagesApi();
    }

    internal interface IRemoteApiListener
    {
        void NotifyMetadataChanged(long version);

        void NotifyChangeSet(Welletec.Pilot.DataClasses.DChangeset changeSet);
    }
}
