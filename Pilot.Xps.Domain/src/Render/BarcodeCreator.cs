/*
 * Turns text into Code 128 bar geometry and wraps it in canvas markup, either from raw content or
 * from a prepared BarcodeDescription. Encode produces a ZXing bit matrix, and GetEndX scans its
 * first row into runs of dark modules. Each run becomes a filled rectangle whose x coordinates are
 * matrix column indices. GetBarcodeInPathes and GetBarcodeForXps return a tuple: the first item is
 * the markup, the second and third come from XpsWriter.GenerateGlyphsFromTextBlock when a caption
 * is rendered, and the fourth is 0. The instance methods place a BarcodeDescription on the page
 * from its Canvas.Left/Top and its alignment, then nest the bars, an invisible rectangle and the
 * caption inside one scaled canvas.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;
using Pilot.Xps.Domain.Labels;
using Pilot.Xps.Domain.Tools;
using ZXing;
using Path = System.Windows.Shapes.Path;

namespace Pilot.Xps.Domain.Render
{
    class BarcodeCreator : IBarCodeCreator
    {
        /// <summary>
        /// Both GetBarcodeInPathes and GetBarcodeDescription call this. Only row 0 of the result is
        /// read, because every row of a one-dimensional code's matrix is identical.
        /// </summary>
        internal static ZXing.Common.BitMatrix Encode(string content)
        {
            // PureBarcode asks ZXing to leave out its own human-readable text, so any caption
            // comes only from the TextBlock logic below.
            var barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions { PureBarcode = true }
            };
            return barcodeWriter.Encode(content);
        }
        /// <summary>
        /// All string arguments are placed into the markup as given; only barcodeHeight is parsed
        /// as a number, and only when a caption is shown under the bars.
        /// </summary>
        public static Tuple<string, Uri, Stream, int> GetBarcodeInPathes(string content,
            string offsetX, string offsetY, string barcodeHeight, string scale, bool showText, bool textOnly)
        {
            // This starting tuple stays in use when showText is false: its null Uri and Stream are
            // carried into the returned tuple.
            var imagePathAndTextRoute = new Tuple<string, Uri, Stream, int>("", null, null, 0);
            StringBuilder pathBuilder = new StringBuilder();
            var matrix = Encode(content);

            // The RenderTransform is a matrix of the form "scale, 0, 0, scale, offsetX, offsetY",
            // so everything inside is scaled uniformly and then moved to the given offset.
            pathBuilder.AppendFormat(CultureInfo.InvariantCulture, "<Canvas Name=\"barcode\" RenderTransform=\"{2}, 0, 0, {2}, {0}, {1}\">", offsetX, offsetY, scale);
            if (!textOnly)
            {
                // The scan jumps pos to the end of each bar. For a row 1,1,0,1 of width 4,
                // GetEndX(0) returns 2, so the first bar spans x 0..2. The loop then advances pos
                // to 3, and GetEndX(3) returns 4, giving a second bar from x 3 to 4.
                for (int pos = 0; pos < matrix.Width; pos++)
                {
                    if (matrix[pos, 0])
                    {
                        int endPos = GetEndX(matrix, pos);
                        // The rectangle runs from pos to endPos, which is exclusive (the first
                        // light column or the matrix width), and from 0 down to barcodeHeight.
                        pathBuilder.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M {0},0 L {1},0 {1},{2} {0},{2} Z\" Fill=\"#000000\" />", pos, endPos, barcodeHeight);
                        // Setting pos to endPos, which is light or past the end, lets the loop's
                        // increment skip it without missing a bar.
                        pos = endPos;
                    }
                }
            }
            if (showText)
            {
                var textBlock = new TextBlock
                {
                    Text = content,
                    Width = matrix.Width,
                    TextAlignment = TextAlignment.Center
                };
                // In text-only mode the width-constrained TextBlock is replaced with an
                // unconstrained one. The invisible rectangle is then sized from the text alone,
                // not from the matrix width.
                if (textOnly)
                {
                    textBlock = new TextBlock { Text = content, TextAlignment = TextAlignment.Center };
                    imagePathAndTextRoute = XpsWriter.GenerateGlyphsFromTextBlock(textBlock);
                    pathBuilder.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M 0,0 L {0},0 {0},{1} 0,{1} Z\" Opacity=\"0\"/>", textBlock.ActualWidth, textBlock.ActualHeight);
                }
                else
                {
                    // barcodeHeight must parse as an invariant-culture number here. The caption is
                    // moved down by that amount so it sits under the bars.
                    var y = Convert.ToDouble(barcodeHeight, CultureInfo.InvariantCulture);
                    Canvas.SetTop(textBlock, y);
                    imagePathAndTextRoute = XpsWriter.GenerateGlyphsFromTextBlock(textBlock);
                    // The invisible rectangle covers the full bar width and the bars plus the
                    // caption height. With height 50 and caption height 12, it spans
                    // 0..matrix.Width by 0..62.
                    pathBuilder.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M 0,0 L {0},0 {0},{1} 0,{1} Z\" Opacity=\"0\"/>", matrix.Width, textBlock.ActualHeight + y);
                }
                // The glyph markup is added after the bars and the invisible rectangle, inside the
                // same scaled canvas.
                pathBuilder.Append(imagePathAndTextRoute.Item1);
            }
            pathBuilder.Append("</Canvas>");

            // The new tuple keeps the glyph generator's Uri and Stream, replaces the markup with
            // the whole canvas, and forces the int item to 0.
            imagePathAndTextRoute = new Tuple<string, Uri, Stream, int>(pathBuilder.ToString(), imagePathAndTextRoute.Item2, imagePathAndTextRoute.Item3, 0);
            return imagePathAndTextRoute;
        }
        /// <summary>
        /// Unlike GetBarcodeInPathes, all bars are joined into one path geometry, and the result is
        /// a serialized Path element rather than canvas markup.
        /// </summary>
        public static string GetBarcodeDescription(string content, string barcodeHeight, string x, string y)
        {
            StringBuilder pathBuilder = new StringBuilder();
            var matrix = Encode(content);
            for (int pos = 0; pos < matrix.Width; pos++)
            {
                if (matrix[pos, 0])
                {
                    int endPos = GetEndX(matrix, pos);
                    // Each bar adds one closed subpath; the trailing space separates subpaths for
                    // Geometry.Parse.
                    pathBuilder.AppendFormat(CultureInfo.InvariantCulture, "M {0},0 L {1},0 {1},{2} {0},{2} Z ", pos, endPos, barcodeHeight);
                    pos = endPos;
                }
            }
            var path = new Path
            {
                Data = Geometry.Parse(pathBuilder.ToString()),
                Fill = new SolidColorBrush(Color.FromRgb(0, 0, 0)),
            };
            // The comparison is on the string, so only the literal "0" skips the position. A value
            // such as "0.0" is still parsed and set.
            if (!x.Equals("0"))
            {
                Canvas.SetLeft(path, double.Parse(x, CultureInfo.InvariantCulture));
            }
            if (!y.Equals("0"))
            {
                Canvas.SetTop(path, double.Parse(y, CultureInfo.InvariantCulture));
            }
            // The Path is serialized by XamlWriterForGraphicElement.Save with an empty second
            // argument.
            return XamlWriterForGraphicElement.Save(path, "");
        }
        /// <summary>
        /// Returns the exclusive end of the dark run that starts at currentPosX, or matrix.Width if
        /// the run reaches the edge. The caller must pass a column that is dark.
        /// </summary>
        private static int GetEndX(ZXing.Common.BitMatrix matrix, int currentPosX)
        {
            int barWidth = currentPosX + 1;
            while (barWidth < matrix.Width)
            {
                if (!matrix[barWidth, 0])
                {
                    break;
                }
                barWidth++;
            }
            return barWidth;
        }
        /// <summary>
        /// The method dispatches on which parts the description holds. A null description returns
        /// null. When both Barcode and TextBlock are null, no branch matches and the code falls
        /// through to the exception.
        /// </summary>
        public Tuple<string, Uri, Stream, int> GetBarcodeForXps(BarcodeDescription barcode, Size pageSize)
        {
            if (barcode == null)
            {
                return null;
            }
            var result = new StringBuilder();
            if (barcode.Barcode != null && barcode.TextBlock != null)
            {
                return GetCanvasFullBarcode(result, barcode, pageSize);
            }
            if (barcode.Barcode != null && barcode.TextBlock == null)
            {
                return GetCanvasForPathOnlyBarcode(result, barcode, pageSize);
            }
            if (barcode.Barcode == null && barcode.TextBlock != null)
            {
                return GetCanvasForTextOnlyBarcode(result, barcode, pageSize);
            }
            throw new ArgumentNullException("barcode");
        }
        private Tuple<string, Uri, Stream, int> GetCanvasForTextOnlyBarcode(StringBuilder result, BarcodeDescription barcode, Size pageSize)
        {
            // Canvas.GetLeft/GetTop return NaN when no position was set, which is treated as 0.
            double offsetX = double.IsNaN(Canvas.GetLeft(barcode.TextBlock)) ? 0 : Canvas.GetLeft(barcode.TextBlock);
            double offsetY = double.IsNaN(Canvas.GetTop(barcode.TextBlock)) ? 0 : Canvas.GetTop(barcode.TextBlock);
            var imagePathAndTextRoute = XpsWriter.GenerateGlyphsFromTextBlock(barcode.TextBlock);

            string captionMarkup;

            // Left alignment (the enum's default) and Stretch fall through both switches, which
            // keeps the explicit offset. Center with page width 800, text width 120 and offset 10
            // gives (800-120)/2+10 = 350. Right gives 800+10-120 = 690.
            switch (barcode.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    offsetX = (pageSize.Width - barcode.TextBlock.DesiredSize.Width) / 2 + offsetX;
                    break;
                case HorizontalAlignment.Right:
                    offsetX = pageSize.Width + offsetX - barcode.TextBlock.DesiredSize.Width;
                    break;
            }

            switch (barcode.VerticalAlignment)
            {
                case VerticalAlignment.Center:
                    offsetY = (pageSize.Height - barcode.TextBlock.DesiredSize.Height) / 2 + offsetY;
                    break;
                case VerticalAlignment.Bottom:
                    offsetY = pageSize.Height + offsetY - barcode.TextBlock.DesiredSize.Height;
                    break;
            }
            result.AppendFormat(CultureInfo.InvariantCulture, "<Canvas Name=\"barcode\" RenderTransform=\"{2}, 0, 0, {2}, {0}, {1}\">",
                offsetX.ToString(CultureInfo.InvariantCulture), offsetY.ToString(CultureInfo.InvariantCulture), barcode.Scale);

            // The caption's own RenderTransform is reset to identity, because the outer canvas
            // already carries the position and scale.
            captionMarkup = imagePathAndTextRoute.Item1;

            // The glyph markup must parse as a single XML element that has a RenderTransform
            // attribute; otherwise parsing throws, or the attribute is null.
            var captionElement = XElement.Parse(captionMarkup);
            var renderAttribute = captionElement.Attribute("RenderTransform");
            renderAttribute.Value = "1, 0, 0, 1, 0, 0";
            captionMarkup = captionElement.ToString();

            result.Append(captionMarkup);

            result.Append("</Canvas>");
            imagePathAndTextRoute = new Tuple<string, Uri, Stream, int>(result.ToString(), imagePathAndTextRoute.Item2, imagePathAndTextRoute.Item3, 0);
            return imagePathAndTextRoute;
        }
        private Tuple<string, Uri, Stream, int> GetCanvasForPathOnlyBarcode(StringBuilder result, BarcodeDescription barcode, Size pageSize)
        {
            // Placement uses the barcode Path's Canvas.Left/Top. Alignment is measured against the
            // right or bottom edge of the geometry bounds, not the bounds' width, so any origin
            // offset in the data counts as part of the size.
            double offsetX = double.IsNaN(Canvas.GetLeft(barcode.Barcode)) ? 0 : Canvas.GetLeft(barcode.Barcode);
            double offsetY = double.IsNaN(Canvas.GetTop(barcode.Barcode)) ? 0 : Canvas.GetTop(barcode.Barcode);

            switch (barcode.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    // Example: page width 800, bounds right edge 200 and offset 10 give
                    // (800-200)/2+10 = 310 for Center, or 800+10-200 = 610 for Right.
                    offsetX = (pageSize.Width - barcode.Barcode.Data.Bounds.BottomRight.X) / 2 + offsetX;
                    break;
                case HorizontalAlignment.Right:
                    offsetX = pageSize.Width + offsetX - barcode.Barcode.Data.Bounds.BottomRight.X;
                    break;
            }

            switch (barcode.VerticalAlignment)
            {
                case VerticalAlignment.Center:
                    offsetY = (pageSize.Height - barcode.Barcode.Data.Bounds.BottomRight.Y) / 2 + offsetY;
                    break;
                case VerticalAlignment.Bottom:
                    offsetY = pageSize.Height + offsetY - barcode.Barcode.Data.Bounds.BottomRight.Y;
                    break;
            }
            result.AppendFormat(CultureInfo.InvariantCulture, "<Canvas Name=\"barcode\" RenderTransform=\"{2}, 0, 0, {2}, {0}, {1}\">",
            offsetX.ToString(CultureInfo.InvariantCulture), offsetY.ToString(CultureInfo.InvariantCulture), barcode.Scale);
            // The geometry is written through its string form, so Data must convert back to path
            // markup.
            result.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"{0}\" Fill=\"#000000\" />", barcode.Barcode.Data);
            // The invisible rectangle runs from the origin to the right and bottom edges of the
            // bar bounds. It has no caption and no glyph resources, so the Uri and Stream are
            // null.
            result.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M 0,0 L {0},0 {0},{1} 0,{1} Z\" Opacity=\"0\"/>", barcode.Barcode.Data.Bounds.TopRight.X, barcode.Barcode.Data.Bounds.Bottom);
            result.Append("</Canvas>");
            return new Tuple<string, Uri, Stream, int>(result.ToString(), null, null, 0);
        }
        /// <summary>
        /// Only the bars' size is used for alignment, even though the caption adds height below
        /// them.
        /// </summary>
        private Tuple<string, Uri, Stream, int> GetCanvasFullBarcode(StringBuilder result, BarcodeDescription barcode, Size pageSize)
        {
            double offsetX = double.IsNaN(Canvas.GetLeft(barcode.Barcode)) ? 0 : Canvas.GetLeft(barcode.Barcode);
            double offsetY = double.IsNaN(Canvas.GetTop(barcode.Barcode)) ? 0 : Canvas.GetTop(barcode.Barcode);

            switch (barcode.HorizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    offsetX = (pageSize.Width - barcode.Barcode.Data.Bounds.BottomRight.X) / 2 + offsetX;
                    break;
                case HorizontalAlignment.Right:
                    offsetX = pageSize.Width + offsetX - barcode.Barcode.Data.Bounds.BottomRight.X;
                    break;
            }

            switch (barcode.VerticalAlignment)
            {
                case VerticalAlignment.Center:
                    offsetY = (pageSize.Height - barcode.Barcode.Data.Bounds.BottomRight.Y) / 2 + offsetY;
                    break;
                case VerticalAlignment.Bottom:
                    offsetY = pageSize.Height + offsetY - barcode.Barcode.Data.Bounds.BottomRight.Y;
                    break;
            }
            result.AppendFormat(CultureInfo.InvariantCulture, "<Canvas Name=\"barcode\" RenderTransform=\"{2}, 0, 0, {2}, {0}, {1}\">",
            offsetX.ToString(CultureInfo.InvariantCulture), offsetY.ToString(CultureInfo.InvariantCulture), barcode.Scale);

            result.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"{0}\" Fill=\"#000000\" />", barcode.Barcode.Data);
            //measurings of textblock height and textblock shift compensatoin
            var imagePathAndTextRoute = XpsWriter.GenerateGlyphsFromTextBlock(barcode.TextBlock);
            // The invisible rectangle's height adds the caption's ActualHeight below the bars, so
            // the whole bars-plus-caption block is covered.
            var width = barcode.Barcode.Data.Bounds.TopRight.X;
            var height = barcode.Barcode.Data.Bounds.Bottom + barcode.TextBlock.ActualHeight;
            result.AppendFormat(CultureInfo.InvariantCulture, "<Path Data=\"M 0,0 L {0},0 {0},{1} 0,{1} Z\" Opacity=\"0\"/>", width, height);
            string captionMarkup = imagePathAndTextRoute.Item1;
            double realTextblockWidth = barcode.TextBlock.ActualWidth;
            // The caption is centred under the bars. With bars 200 wide and text 120 wide, the
            // shift is (200-120)/2 = 40.
            double captionShiftX = (barcode.Barcode.Data.Bounds.TopRight.X - realTextblockWidth) / 2;

            var captionElement = XElement.Parse(captionMarkup);
            var renderAttribute = captionElement.Attribute("RenderTransform");
            // The caption's transform is replaced by a plain translation to the centring shift and
            // to the bottom of the bars, relative to the outer canvas.
            renderAttribute.Value = string.Format(CultureInfo.InvariantCulture,"1, 0, 0, 1, {0}, {1}", captionShiftX, barcode.Barcode.Data.Bounds.Bottom);
            captionMarkup = captionElement.ToString();

            result.Append(captionMarkup);

            result.Append("</Canvas>");
            imagePathAndTextRoute = new Tuple<string, Uri, Stream, int>(result.ToString(), imagePathAndTextRoute.Item2, imagePathAndTextRoute.Item3, 0);
            return imagePathAndTextRoute;
        }
        /// <summary>
        /// The explicit interface member forwards to the static method, so both entry points behave
        /// the same.
        /// </summary>
        Tuple<string, Uri, Stream, int> IBarCodeCreator.GetBarcodeInPathes(string content,
            string offsetX, string offsetY, string barcodeHeight, string scale, bool showText, bool textOnly)
        {
            return GetBarcodeInPathes(content, offsetX, offsetY, barcodeHeight, scale, showText, textOnly);
        }
    }
}
