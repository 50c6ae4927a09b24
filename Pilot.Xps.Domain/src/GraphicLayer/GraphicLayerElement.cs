/*
 * Describes an element drawn over a page and is stored as XML beside the document, then
 * deserialized by the merge service. Its content is built on each read of
 * GraphicLayerElementContent by a factory that picks a raster or XAML class from ContentType; that
 * object keeps the bytes as a stream and creates its WPF element only once, on first use. Bitmaps
 * are decoded fully when created, XAML is parsed by XamlReader, and both create WPF objects, which
 * need an STA thread.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace Pilot.Xps.Domain.GraphicLayer
{
    /// <summary>
    /// What is drawn over a page: a bitmap or a XAML element, with its placement.
    /// </summary>
    [Serializable]
    public class GraphicLayerElement
    {
        public Guid ElementId { get; set; }

        /// <summary>Zero-based page number across the document sequence.</summary>
        public int PageNumber { get; set; }

        /// <summary>"bitmap" or "xaml".</summary>
        public string ContentType { get; set; }

        public double OffsetX { get; set; }

        public double OffsetY { get; set; }

        /// <summary>
        /// Starts at (1, 1), so an element whose stored XML has no Scale is drawn at its own size.
        /// </summary>
        public Point Scale { get; set; } = new Point(1, 1);

        public double Angle { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>The bitmap or the XAML markup.</summary>
        public byte[] Content { get; set; }

        /// <summary>
        /// Not serialized; each read makes a new content object with its own cached element, and a
        /// null Content makes the MemoryStream constructor throw ArgumentNullException.
        /// </summary>
        [XmlIgnore]
        public IGraphicLayerElementContent GraphicLayerElementContent =>
            new GraphicElementContentFactory().MakeContent(ContentType, new MemoryStream(Content, false));
    }

    public enum GraphicLayerOption
    {
        ForceInject,
        KeepAllAsFloating,
        LoseGraphicLayers
    }

    public interface IGraphicLayerElementContent
    {
        Stream GetStream();

        UIElement Element { get; }
    }

    /// <summary>
    /// Content kept as the stream it was stored in; its element is made from that stream once, so
    /// that measuring, arranging and drawing act on the same element.
    /// </summary>
    public abstract class StoredGraphicLayerElementContent : IGraphicLayerElementContent
    {
        private readonly Stream _stream;
        private UIElement _element;

        protected StoredGraphicLayerElementContent(Stream stream)
        {
            _stream = stream;
        }

        public Stream GetStream()
        {
            // Rewinds so each reader starts at the first byte; the same stream is handed out every
            // time, so readers share its position.
            _stream.Position = 0;
            return _stream;
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public UIElement Element => _element ?? (_element = MakeElement());

        protected abstract UIElement MakeElement();
    }

    public class RasterGraphicLayerElementContent : StoredGraphicLayerElementContent
    {
        public RasterGraphicLayerElementContent(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// OnLoad decodes the whole bitmap now, so the image does not depend on the stream
        /// afterwards.
        /// </summary>
        protected override UIElement MakeElement() =>
            new Image { Source = BitmapFrame.Create(GetStream(), BitmapCreateOptions.None, BitmapCacheOption.OnLoad) };
    }

    public class XamlGraphicLayerElementContent : StoredGraphicLayerElementContent
    {
        public XamlGraphicLayerElementContent(Stream stream) : base(stream)
        {
        }

        /// <summary>
        /// The cast throws InvalidCastException when the markup's root is not a UIElement.
        /// </summary>
        protected override UIElement MakeElement() => (UIElement)XamlReader.Load(GetStream());
    }

    public class GraphicElementContentFactory
    {
        public IGraphicLayerElementContent MakeContent(string type, Stream stream)
        {
            // Exact, case-sensitive match: "Bitmap" or null falls to the default and throws
            // NotSupportedException.
            switch (type)
            {
                case "bitmap":
                    return new RasterGraphicLayerElementContent(stream);
                case "xaml":
                    return new XamlGraphicLayerElementContent(stream);
                default:
                    throw new NotSupportedException($"Unknown graphic layer content type '{type}'");
            }
        }
    }
}
