using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Xps.Packaging;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Pilot.Xps.BackendImpl;

namespace Pilot.Xps.Domain.Signatures
{
    internal interface IXpsPartLoader
    {
        /// <summary>
        /// The signatures stored beside the XPS file, and the definitions of its signature requests,
        /// which the XPS itself does not hold and which the signatures need to find their spots.
        /// </summary>
        IList<DigitalSignature> DownloadSignatures(out IList<XpsSignatureDefinition> removedDefinitions);

        /// <summary>The signature requests of the document's other files.</summary>
        IEnumerable<INSignature> GetAdditionalDefinitions();
    }

    internal class XpsPartLoader : IXpsPartLoader
    {
        private readonly IList<INFile> _files;
        private readonly FileLoader _fileLoader;

        public XpsPartLoader(IList<INFile> files, FileLoader fileLoader)
        {
            _files = files;
            _fileLoader = fileLoader;
        }

        public IList<DigitalSignature> DownloadSignatures(out IList<XpsSignatureDefinition> removedDefinitions)
        {
            removedDefinitions = _files.Where(f => FileExtensionHelper.IsXpsAlike(f.Name))
                .Take(1)
                .SelectMany(f => f.Signatures)
                .Select(s => s.ToXpsSignatureDefinition())
                .ToList();

            return SignatureFiles.Load(_files, _fileLoader);
        }

        public IEnumerable<INSignature> GetAdditionalDefinitions()
        {
            return _files.Where(f => !FileExtensionHelper.IsXpsAlike(f.Name)).SelectMany(f => f.Signatures);
        }
    }

    /// <summary>
    /// The files stored beside a document's XPS file for its signatures: one per signature spot, named
    /// after the spot, holding a DigitalSignatureSerializer stream. Kept apart from the XPS types, so
    /// that reading them back needs no WPF.
    /// </summary>
    internal static class SignatureFiles
    {
        public const string Extension = ".sig";

        public static string GetFileName(Guid spotId) => spotId + Extension;

        public static IList<DigitalSignature> Load(IEnumerable<INFile> files, FileLoader fileLoader)
        {
            return files.Where(f => f.Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                .Select(f => DigitalSignatureSerializer.Deserialize(new MemoryStream(fileLoader.Download(f))))
                .ToList();
        }
    }
}
