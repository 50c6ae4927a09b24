/*
 * Two content kinds, "bitmap" and "xaml", are mapped onto a stream in an XPS package. Each kind
 * gets a part path under /GraphicLayer/ named after the content id, a relationship type of the
 * form urn:uuid:{id}, and a per-id content type. The stream itself comes from
 * XpsTools.GetStreamInPackage. The file also holds a serializable container for graphic layer
 * elements, and an option test that groups three layer options together.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Windows;
using System.Windows.Xps;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using Welletec.Pilot.Common;

namespace Pilot.Xps.Domain.GraphicLayer
{
    [Serializable]
    public class GraphicLayerElementSaveObj
    {
        public List<GraphicLayerElement> GraphicLayerElements { get; set; }
    }

    internal static class GraphicLayerOptionExtensions
    {
        /// <summary>
        /// True for exactly ForceInject, KeepAllAsFloating and LoseGraphicLayers; every other
        /// option gives false.
        /// </summary>
        public static bool FloatingUnrelatable(this GraphicLayerOption option)
        {
            return option == GraphicLayerOption.ForceInject || option == GraphicLayerOption.KeepAllAsFloating || option == GraphicLayerOption.LoseGraphicLayers;
        }
    }

    internal class GraphicLayerXpsPackagingStrategy
    {
        /// <summary>
        /// These three fields are overwritten on every GetPackageStream call, so they only hold the
        /// values from the last call that had a known type.
        /// </summary>
        private string _relsType;
        private string _dataFile;
        private string _contentType;
        private readonly Package _package;

        public GraphicLayerXpsPackagingStrategy(Package package)
        {
            _package = package;
        }

        /// <summary>
        /// Any type other than "bitmap" or "xaml" returns null and leaves the fields unchanged, so
        /// callers must check for null.
        /// </summary>
        public Stream GetPackageStream(string type, Guid contentId, bool isCreateMode)
        {
            switch (type)
            {
                case "bitmap":
                    _relsType = $"urn:uuid:{contentId}";
                    _dataFile = $"/GraphicLayer/{contentId}.image";
                    _contentType = $"application/x-welletec.{contentId}+image";
                    return XpsTools.GetStreamInPackage(_package, _relsType, _dataFile, _contentType, isCreateMode);
                case "xaml":

                    _relsType = $"urn:uuid:{contentId}";
                    _dataFile = $"/GraphicLayer/{contentId}.xaml";
                    _contentType = $"application/x-welletec.{contentId}+xaml";
                    return XpsTools.GetStreamInPackage(_package, _relsType, _dataFile, _contentType, isCreateMode);
                default:
                    return null;
            }
        }
    }
}
