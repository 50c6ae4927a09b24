/*
 * Exposes server commands either as a typed proxy of T or as a raw call that completes
 * asynchronously with the reply.
 */
using System.Threading.Tasks;


namespace Pilot.Xps.Connection.Client
{
    public interface IRepository
    {
        T GetServerCommandProxy<T>(string commandProcessorName) where T : class;

        Task<ServerCommandRequestResult> InvokeServerCommand(string commandName, byte[] data);
    }
}
