/*
 * Holds a list of DAnnotationMessage items and moves the whole list to and from XML with
 * XmlSerializer; Serialize and Deserialize use the same root type, so output from one can be read
 * by the other.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Pilot.Xps.Domain.Annotations
{
    public class AnnotationMessages
    {
        /// <summary>
        /// XmlSerializer writes public fields, so this list is serialized as the content of the
        /// root element.
        /// </summary>
        public List<DAnnotationMessage> Messages = new List<DAnnotationMessage>();

        public void Serialize(Stream outStream)
        {
            // Disposing the StreamWriter also closes outStream, so the caller cannot use that
            // stream after this call.
            using (var sw = new StreamWriter(outStream))
            {
                var xmlSerializer = new XmlSerializer(typeof(AnnotationMessages));
                xmlSerializer.Serialize(sw, this);
                sw.Flush();
            }
        }

        public static AnnotationMessages Deserialize(Stream stream)
        {
            var xmlSerializer = new XmlSerializer(typeof(AnnotationMessages));
            return xmlSerializer.Deserialize(stream) as AnnotationMessages;
        }
    }
}
