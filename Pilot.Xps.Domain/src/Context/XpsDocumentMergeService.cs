/*
 * Builds one XPS from a document's actual file snapshot: the XPS file is downloaded into memory,
 * its signature request definitions are added and the stored signatures merged in, then the
 * graphic layer elements kept in prefixed XML files are injected, and the type's constant text
 * label and barcode are drawn with the document's attribute values. MergeDocument runs all of it
 * on an STA thread, because WPF elements are created along the way. The merged stream is returned
 * as bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Pilot.Xps.BackendImpl;
using Pilot.Xps.Domain.GraphicLayer;
using Pilot.Xps.Domain.Labels;
using Pilot.Xps.Domain.Render;
using Pilot.Xps.Domain.Signatures;
using Pilot.Xps.Domain.Tools;

namespace Pilot.Xps.Domain.Context
{
    /// <summary>
    /// Merges a document's XPS file with what is stored beside it: its signatures, its graphic layer
    /// elements, and the constant text labels and barcode of its type filled from its attributes.
    /// </summary>
    public class XpsDocumentMergeService : IXpsDocumentMergeService
    {
        /// <summary>Files beside the XPS whose names start so hold one XML-serialized GraphicLayerElement each.</summary>
        public const string GraphicLayerElementFilePrefix = "GraphicLayerElement_";

        private readonly FileLoader _fileLoader;

        public XpsDocumentMergeService(FileLoader fileLoader)
        {
            _fileLoader = fileLoader;
        }

        public byte[] MergeDocument(INObject document, INType type)
        {
            // WPF elements are made while labels are drawn, and they need an STA thread.
            return ThreadExtensions.RunInStaThreadWithResult(() => Merge(document, type));
        }

        private byte[] Merge(INObject document, INType type)
        {
            var files = document.ActualFileSnapshot.Files.ToList();
            // The first file whose name looks like XPS is used, even when there are several; a
            // document without one fails with InvalidOperationException.
            var xpsFile = files.FirstOrDefault(f => FileExtensionHelper.IsXpsAlike(f.Name))
                ?? throw new InvalidOperationException("The document has no XPS file");

            var xps = new MemoryStream();
            var body = _fileLoader.Download(xpsFile);
            xps.Write(body, 0, body.Length);

            // The definitions come from the signature requests of that same first XPS file and are
            // added before the signatures, so each signature can find its spot.
            var signatures = new XpsPartLoader(files, _fileLoader).DownloadSignatures(out var definitions);
            XpsSignatureHelper.AddDefinitions(definitions, xps);
            XpsSignatureHelper.MergeDigitalSignatures(signatures, xps);

            var xpsWriter = new XpsWriter();
            // From here on the stream returned by the writer is worked on, not the downloaded
            // copy.
            var merged = xpsWriter.InjectGraphicLayerElements(xps, LoadGraphicLayerElements(files));

            // GetConfiguration yields null when the type has no such attribute.
            var textLabel = XpsWriter.GetConstantTextLabel(GetConfiguration(type, BarcodeLabelsConstants.TEXT_LABEL_ATTRIBUTE_NAME));
            var barcode = XpsWriter.GetConstantBarcode(GetConfiguration(type, BarcodeLabelsConstants.BAR_CODE_ATTRIBUTE_NAME));
            var values = document.Attributes.ToDictionary(a => a.Key, a => a.Value?.Value);
            // Type attribute names first, then names only the document has: type [A, B] and
            // document {B, C} give [A, B, C].
            var attributeNames = type.Attributes.Select(a => a.Name).Union(values.Keys).ToList();
            merged = new BarcodeLabelsMerger(xpsWriter, new BarcodeCreator()).Merge(merged, textLabel, barcode, values, attributeNames);

            return merged.ReadFully();
        }

        private static string GetConfiguration(INType type, string attributeName)
        {
            // Null when the attribute is missing or has no configuration.
            return type.Attributes.FirstOrDefault(a => a.Name == attributeName)?.Configuration;
        }

        private List<GraphicLayerElement> LoadGraphicLayerElements(IEnumerable<INFile> files)
        {
            var serializer = new XmlSerializer(typeof(GraphicLayerElement));
            // Ordinal prefix match, so case matters; each matching file is downloaded and
            // deserialized, and one that is not a GraphicLayerElement makes the serializer throw
            // and the whole merge fail.
            return files.Where(f => f.Name.StartsWith(GraphicLayerElementFilePrefix, StringComparison.Ordinal))
                .Select(f => (GraphicLayerElement)serializer.Deserialize(new MemoryStream(_fileLoader.Download(f))))
                .ToList();
        }
    }
}
