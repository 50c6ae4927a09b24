/*
 * Defines shared string names used by the label and barcode code: two attribute names, parameter
 * keys for text labels and for barcodes, layout keys for offset, size and alignment, a TextBlock
 * element name, and dotted Canvas position names.
 */
namespace Pilot.Xps.Domain
{
    internal class BarcodeLabelsConstants
    {
        /// <summary>
        /// These two names tell a text label attribute apart from a barcode attribute; the
        /// parameter keys below are grouped by which of the two they belong to.
        /// </summary>
        public const string TEXT_LABEL_ATTRIBUTE_NAME = "text_label";
        public const string BAR_CODE_ATTRIBUTE_NAME = "barcode";

        // Label params

        public const string TEXT_LABEL_PAGE_RANGE = "PageRange";
        public const string HIDE_IF_EMPTY_VALUE_ATTRIBUTE = "HideIfEmptyValue";
        public const string TEXT_WRAP = "TextWrapping";
        public const string TEXT = "Text";
        public const string TEXT_ALIGNMENT = "TextAlignment";
        public const string FONT_SIZE = "FontSize";
        public const string FONT_FAMILY = "FontFamily";
        public const string FLOATING_ATTRIBUTE = "Floating";
        public const string ANGLE_ATTRIBUTE = "Angle";
        public const string SCALE_ATTRIBUTE = "Scale";

        // Barcode params

        public const string TEXT_ONLY_ATRRIBUTE = "TextOnly";
        public const string SHOW_TEXT_ATTRIBUTE = "ShowText";
        public const string KEEP_WITHIN_PAGE_BOUNDS_ATTRIBUTE = "KeepWithinPageBounds";

        /// <summary>
        /// Offset, size and alignment keys are listed apart from both parameter groups above.
        /// </summary>
        public const string OFFSET_X = "OffsetX";
        public const string OFFSET_Y = "OffsetY";
        public const string WIDTH = "Width";
        public const string HEIGHT = "Height";
        public const string HORIZONTAL_ALIGNMENT = "HorizontalAlignment";
        public const string VERTICAL_ALIGNMENT = "VerticalAlignment";

        public const string TEXT_BLOCK = "TextBlock";

        /// <summary>
        /// Canvas.Center.X and Canvas.Center.Y below use the same dotted "Canvas." prefix as these
        /// four edge names.
        /// </summary>
        public const string CANVAS_LEFT = "Canvas.Left";
        public const string CANVAS_RIGHT = "Canvas.Right";
        public const string CANVAS_BOTTOM = "Canvas.Bottom";
        public const string CANVAS_TOP = "Canvas.Top";

        public const string CANVAS_CENTER_X = "Canvas.Center.X";
        public const string CANVAS_CENTER_Y = "Canvas.Center.Y";
    }
}
