/*
 * A plain holder for an image's pixel size, resolution, XPS image type and URI.
 */
using System.Windows.Xps.Packaging;

namespace Pilot.Xps.Domain.Render
{
    class ImageInfo
    {
        public int Width;
        public int Height;
        public float HorizontalResolution;
        public float VerticalResolution;
        public XpsImageType XpsImageType;
        public string Uri;
    }
}
