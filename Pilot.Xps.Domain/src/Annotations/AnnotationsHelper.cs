/*
 * Reads an annotation's last-modified date from its metadata cargo and can write that date into
 * the annotation object by reflection.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Annotations;

namespace Pilot.Xps.Domain.Annotations
{
    internal class AnnotationsHelper
    {
        /// <summary>
        /// Holds the same value as AnnotationConstants.ANNOT_NAMESPACE.
        /// </summary>
        public const string XMLNS = "http://schemas.microsoft.com/windows/annotations/2003/11/base";

        public static DateTime GetModifyDateFromAnnotation(Annotation annotation)
        {
            // Single throws when the "Meta Data" cargo, or the MetaData element in this namespace,
            // is missing or appears more than once.
            var result = DateTime.TryParse(
                        annotation.Cargos.Single(c => c.Name.Equals("Meta Data")).
                            Contents.Single(c => c.Name.Equals("anb:MetaData") && c.NamespaceURI.Equals(XMLNS)).
                                GetAttribute("LastModified", XMLNS),
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime lastModifiedDate
            );

            // If the LastModified attribute is missing or cannot be parsed with the invariant
            // culture, the creation time is used instead.
            return result ? lastModifiedDate : annotation.CreationTime;
        }

        public static void ChangeMicrosoftModificationTime(Annotation annotation)
        {
            // When the non-public field is not found, ModifiedField is null and this call does
            // nothing.
            ModifiedField?.SetValue(annotation, GetModifyDateFromAnnotation(annotation));
        }

        /// <summary>
        /// Looks up the private _modified instance field of the WPF Annotation type, so that its
        /// value can be overwritten from the metadata date.
        /// </summary>
        private static readonly FieldInfo ModifiedField = typeof(Annotation).GetField("_modified", BindingFlags.NonPublic | BindingFlags.Instance);        
    }
}
