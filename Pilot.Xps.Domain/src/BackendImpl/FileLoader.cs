using Welletec.Pilot.DataClasses;
using Welletec.Pilot.Server.Api.Contracts;

namespace Pilot.Xps.BackendImpl
{
    /// <summary>
    /// Reads file bodies from the server's file archive.
    /// </summary>
    public class FileLoader
    {
        private readonly IFileArchiveApi _fileArchiveApi;

        public FileLoader(IFileArchiveApi fileArchiveApi)
        {
            _fileArchiveApi = fileArchiveApi;
        }

        public byte[] Download(INFile file)
        {
            return _fileArchiveApi.GetFile(file.Id);
        }
    }
}
