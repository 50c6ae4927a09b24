/*
 * Serializes an object to XAML with XamlWriter and then rewrites the text: it removes the escape
 * prefixes and replaces the default presentation namespace declaration.
 */
using System.Windows.Markup;

namespace Pilot.Xps.Domain.Tools
{
    static class XamlWriterForGraphicElement
    {
        public static string Save(object graphicElement, string additionalAttributes = "")
        {
            var xaml = XamlWriter.Save(graphicElement);

            // "{}" escapes a value that starts with "{", so removing it restores the brace; the
            // default xmlns attribute is replaced with additionalAttributes, and an empty value
            // simply drops it.
            var cleanedXaml = xaml.Replace(@"{}{", @"{")
                .Replace(@"xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""", additionalAttributes);

            return cleanedXaml.Trim();
        }
    }
}
