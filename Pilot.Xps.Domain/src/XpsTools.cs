/*
 * Reads and writes auxiliary data parts in an XPS package and builds BarcodeDescription objects
 * from barcode XML. The data parts are found through relationships of a given type on the fixed
 * document sequence part, located by GetDocumentPart. GetStreamInPackageAllowingMultipleFiles
 * instead ties new parts to the first fixed page. GetBarcode uses TryParseXml and
 * ParsePathToObject to turn attribute strings and child TextBlock/Path elements into a description
 * ready for rendering.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Shapes;
using System.Xml;
using System.Xml.Linq;
using Pilot.Xps.Domain.Labels;

namespace Pilot.Xps.Domain
{
    class XpsTools
    {
        public static Stream GetAnnotationMessagesStreamInPackage(Package package, bool isCreateMode)
        {
            return GetStreamInPackage(package,
                "urn:uuid:46AD7525-2E6C-4172-99CA-D2CC7F387BCD",
                "/AnnotationMessages.xml",
                "application/x-welletec.annotationmessages+xml",
                isCreateMode);
        }
        /// <summary>
        /// When several relationships of relsType exist, the loop keeps the last one. With none,
        /// create mode adds a part at dataFile and links it from the document part, while open mode
        /// returns null. Create mode opens the stream with FileMode.Create, which replaces any
        /// existing content of the part.
        /// </summary>
        public static Stream GetStreamInPackage(Package package, string relsType,
            string dataFile, string contentType, bool isCreateMode)
        {
            PackagePart documentPart = GetDocumentPart(package);
            PackageRelationship packageRelationship = null;
            FileMode mode = isCreateMode ? FileMode.Create : FileMode.Open;
            PackagePart dataPart;
            foreach (PackageRelationship relationship in documentPart.GetRelationshipsByType(relsType))
            {
                packageRelationship = relationship;
            }
            if (packageRelationship == null)
            {
                if (isCreateMode)
                {
                    dataPart = package.CreatePart(PackUriHelper.CreatePartUri(new Uri(dataFile, UriKind.Relative)), contentType);
                    if (dataPart != null)
                    {
                        documentPart.CreateRelationship(dataPart.Uri, TargetMode.Internal, relsType);
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                dataPart = package.GetPart(packageRelationship.TargetUri);
            }
            return dataPart?.GetStream(mode);
        }
        public static BarcodeDescription GetBarcode(string barcodeConfiguration)
        {
            XElement root = TryParseXml(barcodeConfiguration);
            if (root == null)
                return null;
            var barcodeDescription = new BarcodeDescription();
            var angle = root.Attribute("Angle")?.Value ?? "0";
            barcodeDescription.Angle = Convert.ToDouble(angle, CultureInfo.InvariantCulture);
            var pageRange = root.Attribute("PageRange")?.Value ?? "1";
            barcodeDescription.PageRange = pageRange;
            var scale = root.Attribute("Scale")?.Value ?? "0";
            barcodeDescription.Scale = Convert.ToDouble(scale, CultureInfo.InvariantCulture);
            // If TryParse fails, the out value is the enum's first member (Top or Left), which the
            // rendering code treats as no alignment shift.
            Enum.TryParse(root.Attribute("VerticalAlignment")?.Value ?? "",
                out VerticalAlignment verticalAlignment);
            barcodeDescription.VerticalAlignment = verticalAlignment;
            Enum.TryParse(root.Attribute("HorizontalAlignment")?.Value ?? "",
                out HorizontalAlignment horizontalAlignment);
            barcodeDescription.HorizontalAlignment = horizontalAlignment;
            var textBlock = root.Elements("TextBlock").FirstOrDefault();
            if (textBlock != null)
            {
                // Setting Value to an empty string removes any child nodes and makes the element
                // serialize with an explicit end tag instead of self-closing.
                if (string.IsNullOrEmpty(textBlock.Value))
                    textBlock.Value = string.Empty;
                // Only the first TextBlock child is used; its full markup, attributes included, is
                // handed to TextLabel.
                var block = BarcodeLabelsDrawer.DrawTextBlock(new TextLabel(textBlock.ToString()));
                barcodeDescription.TextBlock = block;
            }
            var path = root.Elements("Path").FirstOrDefault();
            if (path != null)
            {
                if (string.IsNullOrEmpty(path.Value))
                    path.Value = string.Empty;
                // Only the first Path child is used. A Path that does not load as XAML leaves
                // Barcode null, which then decides the rendering branch in
                // BarcodeCreator.GetBarcodeForXps.
                barcodeDescription.Barcode = ParsePathToObject(path.ToString());

                var leftAttribute = path.Attribute("Canvas.Left");
                barcodeDescription.BarcodeOffsetX = (leftAttribute != null) ? leftAttribute.Value : "0";

                var topAttribute = path.Attribute("Canvas.Top");
                barcodeDescription.BarcodeOffsetY = (topAttribute != null) ? topAttribute.Value : "0";
            }
            // An absent Floating attribute gives false. A value that is not a valid XML boolean
            // makes the cast throw.
            barcodeDescription.IsFloating = (bool?)root.Attribute("Floating") ?? false;
            return barcodeDescription;
        }
        /// <summary>
        /// Each call creates a new part, and Package.CreatePart throws if the URI already exists,
        /// so dataFile must differ per call. The relationship is attached to the first fixed page
        /// part found, not to the document part.
        /// </summary>
        public static Stream GetStreamInPackageAllowingMultipleFiles(Package package, string relsType,
            string dataFile, string contentType)
        {
            PackagePart fixedPagePart = GetPagePart(package);
            PackagePart dataPart = package.CreatePart(PackUriHelper.CreatePartUri(new Uri(dataFile, UriKind.Relative)), contentType);
            if (dataPart != null)
            {
                fixedPagePart.CreateRelationship(dataPart.Uri, TargetMode.Internal, relsType);
            }
            return dataPart.GetStream(FileMode.Create);
        }
        /// <summary>
        /// Only the first relationship of relsType is removed from the document part, after the
        /// part itself is deleted.
        /// </summary>
        public static void DeletePartAndRelationship(Package package, string dataFile, string relsType)
        {
            package.DeletePart(new Uri(dataFile, UriKind.Relative));
            PackagePart documentPart = XpsTools.GetDocumentPart(package);
            PackageRelationship rel = documentPart.GetRelationshipsByType(relsType).FirstOrDefault();
            if (rel != null)
            {
                documentPart.DeleteRelationship(rel.Id);
            }
        }
        /// <summary>
        /// The document part is the first part whose content type marks an XPS fixed document
        /// sequence. A package without one throws InvalidOperationException.
        /// </summary>
        internal static PackagePart GetDocumentPart(Package package)
        {
            var documentUri = package.GetParts().
                Where(part => part.ContentType == "application/vnd.ms-package.xps-fixeddocumentsequence+xml")
                .Select(part => part.Uri)
                .FirstOrDefault();

            if (documentUri == null) { throw new InvalidOperationException("Invalid document file"); }
            return package.GetPart(documentUri);
        }
        /// <summary>
        /// Only the first fixed page part in enumeration order is returned, whatever the page
        /// count.
        /// </summary>
        internal static PackagePart GetPagePart(Package package)
        {
            var fixedPageUri = package.GetParts().
                Where(part => part.ContentType == "application/vnd.ms-package.xps-fixedpage+xml")
                .Select(part => part.Uri)
                .FirstOrDefault();

            if (fixedPageUri == null) { throw new InvalidOperationException("Invalid document file"); }
            return package.GetPart(fixedPageUri);
        }
        /// <summary>
        /// Any parse failure is swallowed and returned as null, the same result as for null or
        /// empty input.
        /// </summary>
        public static XElement TryParseXml(string xml)
        {
            try
            {
                return string.IsNullOrEmpty(xml) ? null : XElement.Parse(xml);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Existence is decided only by a relationship of relsType on the document part.
        /// </summary>
        public static bool IsDataFileExist(Package package, string relsType, string dataFile, string contentType)
        {
            PackagePart documentPart = GetDocumentPart(package);
            PackageRelationship packageRelationship = null;
            foreach (PackageRelationship relationship in documentPart.GetRelationshipsByType(relsType))
            {
                packageRelationship = relationship;
            }
            return packageRelationship != null;
        }

        /// <summary>
        /// The presentation namespace is registered as the default namespace, so path markup
        /// without an xmlns declaration still loads as a WPF Path. A load error, or a root that is
        /// not a Path, yields null.
        /// </summary>
        private static System.Windows.Shapes.Path ParsePathToObject(string pathXaml)
        {
            if (string.IsNullOrEmpty(pathXaml))
                return null;
            try
            {
                XmlNamespaceManager xmlNamespaces = new XmlNamespaceManager(new NameTable());
                xmlNamespaces.AddNamespace(string.Empty,
                    "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                XmlParserContext xpc = new XmlParserContext(null, xmlNamespaces, null, XmlSpace.None);
                return XamlReader.Load(System.Xml.XmlReader.Create(new StringReader(pathXaml), null, xpc))
                    as System.Windows.Shapes.Path;
            }
            catch
            {
                return null;
            }
        }
    }
}
