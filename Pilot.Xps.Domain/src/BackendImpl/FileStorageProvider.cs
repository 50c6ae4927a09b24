using System;
using System.IO;
using Welletec.Pilot.DataModifier;

namespace Pilot.Xps.BackendImpl
{
    /// <summary>
    /// Keeps the bodies of new files in a folder, one file per id, until they are sent to the server.
    /// </summary>
    public class FileStorageProvider : IFileStorageProvider
    {
        private readonly string _folder;

        public FileStorageProvider(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public void Put(Guid fileId, Stream body)
        {
            using (var file = File.Create(GetPath(fileId)))
                body.CopyTo(file);
        }

        public Stream Open(Guid fileId)
        {
            return File.OpenRead(GetPath(fileId));
        }

        public void Delete(Guid fileId)
        {
            File.Delete(GetPath(fileId));
        }

        private string GetPath(Guid fileId) => Path.Combine(_folder, fileId.ToString("N"));
    }
}
