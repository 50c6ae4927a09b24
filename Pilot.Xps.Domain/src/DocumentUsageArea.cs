namespace Pilot.Xps.Domain
{
    /// <summary>
    /// The streams a DocumentContext holds: the document as loaded, and the copy its signatures are
    /// merged into and signed in.
    /// </summary>
    public enum DocumentUsageArea
    {
        Original,
        Signatures
    }
}
