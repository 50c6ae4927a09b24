namespace Pilot.Xps.Domain
{
    /// <summary>
    /// The XPS namespace and relationship types; OxpsConstants swaps in the OpenXPS ones.
    /// </summary>
    internal class XpsConstants
    {
        protected const string XPS_XMLN = "http://schemas.microsoft.com/xps/2005/06";
        protected const string OPEN_XPS_XMLN = "http://schemas.openxps.org/oxps/v1.0";

        public virtual string XpsXmlns => XPS_XMLN;
        public virtual string TypeFixedPresentation => "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";
        public virtual string TypeSignatureDefinitions => "http://schemas.microsoft.com/xps/2005/06/signature-definitions";
    }
}
