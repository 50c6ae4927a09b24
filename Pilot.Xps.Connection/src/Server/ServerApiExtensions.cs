/*
 * Fetches a single object by id through the batch GetObjects call; yields null when nothing comes
 * back.
 */
using System;
using System.Linq;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api.Contracts;

namespace Pilot.Xps.Connection.Server
{
    static class ServerApiExtensions
    {
        public static INObject GetObject(this IServerApi serverApi, Guid id)
        {
            return serverApi.GetObjects(new Guid[] { id }).FirstOrDefault();
        }
    }
}
