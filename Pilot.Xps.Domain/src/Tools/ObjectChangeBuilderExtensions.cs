/*
 * Extension methods for IObjectChangeBuilder that first remove a file from the change and then add
 * a new file for the document through the file storage provider.
 */
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using System;
using System.Linq;

namespace Pilot.Xps.Domain.Tools
{
    public static class ObjectChangeBuilderExtensions
    {
        public static INFile AddOrReplaceFile(this IObjectChangeBuilder builder, IDocumentInfo document, string filename, IFileStorageProvider fileStorageProvider)
        {
            // The lookup matches the name exactly, and only the first match is removed; filename
            // is used only for this lookup.
            var existingFile = builder.Change.New.ActualFileSnapshot.Files.FirstOrDefault(x => x.Name == filename);
            if (existingFile != null)
                builder.DeleteFile(existingFile.Id);
            
            return builder.AddFile(document, fileStorageProvider);
        }

        public static INFile AddOrReplaceFile(this IObjectChangeBuilder builder, IDocumentInfo document, Guid fileId, IFileStorageProvider fileStorageProvider)
        {
            // The delete is called without first checking that a file with this id exists.
            builder.DeleteFile(fileId);
            return builder.AddFile(document, fileStorageProvider);
        }
    }
}
