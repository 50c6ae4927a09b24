/*
 * String constants for the annotation code. They hold the relationship type, content types and
 * part path that AnnotationsStore uses to find or create the annotation part of an XPS package,
 * plus the annotation XML namespace and the names of cursor resources, status icon files and the
 * text sticky note.
 */
namespace Pilot.Xps.Domain.Annotations
{
    internal class AnnotationConstants
    {
        public const string ANNOT_RELS_TYPE = "http://schemas.microsoft.com/xps/2005/06/annotations";
        public const string ANNOT_CONTENT_TYPE = @"application/vnd.ms-package.annotations+xml";
        public const string FIXED_DOCUMENT_SEQUENCE_CONTENT_TYPE = @"application/vnd.ms-package.xps-fixeddocumentsequence+xml";
        /// <summary>
        /// This is a relative path: AnnotationsStore turns it into a part URI, deletes any part
        /// already at that URI, and then creates a fresh part there.
        /// </summary>
        public const string ANNOTATION_FILE = "/Annotations.xml";
        public const string ANNOT_NAMESPACE = @"http://schemas.microsoft.com/windows/annotations/2003/11/base";
        public const string NOTES_POINT_CURSOR = "Welletec.Pilot.XpsRender.Resources.notesPoint.cur";
        public const string NOTES_TEXT_CURSOR = "Welletec.Pilot.XpsRender.Resources.notesText.cur";
        public const string CALC_LENGTH_CURSOR = "Welletec.Pilot.XpsRender.Resources.calcLength.cur";
        public const string CALC_AREA_CURSOR = "Welletec.Pilot.XpsRender.Resources.calcArea.cur";

        public const string ACCEPTED_STATUS_ICON = "acceptedStatus.svg";
        public const string REJECTED_STATUS_ICON = "rejectedStatus.svg";
        public const string TEXT_STICKY_NOTE_NAME = "TextStickyNote";
    }
}
