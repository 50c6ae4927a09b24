/*
 * Rewrites XPS packages held in streams: it overlays graphic-layer images onto chosen pages, turns
 * text-label settings into Glyphs markup with an embedded font, places that markup and a barcode
 * canvas on the pages, and reads page sizes. Both injection methods work the same way. They open
 * the source package read-only and a memory copy read-write, then parse each target FixedPage with
 * LINQ to XML and append canvas markup built as strings. They move every element into the page's
 * default namespace, overwrite the page part in the copy, and add required-resource relationships
 * for the new images or fonts. Glyphs come from laying a TextBlock out on a blank one-page XPS
 * built in memory, writing it with the XPS document writer, and copying the Glyphs elements and
 * font part back out. Page indexes are zero-based across all fixed documents, in the order their
 * PageContent entries resolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welletec.Pilot.Common;
using Welletec.Pilot.Common.Utils;
using Welletec.Pilot.DataClasses;
using Pilot.Xps.Domain.GraphicLayer;
using Pilot.Xps.Domain.IO;
using Pilot.Xps.Domain.Labels;
using Pilot.Xps.Domain.Print;
using Pilot.Xps.Domain.Tools;
using Size = System.Windows.Size;

namespace Pilot.Xps.Domain.Render
{
    /// <summary>
    /// Holds no fields, so each call works only on the streams and arguments it is given; the
    /// static helpers can be called without an instance.
    /// </summary>
    internal class XpsWriter : IXpsWriter
    {
        /// <summary>
        /// Returns a new stream with the graphic layer elements drawn onto their pages. Only
        /// elements with ContentType "xaml" or "bitmap" are used and the rest are dropped. Page
        /// parts are found in the source package but written into the output package under the same
        /// URI, so the output copy must already contain them, because Package.GetPart throws for a
        /// missing part.
        /// </summary>
        public Stream InjectGraphicLayerElements(Stream sourceStream, List<GraphicLayerElement> graphicLayerElements)
        {
            // The early return hands back the very same stream instance rather than a copy, so the
            // caller must not dispose both.
            if (graphicLayerElements == null || graphicLayerElements.Count == 0)
                return sourceStream;

            // Only this copy is edited; the source stream is only read, through sourcePackage
            // below.
            var outputStream = IoUtils.CreateMemoryStream(sourceStream);

            // Disposing both packages at the end of the using blocks flushes the rewritten parts
            // into outputStream before its position is reset below.
            using (Package sourcePackage = Package.Open(sourceStream, FileMode.Open, FileAccess.Read))
            using (Package package = Package.Open(outputStream, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // Elements are grouped by PageNumber in the order pages first appear; for example,
                // pages 2, 0, 2 give the groups [2, 2] and [0]. Each element is checked against
                // the groups found so far, so the grouping cost grows with the square of the
                // element count.
                List<List<GraphicLayerElement>> allGroups = new List<List<GraphicLayerElement>>();
                foreach (var element in graphicLayerElements.Where(l => l.ContentType == "xaml" || l.ContentType == "bitmap"))
                {
                    // All members of a group share one page, so the first group that has any
                    // member on this page is the only one that can match.
                    var group = allGroups.FirstOrDefault(list => list.Any(grouped => grouped.PageNumber == element.PageNumber));
                    if (group != null)
                        group.Add(element);
                    else
                        allGroups.Add(new List<GraphicLayerElement> {element});
                }

                foreach (var pageElements in allGroups)
                {
                    if (pageElements.Count == 0)
                        continue;
                    // PageNumber is zero-based across all fixed documents; GetSourcePagePart
                    // throws when it is at or past the package's page count.
                    PackagePart sourcePagePart = GetSourcePagePart(sourcePackage, pageElements[0].PageNumber);
                    // Only this group is skipped; the later groups are still written.
                    if (sourcePagePart == null)
                    {
                        // if page's document has been removed before transformation occured
                        continue;
                    }

                    // Filled by the markup builders below with one ImageInfo per temporary image
                    // file; it is used afterwards to add relationships and to copy the image bytes
                    // into the package.
                    var imagesFiles = new List<ImageInfo>(pageElements.Count);
                    using (var sourcePartStream = sourcePagePart.GetStream())
                    {
                        XElement sourcePageContent = XElement.Load(sourcePartStream);
                        XNamespace defaultNameSpace = sourcePageContent.GetDefaultNamespace();

                        // Only direct children of the FixedPage root are searched, for an element
                        // whose Name attribute is "graphicLayerElements", which is the canvas that
                        // an earlier call on this page would have added.
                        XElement graphicLayerCanvas =
                            sourcePageContent.Nodes().FirstOrDefault(n => 
                                (n as XElement)?.Attributes("Name").Any(atr => atr.Value.Equals("graphicLayerElements")) == true)
                                as XElement;

                        // The first injection on a page wraps all its layers in a new named
                        // canvas. Later injections append to that canvas, so repeated calls add
                        // layers and never replace earlier ones.
                        if (graphicLayerCanvas == null)
                        {
                            // Height comes before width, as the helper expects. The explicit
                            // double cast throws if the FixedPage has no Height or Width
                            // attribute.
                            var stringCanvas = CreatePathesWithImages(pageElements, imagesFiles,
                                (double) sourcePageContent.Attribute("Height"),
                                (double) sourcePageContent.Attribute("Width"));
                            sourcePageContent.Add(XpsTools.TryParseXml(stringCanvas));
                        }
                        else
                        {
                            var listOfLayers = GetListOfLayersForXps(pageElements, imagesFiles,
                                (double) sourcePageContent.Attribute("Height"),
                                (double) sourcePageContent.Attribute("Width"));
                            foreach (var layer in listOfLayers)
                                graphicLayerCanvas.Add(XpsTools.TryParseXml(layer));
                        }

                        // Markup parsed from strings has no namespace. Every element, including
                        // the new Canvas, Path and ImageBrush, is therefore moved into the page's
                        // default namespace, or it would be saved with an empty namespace outside
                        // the FixedPage schema. Only element names change; attributes keep their
                        // own.
                        foreach (XElement element in sourcePageContent.DescendantsAndSelf())
                        {
                            element.Name = defaultNameSpace + element.Name.LocalName;
                        }

                        // The page part is taken from the output package by the source URI; the
                        // source package itself is never written to.
                        var tempPagePart = package.GetPart(sourcePagePart.Uri);
                        // FileMode.Create truncates the part, so the saved XML replaces the old
                        // page content instead of being appended to it.
                        using (var stream = tempPagePart.GetStream(FileMode.Create))
                            sourcePageContent.Save(stream);

                        // Each image gets a required-resource relationship from the page to
                        // /Resources/<temp file name>. The name is built the same way as in
                        // GetListOfLayersForXps, so it points at the part created in the next
                        // loop.
                        foreach (var imageInfo in imagesFiles)
                        {
                            string resourcesPart = @"/Resources/" + Path.GetFileName(imageInfo.Uri);
                            tempPagePart.CreateRelationship(new Uri(resourcesPart, UriKind.Relative),
                                TargetMode.Internal, @"http://schemas.microsoft.com/xps/2005/06/required-resource");
                        }
                    }

                    // Runs after the page stream is closed and creates one resource part per
                    // image; the MIME type follows the format that ImageInfo reports, not the file
                    // extension.
                    foreach (var imageInfo in imagesFiles)
                    {
                        string resourcesPart = @"/Resources/" + Path.GetFileName(imageInfo.Uri);
                        string mimeType;

                        switch (imageInfo.XpsImageType)
                        {
                            case XpsImageType.PngImageType:
                                mimeType = "image/png";
                                break;
                            case XpsImageType.JpegImageType:
                                mimeType = "image/jpeg";
                                break;
                            default:
                                // Any other format aborts the whole injection with
                                // BadImageFormatException, and the using blocks still dispose both
                                // packages on the way out.
                                throw new BadImageFormatException("Unknown image type");
                        }

                        // Opens a stream into the package part at resourcesPart with the chosen
                        // MIME type; the image bytes are copied into it below.
                        using (
                            Stream imageDestStream = XpsTools.GetStreamInPackageAllowingMultipleFiles(package,
                                @"http://schemas.microsoft.com/xps/2005/06/required-resource", resourcesPart,
                                mimeType))
                        {
                            using (
                                Stream outstream = System.IO.File.Open(imageInfo.Uri, FileMode.Open))
                            {
                                outstream.CopyTo(imageDestStream);
                            }

                            // The temporary file is deleted only after its bytes are in the
                            // package, so it lives in the temp folder only between rendering and
                            // this copy.
                            System.IO.File.Delete(imageInfo.Uri);
                        }
                    }
                }
            }
            // Rewound so the caller reads the rewritten package from its start.
            outputStream.Position = 0;
            return outputStream;
        }

        /// <summary>
        /// For each label and each page in its page range, returns a tuple holding the Glyphs
        /// canvas markup, the font part URI, the font stream and the zero-based page index.
        /// pageSizes is indexed by page number minus one. The result is null, not an empty list,
        /// when there are no labels or none produced glyphs. The tuples have the shape that
        /// AddTextLabelsAndBarcode takes as textLabels.
        /// </summary>
        public List<Tuple<string, Uri, Stream, int>>  GenerateGlyphsFromTextLabels(string textLabelsConfiguration, List<Size> pageSizes, Dictionary<string, object> attributesValues, List<string> attributeNames)
        {
            var textLabels = new TextLabelList(textLabelsConfiguration);

            if (!textLabels.Any())
                return null;

            var result = new List<Tuple<string, Uri, Stream, int>>();

            foreach (var textLabel in textLabels)
            {
                // draw TextBlock
                var textBlock = BarcodeLabelsDrawer.DrawTextBlock(textLabel);

                // A label whose TextBlock cannot be drawn is skipped. The page numbers from
                // PagesPrintOrder.Parse are treated as one-based here, as the index below
                // subtracts one.
                if (textBlock != null)
                    foreach (var page in PagesPrintOrder.Parse(textLabel.PageRange, pageSizes.Count, 1))
                    {
                        // Gives the page frame that GenerateAlignedAndRotatedCanvas uses for
                        // centre, right and bottom alignment.
                        var pageSize = pageSizes[page - 1];

                        // When the label hides empty values, missing or null attributes map to an
                        // empty string; otherwise they are left out of the map passed to Format.
                        var attributesWithValues = GetAttributesValues(
                            attributeNames, attributesValues, textLabel.HideIfEmptyValue);
                        // The inlines are copied first because assigning Text below replaces the
                        // inline collection. The same TextBlock is reused for every page of this
                        // label, so later pages start from the inlines left by that assignment.
                        var inlines = textBlock.Inlines.ToList();

                        var sb = new StringBuilder();
                        foreach (var inline in inlines)
                        {
                            // Each Run is formatted with the attribute values and each LineBreak
                            // becomes a newline; any other inline kind adds nothing to the text.
                            if (inline is Run run)
                                sb.Append(run.Text.Format(attributesWithValues));

                            if (inline is LineBreak)
                                sb.AppendLine();
                        }

                        textBlock.Text = sb.ToString();

                        // The cast to a nullable pair makes FirstOrDefault return null when no
                        // value starts with the Deferred marker, instead of a default pair with a
                        // null key.
                        var missAttribute = attributesWithValues
                            .Where(e => e.Value != null && e.Value.ToString().StartsWith(NumeratorDescription.Deferred))
                            .Select(e => (KeyValuePair<string, object>?) e).FirstOrDefault();
                        // The label is left off this page when some value is still deferred and
                        // the formatted text still contains the marker.
                        if (missAttribute.HasValue && sb.ToString().Contains(NumeratorDescription.Deferred))
                            continue;

                        var data = GenerateGlyphsFromTextLabel(textLabel, textBlock, pageSize.Width, pageSize.Height);

                        // GenerateGlyphsFromTextLabel always puts 0 in the fourth item, so the
                        // tuple is rebuilt with this page's zero-based index.
                        if (data != null)
                            result.Add(new Tuple<string, Uri, Stream, int>(
                                data.Item1, data.Item2, data.Item3, page - 1));
                    }
            }

            // Null, not an empty list, tells the caller that no label produced glyphs.
            if (result.Any())
                return result;
            return null;
        }

        /// <summary>
        /// Writes text-label glyphs and an optional barcode into the pages and records the added
        /// content names in /FixedDocInfo.xml. Each text tuple holds markup, font URI, font stream
        /// and zero-based page. The barcode's inner tuple has the same shape, followed by its
        /// alignments and a rotation angle in degrees. Returns the source stream itself when both
        /// arguments are null.
        /// </summary>
        public Stream AddTextLabelsAndBarcode(Stream sourceStream, List<Tuple<string, Uri, Stream, int>> textLabels, 
            Tuple<Tuple<string,Uri,Stream, int>,HorizontalAlignment, VerticalAlignment, double> barcode = null)
        {
            if (textLabels == null && barcode == null)
                return sourceStream;
            var outputStream = IoUtils.CreateMemoryStream(sourceStream);

            using (Package sourcePackage = Package.Open(sourceStream, FileMode.Open, FileAccess.Read))
            using (Package package = Package.Open(outputStream, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // Starts as an empty record; it is replaced by the deserialized contents when the
                // package already has the data file, so earlier entries are kept.
                FixedDocInfo fixedDocInfo = new FixedDocInfo
                {
                    FixedDocContents = new List<FixedDocContent>()
                };
                var serializer = new XmlSerializer(typeof(FixedDocInfo));
                if (XpsTools.IsDataFileExist(package, "/FixedDocInfo.xml", "/FixedDocInfo.xml",
                    "application/x-welletec.fixeddocinfo+xml"))
                {
                    using (var fixedDocInfoStream = XpsTools.GetStreamInPackage(package, "/FixedDocInfo.xml", "/FixedDocInfo.xml",
                        "application/x-welletec.fixeddocinfo+xml", false))
                    {
                        (serializer.Deserialize(fixedDocInfoStream) as FixedDocInfo).Do(docinfo =>
                        {
                            fixedDocInfo = docinfo;
                        });
                    }
                }

                // Collects the font parts added in this call; every page later gets a
                // required-resource relationship to each of them.
                var partToCopyResources = new List<PackagePart>();

                using (var fixedDocInfoStream = XpsTools.GetStreamInPackage(package, "/FixedDocInfo.xml",
                    "/FixedDocInfo.xml", "application/x-welletec.fixeddocinfo+xml", true))
                using (
                    var streamWriter = new StreamWriter(fixedDocInfoStream))
                {
                    // Each call appends a new "text_label" entry with Pages {0}, whatever pages
                    // the labels are on, so calling twice records two entries.
                    if (textLabels != null && textLabels.Any())
                    {
                        fixedDocInfo.FixedDocContents.Add(new FixedDocContent
                        {
                            Name = "text_label",
                            Pages = new List<int> {0}
                        });
                        foreach (var textElement in textLabels)
                        {
                            // Tuples without a font URI or stream get no font part here, but their
                            // markup is still placed on the pages below.
                            if (textElement is null || textElement.Item2 == null || textElement.Item3 == null) continue;
                            // Package.CreatePart throws when a part already exists at that URI, so
                            // each font URI must be new to the output package.
                            partToCopyResources.Add(AddFontResourceToPackage(package, textElement.Item2, textElement.Item3));
                        }
                    }

                    // The barcode font is copied only when the inner tuple has both a URI and a
                    // stream, and only then is a "barcode" entry recorded.
                    if (barcode != null && barcode.Item1 != null && barcode.Item1.Item2 != null && barcode.Item1.Item3 != null)
                    {
                        partToCopyResources.Add(AddFontResourceToPackage(package, barcode.Item1.Item2, barcode.Item1.Item3));
                        fixedDocInfo.FixedDocContents.Add(new FixedDocContent
                        {
                            Name = "barcode",
                            Pages = new List<int> {0}
                        });
                    }
                    // The record is serialized even when nothing was added in this call.
                    serializer.Serialize(streamWriter, fixedDocInfo);
                    streamWriter.Flush();
                }

                // The loop index i is compared with each tuple's fourth item, so both must count
                // pages in the order GetPages returns them.
                var pages = sourcePackage.GetPages();
                for (int i = 0; i < pages.Count; i++)
                {
                    PackagePart sourcePagePart = pages[i];
                    if (sourcePagePart == null)
                        continue;

                    using (var sourcePartStream = sourcePagePart.GetStream())
                    {
                        XElement pageElement = XElement.Load(sourcePartStream);
                        XNamespace defaultNameSpace = pageElement.GetDefaultNamespace();

                        // Collects elements at any depth that carry a Name attribute, so both the
                        // barcode and the text-label canvases can be found wherever they sit.
                        var allElements = pageElement.Descendants().Where(e => e.Attribute("Name") != null).ToList();

                        XElement barcodeElement = allElements.FirstOrDefault(e => 
                                e.Attribute("Name").Value.Equals("barcode"));

                        // An existing barcode is always detached. When no new barcode is given, it
                        // is put back as the last child of the page root, so it ends up at top
                        // level and drawn above the other content.
                        if (barcodeElement != null)
                        {
                            barcodeElement.Remove(); // remove old barcode from xps, not process it 
                            if (barcode == null)
                                pageElement.Add(barcodeElement); // add barcode if interop modified barcode are absent
                        }

                        // Replaces the barcode tuple, through ref, with a copy whose
                        // RenderTransform is rotated by its angle and whose inner page index is 0.
                        RotateBarcodeOnPage(ref barcode);

                        XElement textElement =
                        allElements.FirstOrDefault(e => 
                                e.Attribute("Name").Value.Equals("text_label"));

                        // Local copy of the loop index for the filtering lambda below.
                        int pageNumber = i;
                        if (textLabels != null && textLabels.Any())
                        {
                            // GetLabelsInCanvas returns an empty string when no tuple targets this
                            // page.
                            XElement canvasElement = XpsTools.TryParseXml(GetLabelsInCanvas(textLabels.Where(t => t.Item4 == pageNumber).ToList(), "text_label"));
                            if (canvasElement != null)
                            {
                                // Children of an earlier text_label canvas are added to the new
                                // canvas, and the old canvas is removed. Labels from earlier calls
                                // are therefore kept and merged into one top-level canvas.
                                // XContainer.Add ignores the nulls that non-element nodes become,
                                // and it clones elements that still have a parent.
                                if (textElement != null)
                                {
                                    foreach (var element in textElement.Nodes().Select(n => n as XElement))
                                        canvasElement.Add(element);
                                    textElement.Remove();
                                }

                                pageElement.Add(canvasElement);
                            }
                        }

                        // The barcode is placed only on the page whose index equals the inner
                        // tuple's fourth item.
                        if (barcode != null && barcode.Item1 != null && barcode.Item1.Item4 == i)
                        {
                            XElement canvasElement = XpsTools.TryParseXml(barcode.Item1.Item1);
                            if (canvasElement != null)
                                pageElement.Add(canvasElement);
                        }

                        // Same namespace pass as in InjectGraphicLayerElements: the parsed
                        // canvases have no namespace until this runs.
                        foreach (XElement element in pageElement.DescendantsAndSelf())
                        {
                            element.Name = defaultNameSpace + element.Name.LocalName;
                        }

                        var tempPagePart = package.GetPart(sourcePagePart.Uri);
                        using (var stream = tempPagePart.GetStream(FileMode.Create))
                            pageElement.Save(stream);

                        // Every page, including pages without labels, gets a relationship to every
                        // font part added in this call.
                        foreach (var part in partToCopyResources)
                        {
                            tempPagePart.CreateRelationship(part.Uri, TargetMode.Internal,
                                @"http://schemas.microsoft.com/xps/2005/06/required-resource");
                        }
                    }
                }
            }

            outputStream.Position = 0;
            return outputStream;
        }

        /// <summary>
        /// Wraps all layers of one page in a canvas named "graphicLayerElements" with an identity
        /// transform. Aggregate without a seed throws on an empty list; the caller passes a group,
        /// which always has at least one element.
        /// </summary>
        private string CreatePathesWithImages(List<GraphicLayerElement> graphicLayerElements, 
            List<ImageInfo> imagesFiles, double pageHeight, double pageWidth)
        {

            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, @"<Canvas Name=""{0}"" RenderTransform=""1, 0, 0, 1, 0, 0"">", "graphicLayerElements");

            stringBuilder.Append(GetListOfLayersForXps(graphicLayerElements, imagesFiles, 
                pageHeight, pageWidth).Aggregate((i,j)=>i+j));

            stringBuilder.Append(@"</Canvas>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Renders each element to a temporary image file, adds its ImageInfo to imagesFiles, and
        /// returns one Canvas markup string per element in input order. The image is placed by a
        /// transform built from scale, alignment, offset and angle.
        /// </summary>
        private List<string> GetListOfLayersForXps(List<GraphicLayerElement> graphicLayerElements, List<ImageInfo> imagesFiles, 
            double pageHeight, double pageWidth)
        {
            var listLayers = new List<string>();
            foreach (GraphicLayerElement graphicLayerElement in graphicLayerElements)
            {
                // A GUID gives each temporary image a unique name. The extension is always .png,
                // even for bitmap content; the real format is read later through ImageInfo.
                string tempFileName = Path.Combine(SpecialDirectoryProvider.GetTempPath(),
                    Guid.NewGuid() + ".png");

                switch (graphicLayerElement.ContentType)
                {
                    case "bitmap":
                        var pngContent = graphicLayerElement.GraphicLayerElementContent as RasterGraphicLayerElementContent;
                        using (FileStream fileStream = System.IO.File.Create(tempFileName))
                        {
                            // Bitmap bytes are copied unchanged, so a JPEG stays a JPEG inside a
                            // file named .png.
                            pngContent.GetStream().CopyTo(fileStream);
                        }
                        break;
                    case "xaml":
                        RenderTargetBitmap rtb = null;
                        var content = graphicLayerElement.GraphicLayerElementContent.GetStream();
                        // The XAML stream is turned into a WPF element that can be measured and
                        // rendered.
                        IGraphicLayerElementContent layerElementContent =
                            new GraphicElementContentFactory().MakeContent("xaml", content);
                        // Measuring with infinite space gives the element its natural size, which
                        // Arrange then uses as its layout rectangle.
                        layerElementContent.Element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        // супер жесткий хак из-за бага в .Net (подробнее: http://stackoverflow.com/a/4676881)
                        layerElementContent.Element.Arrange(new Rect(layerElementContent.Element.DesiredSize));
                        // The bounds of the drawn content set the bitmap size. An empty result
                        // becomes 1×1, which gives a bitmap of 3×3 pixels, because
                        // RenderTargetBitmap needs positive pixel dimensions.
                        var r = VisualTreeHelper.GetDescendantBounds(layerElementContent.Element);
                        if (r.IsEmpty)
                        {
                            r = new Rect(new Size(1, 1));
                        }

                        // 300 / 96 = 3.125, so at 300 dpi the bitmap keeps the element's physical
                        // size. An element 96 units wide becomes 300 pixels, which is one inch at
                        // 300 dpi.
                        const double scale = 3.125; //use high resolution to get maximum picture quality
                        const double dpiX = 300; //the PNG resolution in dots per inch, in the X direction
                        const double dpiY = 300; //  ... and in the Y direction
                        // The casts truncate; for example, a width of 10.5 gives 32.8125, so the
                        // bitmap is 32 pixels wide.
                        rtb = new RenderTargetBitmap(
                            (int)(r.Width * scale), (int)(r.Height * scale), //dimensions of PNG target
                            dpiX, dpiY, //resolution of PNG target
                            PixelFormats.Pbgra32); //standard PNG color format
                        // The element is drawn through a VisualBrush into a rectangle at the
                        // origin with the bounds' size, so any offset in the bounds is dropped and
                        // the content fills the bitmap.
                        var dv = new DrawingVisual(); //drawing surface for layouts
                        using (var dc = dv.RenderOpen()) //drawing context
                        {
                            var vb = new VisualBrush(layerElementContent.Element);
                            dc.DrawRectangle(vb, null, new Rect(new Point(), r.Size));
                        }
                        // The bitmap is rendered and frozen before it is encoded to PNG.
                        rtb.Render(dv);
                        rtb.Freeze(); //make the RenderTargetBitmap thread safe and readonly
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(rtb)); //save the RenderTargetBitmap as a Bitmap Frame
                        using (var fileStream = System.IO.File.Create(tempFileName))
                        {
                            enc.Save(fileStream);
                        }
                        break;
                }

                // Built the same way as the resource names in InjectGraphicLayerElements, so the
                // ImageSource in the markup, the relationship and the created part all name the
                // same part.
                string resourcesPartName = @"/Resources/" + Path.GetFileName(tempFileName);
                ImageInfo imageInfo = ImageHelper.GetImageInfo(tempFileName);
                imagesFiles.Add(imageInfo);

                // используем DPI ImageInfo, а не Scale у GraphicLayerElement, т.к. Scale не учитывает
                // DPI изображения, их нельзя сравнивать напрямую, т.к. в ImageInfo - пиксели, в Scale - доли на 100%.
                var width = imageInfo.Width*96 / imageInfo.HorizontalResolution;
                // Converts pixels back to 96-per-inch units. For example, 300 pixels at 300 dpi
                // gives 96 units, which matches the element's original width after rendering.
                var height = imageInfo.Height * 96 / imageInfo.VerticalResolution;
                // The scaled height and width are used only for bottom and right alignment, where
                // the offset counts inward from the far edge.
                var b1 = height * graphicLayerElement.Scale.Y;
                var b2 = width * graphicLayerElement.Scale.X;

                // Left and Top use the offset as the position. Center adds the offset to half the
                // page, placing the image's top-left corner there. Right and Bottom count the
                // offset from the far edge. For example, a page 816 wide, offset 20 and scaled
                // width 100 give Right x = 816 − 20 − 100 = 696.
                double x = graphicLayerElement.OffsetX;
                double y = graphicLayerElement.OffsetY;
                switch (graphicLayerElement.HorizontalAlignment)
                {
                    case HorizontalAlignment.Center:
                        x = pageWidth/2 + x;
                        break;
                    case HorizontalAlignment.Right:
                        x = pageWidth - x - b2;
                        break;
                }
                switch (graphicLayerElement.VerticalAlignment)
                {
                    case VerticalAlignment.Center:
                        y = pageHeight/2 + y;
                        break;
                    case VerticalAlignment.Bottom:
                        y = pageHeight - y - b1;
                        break;
                }
                // Scales, then translates to (x, y); RotateAt turns the result around (x, y),
                // which is the image's placed top-left corner.
                var matrix = new Matrix(graphicLayerElement.Scale.X, 0, 0, graphicLayerElement.Scale.Y, x, y);
                matrix.RotateAt(graphicLayerElement.Angle, x, y);

                var stringBuilder = new StringBuilder();
                // InvariantCulture keeps '.' as the decimal separator in the six matrix values, as
                // XPS markup requires.
                stringBuilder.AppendFormat(CultureInfo.InvariantCulture,
                                        @"<Canvas RenderTransform=""{0}, {1}, {2}, {3}, {4}, {5}"">",
                                        matrix.M11,
                                        matrix.M12,
                                        matrix.M21,
                                        matrix.M22,
                                        matrix.OffsetX,
                                        matrix.OffsetY, "graphicLayerElement" + graphicLayerElement.ElementId.ToString("N"));

                // A rectangle path exactly width × height, filled by an ImageBrush whose viewbox
                // and viewport equal that rectangle, so the image is drawn at its 96-unit size and
                // the canvas transform does the scaling.
                const string textLayout = @"<Path Data=""F0 M 0, 0 L {0}, 0 {0}, {1} 0, {1}Z"">
                                <Path.Fill>
                                    <ImageBrush ViewportUnits=""Absolute"" TileMode=""None"" ViewboxUnits=""Absolute"" Viewbox=""0,0,{0},{1}"" Viewport=""0,0,{0},{1}"" ImageSource=""{2}"" />
                                </Path.Fill>
                                </Path>";
                // The en-US culture also writes '.' decimals into the path data and brush
                // rectangles.
                string textString = string.Format(new CultureInfo("en-US"), textLayout, width, height, resourcesPartName);
                stringBuilder.Append(textString);

                stringBuilder.Append(@"</Canvas>");
                listLayers.Add(stringBuilder.ToString());
            }
            return listLayers;
        }

        /// <summary>
        /// Maps a zero-based page index across all fixed documents to its page part. It throws when
        /// the index is at or past the package's page count, and returns null when no fixed
        /// document covers it. For example, with documents of 3 and 5 pages, index 4 skips the
        /// first document (4 − 3 = 1) and resolves the second document's PageContent[1].
        /// </summary>
        private static PackagePart GetSourcePagePart(Package sourcePackage, int pageNumber)
        {
            var sourceFixedPages = sourcePackage.GetPages();
            if (pageNumber >= sourceFixedPages.Count)
                throw new Exception(string.Format("Page {0} not found", pageNumber + 1));

            // Fixed documents are found by content type and walked in the order GetParts lists
            // them.
            var listSourcePart = sourcePackage
                .GetParts()
                .Where(
                    sourcePart =>
                        sourcePart.ContentType ==
                        "application/vnd.ms-package.xps-fixeddocument+xml")
                .ToList();

            for (int i = 0; i < listSourcePart.Count; i++)
            {
                PackagePart sourcePart = listSourcePart[i];
                if (sourcePart == null)
                {
                    continue;
                }

                using (Stream sourcePartStream = sourcePart.GetStream())
                {
                    XElement documentContentRoot = XElement.Load(sourcePartStream);
                    XNamespace defaultNameSpace = documentContentRoot.GetDefaultNamespace();
                    var pageContents = documentContentRoot.Descendants(defaultNameSpace + "PageContent").ToList();
                    // This document is too short, so its page count is subtracted and the search
                    // moves on to the next document.
                    if (pageNumber >= pageContents.Count)
                    {
                        pageNumber -= pageContents.Count;
                        continue;
                    }
                    XElement pageContent = pageContents.ElementAtOrDefault(pageNumber);
                    if (pageContent == null)
                        throw new Exception(string.Format("Page {0} not found", pageNumber + 1));

                    // The Source attribute is relative to the fixed document part, so it is resolved
                    // against that part's URI.
                    var pageToRotateName = pageContent.Attribute("Source").Value;
                    var pageToRotateUri = PackUriHelper.ResolvePartUri(sourcePart.Uri, new Uri(pageToRotateName, UriKind.Relative));

                    // ComparePartUri compares normalized part URIs, so the match does not depend
                    // on exact string spelling.
                    var pageToRotate = sourceFixedPages
                        .FirstOrDefault(p => PackUriHelper.ComparePartUri(p.Uri, pageToRotateUri) == 0);

                    if (pageToRotate == null)
                        throw new Exception(string.Format("Page {0} not found", pageNumber + 1));
                    return pageToRotate;
                }
            }

            return null;
        }


        /// <summary>
        /// Derives a label from the TextBlock and renders it against a 0 × 0 page, so centre, right
        /// and bottom alignment are computed relative to that zero-sized page.
        /// </summary>
        public static Tuple<string, Uri, Stream, int> GenerateGlyphsFromTextBlock(TextBlock textBlock)
        {
            return GenerateGlyphsFromTextLabel(BarcodeLabelsDrawer.GetTextLabelFromTextBlock(textBlock), textBlock, 0, 0);
        }

        /// <summary>
        /// Returns the markup (an opening Canvas with the label's transform, the Glyphs elements,
        /// and a closing tag), the font part URI, an in-memory copy of the font, and 0 as the page
        /// index. Returns null when the rendered package has no font part.
        /// </summary>
        public static Tuple<string, Uri, Stream, int> GenerateGlyphsFromTextLabel(TextLabel textLabel, 
            TextBlock textBlock, double pageWidth, double pageHeight)
        {
            // Clears the canvas placement so the text lays out at the origin of the temporary
            // page; position and rotation come only from the outer canvas transform.
            Canvas.SetTop(textBlock, 0);
            Canvas.SetLeft(textBlock, 0);
            Canvas.SetRight(textBlock, Double.NaN);
            Canvas.SetBottom(textBlock, Double.NaN);

            StringBuilder canvasString = new StringBuilder();
            // Fragment conformance lets the opening Canvas tag and the copied Glyphs be written as
            // raw text, with the closing tag added separately at the end.
            XmlWriter canvasWriter =
                XmlWriter.Create(canvasString, new XmlWriterSettings 
                {
                    OmitXmlDeclaration = true,
                    ConformanceLevel = ConformanceLevel.Fragment
                });
            // Writes only the opening Canvas tag; it is closed below after the Glyphs are copied.
            GenerateAlignedAndRotatedCanvas(canvasWriter, textLabel, textBlock, pageWidth, pageHeight);

            //write to page.

            using (var resultPackage = WriteToEmptyXpsPackage(new[] {textBlock}, pageWidth, pageHeight))
            {
                // The generated page markup and its font are found by content type in the
                // temporary package.
                var pageXml = resultPackage.GetParts().FirstOrDefault(
                    p => p.ContentType == "application/vnd.ms-package.xps-fixedpage+xml");
                var fontPart = resultPackage.GetParts().FirstOrDefault(
                    p => p.ContentType == "application/vnd.ms-package.obfuscated-opentype");

                if (fontPart != null)
                {
                    // Copying the font into memory keeps its bytes usable after the temporary
                    // package is disposed at the end of the using block.
                    var memStream = IoUtils.CreateMemoryStream(fontPart.GetStream());
                    using (var xmlReader = XmlReader.Create(pageXml.GetStream()))
                    {
                        while (xmlReader.Read())
                        {
                            // ReadOuterXml moves the reader past the element it returns, so
                            // consecutive Glyphs siblings are copied one after another; any other
                            // node on the page is not copied.
                            while (xmlReader.Name.Equals("Glyphs"))
                            {
                                canvasWriter.WriteRaw(xmlReader.ReadOuterXml());
                            }
                        }
                        // Closes the Canvas opened by GenerateAlignedAndRotatedCanvas.
                        canvasWriter.WriteRaw("</Canvas>");
                        canvasWriter.Close();
                        return new Tuple<string, Uri, Stream, int>(canvasString.ToString(), fontPart.Uri, memStream, 0);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Works out the label's top-left position from its alignments and margin strings, can keep
        /// it on the page, and writes an opening Canvas whose transform translates to that point
        /// and rotates by the label's angle. The size used is the TextBlock's explicit Width and
        /// Height, or the measured text size where those are NaN.
        /// </summary>
        private static void GenerateAlignedAndRotatedCanvas(
            XmlWriter xmlWriter, TextLabel textLabel, TextBlock textBlock, double pageWidth, double pageHeight)
        {
            double x = 0;
            double y = 0;
            Size textSize = BarcodeLabelsDrawer.MeasureTextblock(textBlock, textBlock.Text);
            var textBlockWidth = double.IsNaN(textBlock.Width) ? textSize.Width : textBlock.Width;
            var textBlockHeight = double.IsNaN(textBlock.Height) ? textSize.Height : textBlock.Height;
            Size textBlockSize = new Size(textBlockWidth, textBlockHeight);
            switch (textLabel.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    double tlValue;
                    // The parse result is not checked; the position is taken from whatever value
                    // the helper puts in tlValue.
                    CultureInvariantDoublesParseHelper.TryParseDouble(textLabel.LeftValue, out tlValue);
                    x = tlValue;
                    Canvas.SetLeft(textBlock, 0); break;

                case HorizontalAlignment.Center:
                    double cValue;
                    CultureInvariantDoublesParseHelper.TryParseDouble(textLabel.LeftValue, out cValue);
                    // For example, page width 800, text width 200 and LeftValue "10" give x = 300
                    // + 10 = 310.
                    x = (pageWidth - textBlockWidth) / 2 + cValue;
                    Canvas.SetLeft(textBlock, 0);
                    break;

                case HorizontalAlignment.Right:
                    double trValue;
                    CultureInvariantDoublesParseHelper.TryParseDouble(textLabel.RightValue, out trValue);
                    Canvas.SetRight(textBlock, trValue);
                    // For example, page width 800, RightValue 10 and text width 200 give x = 590.
                    x = pageWidth - trValue - textBlockWidth;
                    break;

                // Stretch leaves x at 0; values outside the enum throw.
                case HorizontalAlignment.Stretch:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            switch (textLabel.VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    double ttValue;
                    CultureInvariantDoublesParseHelper.TryParseDouble(textLabel.TopValue, out ttValue);
                    y = ttValue;
                    Canvas.SetTop(textBlock, 0);
                    break;

                case VerticalAlignment.Center:
                    double tcValue;
                    CultureInvariantDoublesParseHelper.TryParseDouble(textLabel.TopValue, out tcValue);
                    // For example, page height 1000, text height 50 and TopValue "5" give y = 475
                    // + 5 = 480.
                    y = (pageHeight - textBlockHeight) / 2 + tcValue;
                    Canvas.SetTop(textBlock, 0);
                    break;

                case VerticalAlignment.Bottom:
                    double tbValue;
                    CultureInvariantDoublesParseHelper.TryParseDouble(textLabel.BottomValue, out tbValue);
                    Canvas.SetBottom(textBlock, tbValue);
                    // Mirrors the right-alignment case: the offset counts up from the page bottom,
                    // minus the text height.
                    y = pageHeight - tbValue - textBlockHeight;
                    break;

                case VerticalAlignment.Stretch:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Order matters here: CheckX gets the original y, and CheckY gets the x that CheckX
            // has just corrected.
            if (textLabel.KeepWithinPageBounds)
            {
                // correct negative point to withinbonds position
                var correctedPoint = BarcodeLabelsDrawer.CorrectNegativePoint(x, y);
                x = correctedPoint.X; y = correctedPoint.Y;
                x = CheckCoordinatesForAdorners.CheckX(x, y, textBlockSize, new Size(pageWidth, pageHeight), textLabel.Angle);
                y = CheckCoordinatesForAdorners.CheckY(x, y, textBlockSize, new Size(pageWidth, pageHeight), textLabel.Angle);
            }

            // Translation first, then rotation about (x, y), so the label turns around its own
            // top-left corner. For example, 90° at (100, 50) gives M11 ≈ 0, M12 = 1, M21 = −1, M22
            // ≈ 0, and the offset stays (100, 50).
            var matrix = new Matrix(1, 0, 0, 1, x, y);
            matrix.RotateAt(textLabel.Angle, x, y);

            // Writes the opening tag only; the matching end tag is written raw by
            // GenerateGlyphsFromTextLabel.
            xmlWriter.WriteRaw(string.Format(CultureInfo.InvariantCulture, 
                @"<Canvas RenderTransform=""{0}, {1}, {2}, {3}, {4}, {5}"">",
                matrix.M11,
                matrix.M12,
                matrix.M21,
                matrix.M22,
                matrix.OffsetX,
                matrix.OffsetY));          
        }
        
        /// <summary>
        /// Instance wrapper around the static reader, so the size is available through the
        /// interface.
        /// </summary>
        public Size GetFirstPageSizeFromXps(Stream docStream)
        {
            return GetFirstPageSizeS(docStream);
        }

        /// <summary>
        /// Reads Width and Height from the first page's FixedPage element with invariant-culture
        /// parsing. Returns Size.Empty for Stream.Null and 0 for any attribute that is missing.
        /// </summary>
        public static Size GetFirstPageSizeS(Stream docStream)
        {
            if (ReferenceEquals(docStream, Stream.Null))
                return Size.Empty;

            var size = new Size(0, 0);

            using (Package package = Package.Open(docStream))
            using (var xmlReader = XmlReader.Create(GetSourcePagePart(package, 0).GetStream()))
            {

                while (xmlReader.Read())
                {
                    // Name holds the qualified name, so only an unprefixed FixedPage matches. The
                    // NodeType checks skip the end tag, which has the same name but no attributes
                    // to parse.
                    if (xmlReader.Name.Equals("FixedPage"))
                    {
                        var width = xmlReader.GetAttribute("Width");
                        if (width != null)
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                size.Width = double.Parse(width, CultureInfo.InvariantCulture);
                            }
                        }
                        var height = xmlReader.GetAttribute("Height");
                        if (height != null)
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                size.Height = double.Parse(height, CultureInfo.InvariantCulture);
                                // The loop stops once Height is read; Width comes from the same
                                // start tag, so it has already been set by then.
                                break;
                            }
                        }
                    }
                }
            }
            return size;
        }
        /// <summary>
        /// Same reading as GetFirstPageSizeS, but for any zero-based page index across the fixed
        /// documents; an index past the last page throws in GetSourcePagePart.
        /// </summary>
        public static Size GetPageSize(Stream docStream, int pageNumber)
        {
            if (ReferenceEquals(docStream, Stream.Null))
                return Size.Empty;

            var size = new Size(0, 0);

            using (Package package = Package.Open(docStream))
            using (var xmlReader = XmlReader.Create(GetSourcePagePart(package, pageNumber).GetStream()))
            {

                while (xmlReader.Read())
                {
                    if (xmlReader.Name.Equals("FixedPage"))
                    {
                        var width = xmlReader.GetAttribute("Width");
                        if (width != null)
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                size.Width = double.Parse(width, CultureInfo.InvariantCulture);
                            }
                        }
                        var height = xmlReader.GetAttribute("Height");
                        if (height != null)
                        {
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                size.Height = double.Parse(height, CultureInfo.InvariantCulture);
                                break;
                            }
                        }
                    }
                }
            }
            return size;
        }

        /// <summary>
        /// Instance wrapper around GetPageSizes for the interface.
        /// </summary>
        public List<Size> GetPagesSizes(Stream docStream)
        {
            return GetPageSizes(docStream);
        }

        /// <summary>
        /// Returns one size per PageContent whose Source resolves to a page part, in document order
        /// and then page order. Entries that resolve to no part are skipped, so later pages move
        /// down one index. Stream.Null gives an empty list.
        /// </summary>
        public static List<Size> GetPageSizes(Stream docStream)
        {
            if (ReferenceEquals(docStream, Stream.Null))
                return new List<Size>();

            var resultList = new List<Size>();

            using (Package package = Package.Open(docStream))
            {
                var packagePages = package.GetPages();

                var listSourcePart = package
                    .GetParts()
                    .Where(
                        sourcePart =>
                            sourcePart.ContentType ==
                            "application/vnd.ms-package.xps-fixeddocument+xml")
                    .ToList();

                foreach (PackagePart sourcePart in listSourcePart)
                {
                    if (sourcePart == null)
                    {
                        continue;
                    }

                    using (var xmlReader = XmlReader.Create(sourcePart.GetStream()))
                    {
                        XElement documentContentRoot = XElement.Load(xmlReader);
                        XNamespace defaultNameSpace = documentContentRoot.GetDefaultNamespace();
                        var pagesContents = documentContentRoot.Descendants(defaultNameSpace + "PageContent").ToList();

                        foreach (var pageContent in pagesContents)
                        {
                            var pageSourceName = pageContent.Attribute("Source").Value;
                            // Source is relative to the fixed document part, so it is resolved
                            // against that part's URI before it is matched.
                            var pageSourceUri = PackUriHelper.ResolvePartUri(sourcePart.Uri, new Uri(pageSourceName, UriKind.Relative));

                            var destinationPagePart = packagePages
                                .FirstOrDefault(p => PackUriHelper.ComparePartUri(p.Uri, pageSourceUri) == 0);

                            if (destinationPagePart != null)
                            {
                                var pageSize = new Size(0, 0);
                                using (var xmlReaderInner = XmlReader.Create(destinationPagePart.GetStream()))
                                {
                                    while (xmlReaderInner.Read())
                                    {
                                        // Same FixedPage attribute reading as GetFirstPageSizeS;
                                        // the inner break ends only this page's read.
                                        if (xmlReaderInner.Name.Equals("FixedPage"))
                                        {
                                            var width = xmlReaderInner.GetAttribute("Width");
                                            if (width != null)
                                            {
                                                if (xmlReaderInner.NodeType == XmlNodeType.Element)
                                                {
                                                    pageSize.Width = double.Parse(width, CultureInfo.InvariantCulture);
                                                }
                                            }
                                            var height = xmlReaderInner.GetAttribute("Height");
                                            if (height != null)
                                            {
                                                if (xmlReaderInner.NodeType == XmlNodeType.Element)
                                                {
                                                    pageSize.Height = double.Parse(height, CultureInfo.InvariantCulture);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                resultList.Add(pageSize);
                            }
                        }
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// Creates a font part at the given URI and copies the stream into it, starting from the
        /// stream's current position. The caller's stream is disposed afterwards, so the tuple
        /// holding it cannot be used again. CreatePartUri needs a relative URI.
        /// </summary>
        private static PackagePart AddFontResourceToPackage(Package resultPackage, Uri fontUri, Stream fontStream)
        {
            PackagePart destFontPart = resultPackage.CreatePart(PackUriHelper.CreatePartUri(fontUri),
                "application/vnd.ms-package.obfuscated-opentype");

            if (destFontPart == null)
                return null;
            using (var outputStream = destFontPart.GetStream())
            {
                // Disposing fontStream here closes the stream owned by the caller's tuple.
                using (fontStream)
                        fontStream.CopyTo(outputStream);
            }
            return destFontPart;
        }

        /// <summary>
        /// Returns an empty string when there are no labels; otherwise returns a named canvas with
        /// an identity transform that holds each tuple's markup unchanged and in order.
        /// </summary>
        private static string GetLabelsInCanvas(List<Tuple<string, Uri, Stream, int>> textLabels, string textBlockCanvasName)
        {
            if (textLabels == null || textLabels.Count == 0)
                return "";
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, @"<Canvas Name=""{0}"" RenderTransform=""1, 0, 0, 1, 0, 0"">", textBlockCanvasName);
            foreach (var tuple in textLabels)
            {
                stringBuilder.Append(tuple.Item1);
            }
            stringBuilder.Append(@"</Canvas>");
            return stringBuilder.ToString();
            
        }

        /// <summary>
        /// Parses the barcode markup, expects six comma-separated numbers in the root's
        /// RenderTransform, and rotates that matrix by the angle in degrees around its translation.
        /// It writes the result back and rebuilds the tuple with page index 0. For example,
        /// "1,0,0,1,50,80" with 90° becomes about "0,1,-1,0,50,80". Spaces around the numbers are
        /// allowed because double.Parse accepts surrounding whitespace.
        /// </summary>
        private static void RotateBarcodeOnPage(ref Tuple<Tuple<string, Uri, Stream, int>, HorizontalAlignment, VerticalAlignment, double> barcode)
        {
            if (barcode == null || barcode.Item1 == null)
                return; 

            XElement barcodeElement = XElement.Parse(barcode.Item1.Item1);
            XAttribute renderTransform = barcodeElement.Attribute("RenderTransform");

            double[] transformModel = renderTransform.Value.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray<double>();
            Matrix matrix = new Matrix(transformModel[0], transformModel[1], transformModel[2], transformModel[3], transformModel[4], transformModel[5]);
            matrix.RotateAt(barcode.Item4, transformModel[4], transformModel[5]);
            renderTransform.SetValue(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}",matrix.M11, matrix.M12,
                                        matrix.M21,
                                        matrix.M22,
                                        matrix.OffsetX,
                                        matrix.OffsetY));
            barcode = new Tuple<Tuple<string, Uri, Stream, int>, HorizontalAlignment, VerticalAlignment, double>(
                new Tuple<string, Uri, Stream, int>(barcodeElement.ToString(), barcode.Item1.Item2, barcode.Item1.Item3, 0),
                barcode.Item2, barcode.Item3, barcode.Item4);
        }
        
        /// <summary>
        /// Opens a blank one-page XPS of the given size, and loads its page through a PageContent
        /// so the page is laid out. It then places the text blocks on a canvas and writes that
        /// canvas with an XpsDocumentWriter into a new in-memory package. The returned package owns
        /// its MemoryStream, and the caller disposes it.
        /// </summary>
        private static Package WriteToEmptyXpsPackage(IEnumerable<TextBlock> textBlocks, double pageWidth, double pageHeight)
        {
            using (var templatePackage = Package.Open(GetEmptyXps(pageWidth,pageHeight), FileMode.Open, FileAccess.ReadWrite))
            {
                return templatePackage.WithRegistered(CompressionOption.Normal, sourceDocument =>
                {
                    var sourceReader = sourceDocument.FixedDocumentSequenceReader;
                    var resultPackage = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);

                    return resultPackage.WithRegistered(CompressionOption.Normal, resultDoc =>
                    {
                        var docWriter = XpsDocument.CreateXpsDocumentWriter(resultDoc);
                        var doc = sourceReader.FixedDocuments.FirstOrDefault();

                        var page = doc.FixedPages.FirstOrDefault();
                        PageContent pageContent = new PageContent();
                        ((IUriContext) pageContent).BaseUri = PackUriHelper.Create(sourceDocument.Uri, doc.Uri);
                        pageContent.Source = PackUriHelper.GetRelativeUri(doc.Uri, page.Uri);

                        FixedPage fixedPage = pageContent.GetPageRoot(false);
                    
                        double width = fixedPage.Width;
                        double height = fixedPage.Height;
                        Size size = new Size(width, height);
                        fixedPage.Measure(size);
                        fixedPage.Arrange(new Rect(new Point(0, 0), size));
                        fixedPage.UpdateLayout();

                        // The text blocks are arranged on a canvas of the page size, so their
                        // layout matches the frame that the alignment math used.
                        Canvas brandLayer = new Canvas();
                        foreach (TextBlock textBlock in textBlocks)
                        {
                            brandLayer.Children.Add(textBlock);
                            textBlock.Measure(size);
                        }

                        brandLayer.Measure(size);
                        Rect rect = new Rect(new Point(0, 0), size);
                        brandLayer.Arrange(rect);
                        brandLayer.UpdateLayout();
                        // Writing the visual produces a fixed page of Glyphs together with the
                        // font resources they use; GenerateGlyphsFromTextLabel reads both back
                        // out.
                        docWriter.Write(brandLayer);
                        // Detaches the text blocks, because a UIElement can have only one visual
                        // parent and the caller may add the same TextBlock elsewhere later.
                        brandLayer.Children.Clear();

                        return resultPackage;
                    });
                });
            }
        }

        /// <summary>
        /// Builds a minimal XPS with one empty FixedPage of the requested size, writing the numbers
        /// in en-US format. The page, then the document, then the sequence are committed, and the
        /// stream is rewound for Package.Open.
        /// </summary>
        private static MemoryStream GetEmptyXps(double pageWidth, double pageHeight)
        {
            MemoryStream memoryStream = new MemoryStream();
            using (var resultPackage = Package.Open(memoryStream, FileMode.Create, FileAccess.ReadWrite))
            {
                resultPackage.WithRegistered(resultDoc =>
                {
                    var resultDocSrWriter = resultDoc.AddFixedDocumentSequence();
                    var resultFDWriter = resultDocSrWriter.AddFixedDocument();
                    var fixedPage = resultFDWriter.AddFixedPage();
                    var fixedPageStr = string.Format(new CultureInfo("en-US"), @"<FixedPage xmlns=""{0}"" xmlns:x=""{1}"" xml:lang=""und"" Width=""{2}"" Height=""{3}"">
                            <FixedPage.Resources>    
                            </FixedPage.Resources> 
                        </FixedPage>", "http://schemas.microsoft.com/xps/2005/06",
                                        "http://schemas.microsoft.com/xps/2005/06/resourcedictionary-key",
                                        pageWidth,
                                        pageHeight);
                    fixedPage.XmlWriter.WriteRaw(fixedPageStr);
                    fixedPage.Commit();
                    resultFDWriter.Commit();
                    resultDocSrWriter.Commit();
                });
            }
            memoryStream.Position = 0;
            return memoryStream;
        }

        /// <summary>
        /// Keeps only the elements that are not floating, because removeFloating is true.
        /// </summary>
        public static string GetConstantTextLabel(string xmlString)
        {
            return GetFilteredTextLabel(xmlString, true);
        }

        /// <summary>
        /// Keeps only the floating elements, because removeFloating is false.
        /// </summary>
        public static string GetFloatingTextLabel(string xmlString)
        {
            return GetFilteredTextLabel(xmlString, false);
        }

        /// <summary>
        /// Parses the XML and removes the direct child elements that match the predicate. It
        /// returns the remaining XML, or null when no child is left. Null or empty input is
        /// returned as it came.
        /// </summary>
        private static string GetFilteredTextLabel(string xmlString, bool removeFloating)
        {
            if (string.IsNullOrEmpty(xmlString))
                return xmlString;
            XElement allElements = XElement.Parse(xmlString);
            allElements.Elements().Where(Predicate(removeFloating)).Remove();
           
            if (allElements.Elements().Any())
                return allElements.ToString();
            return null;
        }
        /// <summary>
        /// Works on a single element: returns its markup when its Floating flag equals isFloating,
        /// and null otherwise.
        /// </summary>
        private static string GetFilteredBarcode(string xmlString, bool isFloating)
        {
            if (string.IsNullOrEmpty(xmlString))
                return xmlString;

            XElement barcode = XElement.Parse(xmlString);

            if (!Predicate(isFloating)(barcode))
                return null;

            return barcode.ToString();
        }

        /// <summary>
        /// Passing false keeps only non-floating barcodes; the flag's meaning is the reverse of the
        /// one in GetConstantTextLabel, although both keep constant content.
        /// </summary>
        public static string GetConstantBarcode(string xmlString)
        {
            return GetFilteredBarcode(xmlString, false);
        }
        public static string GetFloatingBarcode(string xmlString)
        {
            return GetFilteredBarcode(xmlString, true);
        }

        /// <summary>
        /// Builds a map that holds only the requested names. A null name list gives an empty map,
        /// and a null value map counts as all values missing. A missing or null value becomes ""
        /// when canBeEmpty is set and is left out otherwise. For example, the names [A, B] with
        /// values {A: 1} give {A: 1, B: ""} or just {A: 1}. Duplicate names overwrite the same key.
        /// </summary>
        public static Dictionary<string, object> GetAttributesValues(List<string> attributesNames,
            Dictionary<string, object> attributesValues, bool canBeEmpty)
        {
            var attributesWithValues = new Dictionary<string, object>();
            if (attributesNames == null)
                return attributesWithValues;
            foreach (var attribute in attributesNames)
            {
                object attributeValue = null;
                attributesValues?.TryGetValue(attribute, out attributeValue);

                if (attributeValue == null)
                {
                    if (canBeEmpty)
                        attributeValue = string.Empty;
                    else
                        continue;
                }
                attributesWithValues[attribute] = attributeValue;
            }
            return attributesWithValues;
        }

        /// <summary>
        /// True when the element's Floating attribute is present, non-empty and its boolean value
        /// equals isFloating; a missing attribute counts as false. A value that is not a boolean
        /// makes the cast throw FormatException.
        /// </summary>
        private static Func<XElement, bool> Predicate(bool isFloating)
        {
            return e => (!string.IsNullOrEmpty((string)e.Attribute("Floating")) && (bool)e.Attribute("Floating")) == isFloating;
        }
    }
}
