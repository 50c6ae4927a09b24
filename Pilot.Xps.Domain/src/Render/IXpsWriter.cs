/*
 * Declares the writer that reads page sizes from an XPS, injects graphic layer elements and adds
 * text labels and a barcode, and the creator that turns a barcode description into drawable
 * content. Drawn content moves between them as Tuple<string, Uri, Stream, int> values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Pilot.Xps.Domain.GraphicLayer;
using Pilot.Xps.Domain.Labels;

namespace Pilot.Xps.Domain.Render
{
    internal interface IXpsWriter
    {
        Stream InjectGraphicLayerElements(Stream sourceStream, List<GraphicLayerElement> graphicLayerElements);

        List<Tuple<string, Uri, Stream, int>> GenerateGlyphsFromTextLabels(string textLabelsConfiguration, List<Size> pageSizes, Dictionary<string, object> attributesValues, List<string> attributeNames);

        Stream AddTextLabelsAndBarcode(Stream sourceStream, List<Tuple<string, Uri, Stream, int>> textLabels,
            Tuple<Tuple<string, Uri, Stream, int>, HorizontalAlignment, VerticalAlignment, double> barcode = null);

        Size GetFirstPageSizeFromXps(Stream docStream);

        List<Size> GetPagesSizes(Stream docStream);
    }

    internal interface IBarCodeCreator
    {
        Tuple<string, Uri, Stream, int> GetBarcodeForXps(BarcodeDescription barcode, Size pageSize);

        Tuple<string, Uri, Stream, int> GetBarcodeInPathes(string content,
            string offsetX, string offsetY, string barcodeHeight, string scale, bool showText, bool textOnly);
    }
}
