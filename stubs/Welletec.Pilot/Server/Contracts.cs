// Stand-in for the document server's client contracts (Welletec.Pilot.Server.Api.Contracts): the
// server's APIs as a client sees them and the callbacks it calls back on. Called members only, plus
// what the XPS service's backend needs.
using System;
using Welletec.Pilot.DataClasses;

namespace Welletec.Pilot.Server.Api.Contracts
{
    public enum ServerCommandResult : byte
    {
        Ok = 0,
        Exception = 1
    }

    public interface IAuthenticationApi
    {
        void Login(string databaseName, string userName, string protectedPassword, bool useWindowsAuth, int licenseCode);
    }

    public interface IServerApi
    {
        DDatabaseInfo OpenDatabase();

        DObject[] GetObjects(Guid[] ids);

        DPerson[] GetPeople();

        DOrganisationUnit[] GetOrganisationUnits();

        DMetadata GetMetadata();

        /// <summary>Stores the changed objects; the bodies of their new files must be in the archive first.</summary>
        void ApplyChange(DChangesetData change);

        /// <summary>Hands the request to the connection that registered the command; fails when none did.</summary>
        void InvokeCommand(string commandName, Guid requestId, byte[] data);
    }

    public interface IFileArchiveApi
    {
        byte[] GetFile(Guid fileId);

        void PutFile(Guid fileId, byte[] body);
    }

    public interface IMessagesApi
    {
    }

    public interface IServerCommandApi
    {
        void RegisterCommandHandler(string commandName);

        void PublishCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }

    public interface IServerCallback
    {
        void NotifyChangeset(DChangeset changeset);

        void NotifyOrganisationUnitChangeset(OrganisationUnitChangeset changeset);

        void NotifyPersonChangeset(PersonChangeset changeset);

        void NotifyDMetadataChangeset(DMetadataChangeset changeset);

        void NotifySearchResult(DSearchResult searchResult);

        void NotifyGeometrySearchResult(DGeometrySearchResult searchResult);

        void NotifyDNotificationChangeset(DNotificationChangeset changeset);

        void NotifyCommandResult(Guid requestId, byte[] data, ServerCommandResult result);
    }

    public interface IMessageCallback
    {
        void NotifyMessageCreated(NotifiableDMessage message);

        void NotifyTypingMessage(Guid chatId, int personId);

        void CreateNotification(DNotification notification);
    }

    public interface IServerCommandCallback
    {
        void NotifyCommandRequested(string commandName, Guid requestId, byte[] data);
    }
}
