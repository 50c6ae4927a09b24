/*
 * Builds XmlSerializer instances for the WPF Annotation type and for DAnnotationMessage once, in
 * static fields, so every caller shares them instead of creating new serializers on each use.
 */
using System.Windows.Annotations;
using System.Xml.Serialization;

namespace Pilot.Xps.Domain.Annotations
{
    public static class AnnotationSerializers
    {
        /// <summary>
        /// FromTypes returns one serializer per type passed in, so index 0 is the only entry.
        /// </summary>
        public static readonly XmlSerializer AnnotationSerializer = XmlSerializer.FromTypes(new[] { typeof(Annotation) })[0];

        public static readonly XmlSerializer MessageSerializer = XmlSerializer.FromTypes(new[] { typeof(DAnnotationMessage) })[0];
    }
}
