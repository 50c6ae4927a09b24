/*
 * Wraps a WPF XmlStreamStore that is opened on the annotation part of an XPS package. The
 * constructor finds the part with the fixed document sequence content type and follows its
 * annotation relationship. If no such relationship exists, it creates a new annotation part, adds
 * the relationship, and opens the store on the part's stream. The add, delete and get methods pass
 * the calls to the store, which matches annotations by Id. Dispose flushes the store before
 * disposing it, so pending changes reach the part stream; the package must therefore still be open
 * at that point.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;

namespace Pilot.Xps.Domain.Annotations
{
    internal class AnnotationsStore : IDisposable
    {
        private readonly XmlStreamStore _instance;

        public AnnotationsStore(Package package)
        {
            _instance = GetStreamStoreAnnotations(package);
        }

        public void AddAnnotation(Annotation annotation)
        {
            _instance.AddAnnotation(annotation);
        }

        public void DeleteAnnotation(Annotation annotation)
        {
            _instance.DeleteAnnotation(annotation.Id);
        }

        public void DeleteAnnotations()
        {
            foreach (var annotation in GetAnnotations())
                DeleteAnnotation(annotation);
        }

        public Annotation GetAnnotation(Annotation annotation)
        {
            return GetAnnotation(annotation.Id);
        }

        public Annotation GetAnnotation(Guid annotationId)
        {
            return _instance.GetAnnotation(annotationId);
        }

        public IEnumerable<Annotation> GetAnnotations()
        {
            return _instance.GetAnnotations();
        }

        /// <summary>
        /// The store takes the part stream, and disposing the store releases that stream.
        /// </summary>
        public static XmlStreamStore GetStreamStoreAnnotations(Package package)
        {
            var xpsAnnotationPart = GetAnnotationPart(package);
            var xmlStreamStore = new XmlStreamStore(xpsAnnotationPart.GetStream());
            return xmlStreamStore;
        }

        private static PackagePart GetAnnotationPart(Package xpsPackage)
        {
            var fixedDocumentSequencePart = xpsPackage.GetPart(GetFixedDocumentSequenceUri(xpsPackage));

            PackageRelationship annotationsFileRelationship = null;
            // When several relationships of the annotation type exist, the loop keeps the last
            // one.
            foreach (var relationship in fixedDocumentSequencePart.GetRelationshipsByType(AnnotationConstants.ANNOT_RELS_TYPE))
            {
                // Если файл с аннотациями найден, то читаем его
                annotationsFileRelationship = relationship;
            }

            PackagePart partAnnotationsFile;

            // Если файла с аннотациями не обнаружено, то добавим пустой
            if (annotationsFileRelationship == null)
            {
                // CreatePart throws if a part already exists at this URI, so a leftover part that
                // has no relationship is deleted first; Package.DeletePart does nothing if the
                // part is absent.
                xpsPackage.DeletePart(new Uri(AnnotationConstants.ANNOTATION_FILE, UriKind.Relative));

                var uriAnnotationsFile =
                    PackUriHelper.CreatePartUri(new Uri(AnnotationConstants.ANNOTATION_FILE, UriKind.Relative));
                partAnnotationsFile =
                    xpsPackage.CreatePart(uriAnnotationsFile, AnnotationConstants.ANNOT_CONTENT_TYPE);

                // This relationship lets the next open of the package find the part through the
                // else branch instead of creating it again.
                fixedDocumentSequencePart.CreateRelationship(partAnnotationsFile.Uri,
                    TargetMode.Internal,
                    AnnotationConstants.ANNOT_RELS_TYPE);
            }
            else
            {
                partAnnotationsFile = xpsPackage.GetPart(annotationsFileRelationship.TargetUri);
            }

            return partAnnotationsFile;
        }

        private static Uri GetFixedDocumentSequenceUri(Package package)
        {
            // Look through all the package parts, to find the one with the required content type.
            foreach (PackagePart part in package.GetParts())
            {
                // Returns the first part with the fixed document sequence content type, in the
                // order GetParts gives.
                if (part.ContentType == AnnotationConstants.FIXED_DOCUMENT_SEQUENCE_CONTENT_TYPE)
                {
                    return part.Uri;
                }
            }
            return null;
        }

        public void Dispose()
        {
            // Flush writes in-memory changes to the part stream before Dispose releases it.
            _instance.Flush();
            _instance.Dispose();

        }
    }

}
