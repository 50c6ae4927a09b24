/*
 * Text labels and an optional barcode are stamped onto an XPS stream, and the actual writing is
 * left to IXpsWriter. When both configurations are empty, the source stream is returned untouched.
 * Otherwise text labels are generated against the sizes of all pages. The barcode is built for the
 * first page's size and pinned to the top-left at the configured angle. Both results go to
 * AddTextLabelsAndBarcode in a single call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Pilot.Xps.Domain.Render;

namespace Pilot.Xps.Domain.Labels
{
    internal class BarcodeLabelsMerger
    {
        private readonly IXpsWriter _xpsWriter;
        private readonly IBarCodeCreator _barCodeCreator;

        public BarcodeLabelsMerger(IXpsWriter xpsWriter, IBarCodeCreator barCodeCreator)
        {
            _xpsWriter = xpsWriter;
            _barCodeCreator = barCodeCreator;
        }

        public Stream Merge(Stream source, string textLabelConfiguration, string barcodeConfiguration, Dictionary<string, object> values, List<string> attributeNames)
        {
            if (string.IsNullOrEmpty(textLabelConfiguration) && string.IsNullOrEmpty(barcodeConfiguration))
            {
                return source;
            }

            List<Tuple<string, Uri, Stream, int>> labels = null;
            if (!string.IsNullOrEmpty(textLabelConfiguration))
            {
                // Labels are generated against the size of every page, along with the placeholder
                // values and attribute names.
                labels = _xpsWriter.GenerateGlyphsFromTextLabels(textLabelConfiguration, _xpsWriter.GetPagesSizes(source), values, attributeNames);
            }

            Tuple<Tuple<string, Uri, Stream, int>, HorizontalAlignment, VerticalAlignment, double> barcode = null;
            if (!string.IsNullOrEmpty(barcodeConfiguration))
            {
                var barcodeDescription = XpsTools.GetBarcode(barcodeConfiguration);
                // The barcode is sized from the first page only.
                var pageSize = _xpsWriter.GetFirstPageSizeFromXps(source);
                var glyphs = _barCodeCreator.GetBarcodeForXps(barcodeDescription, pageSize);
                // A null result from the creator means no barcode is added, while text labels
                // still are.
                if (glyphs != null)
                {
                    barcode = new Tuple<Tuple<string, Uri, Stream, int>, HorizontalAlignment, VerticalAlignment, double>(
                        glyphs, 
                        HorizontalAlignment.Left, 
                        VerticalAlignment.Top, 
                        barcodeDescription.Angle);
                }
            }

            // Either labels or barcode may be null here, depending on which configuration was
            // given.
            return _xpsWriter.AddTextLabelsAndBarcode(source, labels, barcode);
        }
    }
}
