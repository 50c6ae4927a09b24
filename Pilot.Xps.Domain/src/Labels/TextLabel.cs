/*
 * A TextBlock XML element is wrapped, and its attributes are exposed as typed properties that read
 * and write TextLabelXElement directly. The constructor normalizes the XML through
 * TextBlockXamlHandler, keeps the extracted text as Value, parses the element, and then gives the
 * side the label is aligned to a default offset of 0. Getters mostly fall back to defaults on
 * missing or unknown values (Left, Top, NoWrap, Arial, 0), while TextAlignment and the enum
 * setters throw ArgumentOutOfRangeException. The static helpers wrap and unwrap {…} placeholders
 * in square brackets and remove attributes; BarcodeLabelsDrawer uses them before and after loading
 * XAML.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using Welletec.Pilot.Common;
using Pilot.Xps.Domain.Render;

namespace Pilot.Xps.Domain.Labels
{
    internal class TextLabel
    {
        public TextLabel(string xml)
        {
            // A null or empty xml gives an empty TextBlock. XElement.Parse below throws on
            // malformed XML.
            var textBlockXamlHandler = new TextBlockXamlHandler(xml);
            Value = textBlockXamlHandler.Value;

            xml = textBlockXamlHandler.GetNormalTextBlockXaml();
            var element = GetXElement(xml);
            TextLabelXElement = element;
            
            // This must come after TextLabelXElement is set, because every getter it calls reads
            // that element.
            SetBaseSides();
        }

        /// <summary>
        /// An offset of 0 is added only on the side the label aligns to, and only when that side
        /// has no attribute. For example, &lt;TextBlock HorizontalAlignment="Right"/&gt; gains
        /// Canvas.Right="0" and, because a missing VerticalAlignment reads as Top, Canvas.Top="0".
        /// Center and Stretch get no offsets.
        /// </summary>
        private void SetBaseSides()
        {
            switch (HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    if (string.IsNullOrEmpty(LeftValue))
                    {
                        Left = 0;
                    }
                    break;
                case HorizontalAlignment.Right:
                    if (string.IsNullOrEmpty(RightValue))
                    {
                        Right = 0;
                    }
                    break;
                case HorizontalAlignment.Center:
                case HorizontalAlignment.Stretch:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            switch (VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    if (string.IsNullOrEmpty(TopValue))
                    {
                        Top = 0;
                    }
                    break;
                case VerticalAlignment.Bottom:
                    if (string.IsNullOrEmpty(BottomValue))
                    {
                        Bottom = 0;
                    }
                    break;
                case VerticalAlignment.Center:
                case VerticalAlignment.Stretch:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// This is the normalized element produced by TextBlockXamlHandler, with the text as
        /// content and no Text attribute. Every property below reads or writes it.
        /// </summary>
        public XElement TextLabelXElement { get; }

        public TextWrapping TextWrapping
        {
            get { return GetWrapAttribute("TextWrapping"); }

            set { SetWrapValue("TextWrapping", value); }
        }

        /// <summary>
        /// A missing or unparsable size reads as 0.
        /// </summary>
        public double FontSize
        {
            get { return GetDoubleAttribute("FontSize");}

            set { SetAttributeValue("FontSize", value); }
        }

        /// <summary>
        /// A missing or empty name reads as Arial. The setter stores the family's string form.
        /// </summary>
        public FontFamily FontFamily
        {
            get
            {
                var fontName = GetStringAttribute("FontFamily");
                if (string.IsNullOrEmpty(fontName))
                {
                    return new FontFamily("Arial");
                }
                return new FontFamily(fontName);
            }

            set { SetFontAttributeValue("FontFamily", value); }
        }

        /// <summary>
        /// A missing or unknown value reads as Left. Stretch is written as "Left", so it does not
        /// survive a round trip; VerticalAlignment does the same with Top.
        /// </summary>
        public HorizontalAlignment HorizontalAlignment
        {
            get { return GetHorizontalAlignmentAttribute("HorizontalAlignment"); }

            set { SetHorizontalAlignmentAttribute("HorizontalAlignment", value); }
        }

        public VerticalAlignment VerticalAlignment
        {
            get { return GetVerticalAlignmentAttribute("VerticalAlignment"); }

            set { SetVerticalAlignmentAttribute("VerticalAlignment", value); }
        }

        /// <summary>
        /// bool.Parse accepts "True" or "False" in any letter case and throws FormatException on
        /// other text. A missing attribute reads as false.
        /// </summary>
        public bool Floating
        {
            get { return GetBoolAttribute("Floating"); }
            set { SetAttributeValue("Floating", value); }
        }

        public double Width
        {
            get { return GetDoubleAttribute("Width"); }
            set { SetAttributeValue("Width", value); }
        }

        public double Height
        {
            get { return GetDoubleAttribute("Height"); }
            set { SetAttributeValue("Height", value); }
        }

        public bool HideIfEmptyValue
        {
            get { return GetBoolAttribute("HideIfEmptyValue"); }
            set { SetAttributeValue("HideIfEmptyValue", value); }
        }

        /// <summary>
        /// This is the raw attribute string, null when absent. Setting null removes the attribute.
        /// </summary>
        public string PageRange { get { return GetStringAttribute("PageRange"); } set { SetAttributeValue("PageRange", value); } }

        public double Angle
        {
            get
            {
                var attribute = GetDoubleAttribute("Angle");
                // GetDoubleAttribute already maps missing and unparsable values to 0, but a stored
                // "NaN" parses to NaN, so this check turns that into 0 as well.
                return double.IsNaN(attribute) ? 0 : attribute;
            }

            set { SetAttributeValue("Angle", value); }
        }

        /// <summary>
        /// These raw strings are null when the attribute is absent, so callers can tell a missing
        /// offset from an explicit "0", which the double getters cannot.
        /// </summary>
        public string TopValue { get { return GetStringAttribute("Canvas.Top"); } }

        public string LeftValue { get { return GetStringAttribute("Canvas.Left"); } }

        public string RightValue { get { return GetStringAttribute("Canvas.Right"); } }

        public string BottomValue { get { return GetStringAttribute("Canvas.Bottom"); } }

        /// <summary>
        /// These offsets are write-only. A NaN removes the attribute, which is how a WPF offset
        /// that was never set is cleared.
        /// </summary>
        public double Top { set { SetOffsetAttributeDouble("Canvas.Top", value); } }

        public double Left { set { SetOffsetAttributeDouble("Canvas.Left", value); } }

        public double Right { set { SetOffsetAttributeDouble("Canvas.Right", value); } }

        public double Bottom { set { SetOffsetAttributeDouble("Canvas.Bottom", value); } }

        /// <summary>
        /// This is the Text attribute, separate from Value. Because the handler strips Text from
        /// the element, it reads null until something sets it.
        /// </summary>
        public string Text
        {
            get { return GetStringAttribute("Text"); }
            set { SetAttributeValue("Text", value); }
        }

        public bool KeepWithinPageBounds { get { return GetBoolAttribute("KeepWithinPageBounds"); } }

        /// <summary>
        /// This is the text taken by TextBlockXamlHandler: the element content, or the Text
        /// attribute when the content was empty.
        /// </summary>
        public string Value { get; }

        public TextAlignment TextAlignment
        {
            // Unlike the other enum getters, a missing or unknown value throws
            // ArgumentOutOfRangeException instead of falling back.
            get { return GetTextAlignmentAttribute("TextAlignment"); }
            set { SetTextAlignmentAttribute("TextAlignment", value); }
        }

        /// <summary>
        /// Afterwards the Left, Top, Right and Bottom value getters return null. The center offsets
        /// are removed too.
        /// </summary>
        public void ClearOffsetsToLabel()
        {
            RemoveAttribute(TextLabelXElement, "Canvas.Left");
            RemoveAttribute(TextLabelXElement, "Canvas.Top");
            RemoveAttribute(TextLabelXElement, "Canvas.Bottom");
            RemoveAttribute(TextLabelXElement, "Canvas.Right");
            RemoveAttribute(TextLabelXElement, "Canvas.Center.X");
            RemoveAttribute(TextLabelXElement, "Canvas.Center.Y");
        }

        /// <summary>
        /// Each {…} pair is wrapped separately because the match is non-greedy, e.g. "{a} and {b}"
        /// becomes "[{a}] and [{b}]".
        /// </summary>
        public static string GetWrappedSquareBrackets(string str)
        {
            const string reg = @"(?<match>(\{(.*?)\}))";
            const string wrap = "[${match}]";
            return System.Text.RegularExpressions.Regex.Replace(str, reg, wrap);
        }

        /// <summary>
        /// Only brackets that directly enclose braces are removed, e.g. "[{Name}]" becomes "{Name}"
        /// while "[x]" stays as it is.
        /// </summary>
        public static string GetUnwrappedSquareBrackets(string str)
        {
            const string reg = @"(\[\{(?<match>(.*?))\}\])";
            const string wrap = "{${match}}";
            return System.Text.RegularExpressions.Regex.Replace(str, reg, wrap);
        }

        /// <summary>
        /// Does nothing when the attribute is missing.
        /// </summary>
        public static void RemoveAttribute(XElement element, string attrName)
        {
            element.Attribute(attrName)?.Remove();
        }

        private XElement GetXElement(string xml) => XElement.Parse(xml);

        #region Wrap/Binding xaml markup extensions to/from xaml attributes

        private HorizontalAlignment GetHorizontalAlignmentAttribute(string attributeName)
        {
            switch (GetStringAttribute(attributeName))
            {
                case "Left":
                    return HorizontalAlignment.Left;

                case "Right":
                    return HorizontalAlignment.Right;

                case "Center":
                    return HorizontalAlignment.Center;

                default:
                    return HorizontalAlignment.Left;
            }
        }

        private VerticalAlignment GetVerticalAlignmentAttribute(string attributeName)
        {
            switch (GetStringAttribute(attributeName))
            {
                case "Top":
                    return VerticalAlignment.Top;

                case "Bottom":
                    return VerticalAlignment.Bottom;

                case "Center":
                    return VerticalAlignment.Center;

                default:
                    return VerticalAlignment.Top;
            }
        }
        
        private TextAlignment GetTextAlignmentAttribute(string attributeName)
        {
            var str = GetStringAttribute(attributeName);
            switch (str)
            {
                case "Left":
                    return TextAlignment.Left;

                case "Right":
                    return TextAlignment.Right;

                case "Center":
                    return TextAlignment.Center;

                case "Justify":
                    return TextAlignment.Justify;

                default:
                    throw new ArgumentOutOfRangeException(nameof(str), str, null);
            }
        }

        private void SetTextAlignmentAttribute(string attributeName, TextAlignment textAlignment)
        {
            switch (textAlignment)
            {
                case TextAlignment.Left:
                    SetAttributeValue(attributeName, "Left");
                    break;

                case TextAlignment.Right:
                    SetAttributeValue(attributeName, "Right");
                    break;

                case TextAlignment.Center:
                    SetAttributeValue(attributeName, "Center");
                    break;

                case TextAlignment.Justify:
                    SetAttributeValue(attributeName, "Justify");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(textAlignment), textAlignment, null);
            }
        }

        private void SetHorizontalAlignmentAttribute(string attributeName, HorizontalAlignment horizontalAlignment)
        {
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    SetAttributeValue(attributeName, "Left");
                    break;

                case HorizontalAlignment.Center:
                    SetAttributeValue(attributeName, "Center");
                    break;

                case HorizontalAlignment.Right:
                    SetAttributeValue(attributeName, "Right");
                    break;

                case HorizontalAlignment.Stretch:
                    SetAttributeValue(attributeName, "Left");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(horizontalAlignment), horizontalAlignment, null);
            }
        }

        private void SetVerticalAlignmentAttribute(string attributeName, VerticalAlignment verticalAlignment)
        {
            switch (verticalAlignment)
            {
                case VerticalAlignment.Top:
                    SetAttributeValue(attributeName, "Top");
                    break;

                case VerticalAlignment.Center:
                    SetAttributeValue(attributeName, "Center");
                    break;

                case VerticalAlignment.Bottom:
                    SetAttributeValue(attributeName, "Bottom");
                    break;

                case VerticalAlignment.Stretch:
                    SetAttributeValue(attributeName, "Top");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(verticalAlignment), verticalAlignment, null);
            }
        }

        /// <summary>
        /// A missing or unknown value reads as NoWrap.
        /// </summary>
        private TextWrapping GetWrapAttribute(string attributeName)
        {
            switch (GetStringAttribute(attributeName))
            {
                case "WrapWithOverflow":
                    return TextWrapping.WrapWithOverflow;

                case "NoWrap":
                    return TextWrapping.NoWrap;

                case "Wrap":
                    return TextWrapping.Wrap;

                default:
                    return TextWrapping.NoWrap;
            }
        }

        private void SetWrapValue(string attributeName, TextWrapping textWrapping)
        {
            switch (textWrapping)
            {
                case TextWrapping.WrapWithOverflow:
                    SetAttributeValue(attributeName, "WrapWithOverflow");
                    break;

                case TextWrapping.NoWrap:
                    SetAttributeValue(attributeName, "NoWrap");
                    break;

                case TextWrapping.Wrap:
                    SetAttributeValue(attributeName, "Wrap");
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(textWrapping), textWrapping, null);
            }
        }

        private bool GetBoolAttribute(string attributeName)
        {
            var attribute = TextLabelXElement.Attribute(attributeName);
            return attribute != null && bool.Parse(attribute.Value);
        }

        /// <summary>
        /// Returns null when the attribute is missing.
        /// </summary>
        private string GetStringAttribute(string attributeName) => TextLabelXElement.Attribute(attributeName)?.Value;

        /// <summary>
        /// Missing and unparsable values both read as 0, so 0 cannot be told apart from absent.
        /// Parsing uses the invariant culture, the form in which XML stores numbers.
        /// </summary>
        private double GetDoubleAttribute(string attributeName)
        {
            var attribute = TextLabelXElement.Attribute(attributeName);
            if (attribute == null)
            {
                return 0.0d;
            }

            if (!double.TryParse(attribute.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            {
                return 0.0d;
            }

            return value;
        }

        private void SetOffsetAttributeDouble(string attributeName, double value)
        {
            // NaN stands for "no offset" and removes the attribute instead of writing "NaN".
            if (double.IsNaN(value))
            {
                TextLabelXElement.Attribute(attributeName)?.Remove();
            }
            else
            {
                // XElement stores doubles in invariant XML form, which GetDoubleAttribute reads.
                TextLabelXElement.SetAttributeValue(attributeName, value);
            }
        }

        /// <summary>
        /// XAttribute converts the value to text, so a bool is stored as "true" or "false" and a
        /// double in invariant form, e.g. 12.5 as "12.5". A new attribute is appended after the
        /// existing ones.
        /// </summary>
        private void SetAttributeValue<T>(string attrName, T value)
        {
            var attr = TextLabelXElement.Attribute(attrName);

            // A null value removes the attribute, or leaves it missing.
            if (attr != null || value == null)
            {
                TextLabelXElement.SetAttributeValue(attrName, value);
            }
            else
            {
                attr = new XAttribute(attrName, value);
                TextLabelXElement.Add(attr);
            }
        }

        private void SetFontAttributeValue(string attrName, FontFamily fontFamily) => SetAttributeValue(attrName, fontFamily.ToString());

        #endregion
    }
}
