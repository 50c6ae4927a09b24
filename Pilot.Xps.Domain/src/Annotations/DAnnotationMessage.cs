namespace Pilot.Xps.Domain.Annotations
{
    /// <summary>
    /// A message attached to an annotation, stored as XML in the annotation messages part.
    /// </summary>
    public class DAnnotationMessage
    {
    }
}
