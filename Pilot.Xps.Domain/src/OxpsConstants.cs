/*
 * Gives the OpenXPS namespace and the fixed-representation and signature-definitions type URIs in
 * place of the base XpsConstants values for three members.
 */
namespace Pilot.Xps.Domain
{
    internal class OxpsConstants : XpsConstants
    {
        #region Overrides of XpsConstants

        public override string XpsXmlns => OPEN_XPS_XMLN;
        public override string TypeFixedPresentation => "http://schemas.openxps.org/oxps/v1.0/fixedrepresentation";
        public override string TypeSignatureDefinitions => "http://schemas.openxps.org/oxps/v1.0/signature-definitions";

        #endregion
    }
}
