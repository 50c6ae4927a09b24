/*
 * A list of TextLabels is built from the TextBlock elements directly under an XML root, and layout
 * can be transferred between two such lists. XML that cannot be parsed leaves the list empty.
 * SetTextLabelsOffsets copies position and alignment attributes from this list's labels onto
 * another list's labels by index, writing straight into that list's elements. ClearOffsetsToLabels
 * strips every Canvas offset from each label.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Pilot.Xps.Domain.Labels
{
    internal class TextLabelList : List<TextLabel>
    {
        public TextLabelList(string xml)
        {
            // A null result from TryParseXml leaves the list empty.
            var element = XpsTools.TryParseXml(xml);

            if (element == null)
            {
                return;
            }
            var list = new List<TextLabel>();

            // Only direct children named TextBlock, with no namespace, are taken.
            var textBlocks = element.Elements("TextBlock");

            foreach (var textBlock in textBlocks)
            {
                if (string.IsNullOrEmpty(textBlock.Value))
                {
                    // An element with no text, such as <TextBlock FontSize="10"/>, is written as
                    // <TextBlock FontSize="10"></TextBlock> before it reaches TextLabel.
                    textBlock.Value = string.Empty;
                }

                var textLabel = new TextLabel(textBlock.ToString());
                list.Add(textLabel);
            }

            Clear();
            AddRange(list);
        }

        public TextLabelList(List<TextLabel> list)
        {
            Clear();
            // ToList gives this list its own copy of the references, but the TextLabel objects are
            // shared with the source list.
            AddRange(list.ToList());
        }

        public TextLabelList()
        {
            Clear();
        }

        public void ClearOffsetsToLabels()
        {
            foreach (var item in this)
            {
                item.ClearOffsetsToLabel();
            }
        }

        /// <summary>
        /// Canvas.Left, Canvas.Top, VerticalAlignment and HorizontalAlignment are copied from this
        /// list's i-th label onto the other list's i-th element; Canvas.Right and Canvas.Bottom are
        /// not copied. For example, with 2 labels here and 3 there, the first two are updated and
        /// the third is untouched.
        /// </summary>
        public void SetTextLabelsOffsets(TextLabelList textLabelsToMove)
        {
            // Labels are matched by position, not by name; labels past the end of this list have
            // nothing to copy and are left as they are.
            var textLabelToMoveNames = textLabelsToMove.Select(x => x.TextLabelXElement).Take(Count);

            // An empty source list leaves the target unchanged.
            if (!this.Any())
            {
                return;
            }

            var i = 0;
            foreach (var element in textLabelToMoveNames)
            {
                if (string.IsNullOrEmpty(element.Value))
                {
                    element.Value = string.Empty;
                }

                // Each call walks the list from the start.
                var shadow = this.Select(x => x.TextLabelXElement).ElementAt(i);

                // Only attributes present on the source are copied. An absent one leaves the
                // target's own value in place.
                var leftAttribute = shadow.Attribute("Canvas.Left");
                if (leftAttribute != null)
                {
                    element.SetAttributeValue("Canvas.Left", leftAttribute.Value);
                }
                var topAttribute = shadow.Attribute("Canvas.Top");
                if (topAttribute != null)
                {
                    element.SetAttributeValue("Canvas.Top", topAttribute.Value);
                }

                var verticalAlignmentAttribute = shadow.Attribute("VerticalAlignment");
                if (verticalAlignmentAttribute != null)
                {
                    element.SetAttributeValue("VerticalAlignment", verticalAlignmentAttribute.Value);
                }

                var horizontalAlignmentAttribute = shadow.Attribute("HorizontalAlignment");
                if (horizontalAlignmentAttribute != null)
                {
                    element.SetAttributeValue("HorizontalAlignment", horizontalAlignmentAttribute.Value);
                }
                i++;
            }
        }
    }
}
