/*
 * Mutable pair made of a status name and an icon string, which can be set through either
 * constructor or the property setters.
 */
namespace Pilot.Xps.Domain.Annotations
{
    public class AnnotationStatus
    {
        public AnnotationStatus()
        { }

        public AnnotationStatus(string statusName, string iconString)
        {
            StatusName = statusName;
            IconString = iconString;
        }

        public string StatusName { get; set; }

        public string IconString { get; set; }
    }
}
