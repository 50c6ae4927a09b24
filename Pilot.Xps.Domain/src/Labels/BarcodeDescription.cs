using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Pilot.Xps.Domain.Labels
{
    /// <summary>
    /// A barcode as its configuration describes it: the bars and the caption, where and how they go.
    /// </summary>
    internal class BarcodeDescription
    {
        public double Angle { get; set; }

        public string PageRange { get; set; }

        public double Scale { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public TextBlock TextBlock { get; set; }

        public Path Barcode { get; set; }

        public string BarcodeOffsetX { get; set; }

        public string BarcodeOffsetY { get; set; }

        public bool IsFloating { get; set; }
    }
}
