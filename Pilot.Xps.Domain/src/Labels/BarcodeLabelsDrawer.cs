/*
 * A TextLabel is turned into a live WPF TextBlock, and a few helpers read data back out of a
 * TextBlock. DrawTextBlock protects {…} placeholders by wrapping them in brackets, strips
 * label-only attributes, and loads the rest with XamlReader under the WPF presentation namespace.
 * It then rebuilds the inlines from the label's Value and writes the block's resolved Canvas
 * offsets back into the label. The other helpers copy TextBlock properties into a fresh label,
 * measure a string in the block's font, and clamp a point to non-negative coordinates.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;

namespace Pilot.Xps.Domain.Labels
{
    internal class BarcodeLabelsDrawer
    {
        public static TextBlock DrawTextBlock(TextLabel textLabel)
        {
            // Wrapping each {…} in square brackets keeps XamlReader from reading it as a markup
            // extension, e.g. "{Name}" becomes "[{Name}]"; SetNewText undoes this later.
            var element = XElement.Parse(TextLabel.GetWrappedSquareBrackets(textLabel.TextLabelXElement.ToString()));

            // These are label settings, not TextBlock members, so XamlReader would reject them as
            // unknown. They must be removed before loading.
            TextLabel.RemoveAttribute(element, "Floating");
            TextLabel.RemoveAttribute(element, "HideIfEmptyValue");
            TextLabel.RemoveAttribute(element, "PageRange");
            TextLabel.RemoveAttribute(element, "Angle");
            TextLabel.RemoveAttribute(element, "KeepWithinPageBounds");
            
            var nameTable = new NameTable();

            var nsmgr = new XmlNamespaceManager(nameTable);
            // The empty prefix is bound to the WPF presentation namespace, so label XML written
            // without an xmlns still loads as a TextBlock.
            nsmgr.AddNamespace(string.Empty, "http://schemas.microsoft.com/winfx/2006/xaml/presentation");

            // Whitespace is kept so that spaces inside the text survive loading.
            var settings = new XmlReaderSettings {IgnoreWhitespace = false};
            var context = new XmlParserContext(null, nsmgr, null, XmlSpace.None);

            var textBlock = (TextBlock) XamlReader.Load(XmlReader.Create(new StringReader(element.ToString()), settings, context));
            
            SetNewText(textBlock, textLabel.Value, TextLabel.GetUnwrappedSquareBrackets);

            // A missing or non-numeric offset is replaced by what the loaded block reports.
            // Canvas.GetLeft and its siblings give NaN when unset, and the label setter removes
            // the attribute for NaN.
            if (!double.TryParse(textLabel.LeftValue, out _))
            {
                textLabel.Left = Canvas.GetLeft(textBlock);
            }
            if (!double.TryParse(textLabel.RightValue, out _))
            {
                textLabel.Right = Canvas.GetRight(textBlock);
            }
            if (!double.TryParse(textLabel.TopValue, out _))
            {
                textLabel.Top = Canvas.GetTop(textBlock);
            }
            if (!double.TryParse(textLabel.BottomValue, out _))
            {
                textLabel.Bottom = Canvas.GetBottom(textBlock);
            }

            return textBlock;
        }

        /// <summary>
        /// The label starts from an empty TextBlock, and only the listed properties are copied.
        /// Text is stored as the Text attribute, not as Value.
        /// </summary>
        public static TextLabel GetTextLabelFromTextBlock(TextBlock textBlock)
        {
            return new TextLabel(string.Empty)
            {
                TextWrapping = textBlock.TextWrapping,
                FontSize = textBlock.FontSize,
                FontFamily = textBlock.FontFamily,
                HorizontalAlignment = textBlock.HorizontalAlignment,
                VerticalAlignment = textBlock.VerticalAlignment,
                Width = textBlock.Width,
                Height = textBlock.Height,
                Text = textBlock.Text
            };
        }

        /// <summary>
        /// The value is split at each &lt;LineBreak …/&gt; tag. Regex.Split also returns the
        /// captured group, so each break adds an extra entry, and the index i, which counts every
        /// original inline, stays aligned. For example, inlines Run, LineBreak, Run and the value
        /// "a&lt;LineBreak/&gt;b" give parts ["a", "", "b"], producing Run "a", a LineBreak, then
        /// Run "b".
        /// </summary>
        private static void SetNewText(TextBlock textBlock, string value, System.Func<string, string> wrapFunc)
        {
            // The inlines are snapshotted before Text is assigned, because assigning Text replaces
            // them.
            var inlines = textBlock.Inlines.ToArray();

            var parts = System.Text.RegularExpressions.Regex.Split(value, @"<LineBreak(.*?)/>");
            
            textBlock.Text = parts[0];
            textBlock.Inlines.Clear();

            var i = 0;
            foreach (var inline in inlines)
            {
                if (inline is Run)
                {
                    textBlock.Inlines.Add(wrapFunc.Invoke(parts[i]));
                }

                if (inline is LineBreak)
                {
                    textBlock.Inlines.Add(new LineBreak());
                }

                i++;
            }
        }
        
        /// <summary>
        /// Only the given text is measured, not the block's current content, using the block's font
        /// and its DPI. The brush is needed by the constructor but does not affect the size.
        /// </summary>
        public static Size MeasureTextblock(TextBlock textBlock, string text)
        {
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(textBlock);
            var formattedText = new System.Windows.Media.FormattedText(text,
                System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface(textBlock.FontFamily, 
                            textBlock.FontStyle, 
                            textBlock.FontWeight,
                            textBlock.FontStretch),
                            textBlock.FontSize,
                            System.Windows.Media.Brushes.Black,
                            dpi.PixelsPerDip);

            return new Size(formattedText.Width, formattedText.Height);
        }

        /// <summary>
        /// Negative coordinates are clamped to 0 on each axis separately, e.g. (-5, 12) becomes (0,
        /// 12).
        /// </summary>
        public static Point CorrectNegativePoint(double correctedPointX, double correctedPointY)
        {
            if (correctedPointX < 0)
            {
                correctedPointX = 0;
            }

            if (correctedPointY < 0)
            {
                correctedPointY = 0;
            }

            return new Point(correctedPointX, correctedPointY);
        }
    }
}
