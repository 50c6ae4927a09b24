using System;
using System.Linq;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Welletec.Pilot.Server.Api.Contracts;
using Welletec.Pilot.Transport;

namespace Pilot.Xps.BackendImpl
{
    /// <summary>
    /// Sends the bodies of a changeset's new files from the file storage to the file archive, and
    /// removes them from the storage once sent.
    /// </summary>
    public class ChangesetUploader
    {
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly IFileStorageProvider _fileStorage;
        private readonly IProgress<Guid> _progress;

        /// <param name="progress">Told of each file sent; may be null.</param>
        public ChangesetUploader(IFileArchiveApi fileArchiveApi, IFileStorageProvider fileStorage, IProgress<Guid> progress)
        {
            _fileArchiveApi = fileArchiveApi;
            _fileStorage = fileStorage;
            _progress = progress;
        }

        public void Upload(DChangesetData changeset)
        {
            foreach (var file in changeset.Changes.SelectMany(c => c.NewFiles).ToList())
            {
                using (var body = _fileStorage.Open(file.Id))
                    _fileArchiveApi.PutFile(file.Id, body.ToByteArray());
                _fileStorage.Delete(file.Id);
                _progress?.Report(file.Id);
            }
        }
    }
}
