/*
 * Extension methods on a System.IO.Packaging Package. They list fixed-page parts by content type,
 * and they run a caller's action against an XpsDocument opened over the package under a fresh
 * memorystream URI. That document is disposed once the action returns.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Xps.Packaging;

namespace Pilot.Xps.Domain
{
    internal static class PackageExt
    {
        public static List<PackagePart> GetPages(this Package package)
        {
            // Only parts with the XPS fixed-page content type are kept, ordered by URI text using
            // NaturalComparer.
            return package
                .GetParts()
                .Where(sourcePart => sourcePart.ContentType == "application/vnd.ms-package.xps-fixedpage+xml")
                .OrderBy(x => x.Uri.ToString(), new Windows.NaturalComparer()).ToList();
        }

        public static void WithRegistered(this Package package, Action<XpsDocument> action)
        {
            WithRegistered(package, CompressionOption.Normal, action);
        }

        public static void WithRegisteredNotCompressed(this Package package, Action<XpsDocument> action)
        {
            WithRegistered(package, CompressionOption.NotCompressed, action);
        }

        public static void WithRegistered(this Package package, CompressionOption co, Action<XpsDocument> action)
        {
            // A new GUID per call keeps URIs of concurrent calls apart.
            var uri = GetRandomPackageUri();
            // The XpsDocument constructor finds the package by this URI. Both usings end when the
            // action returns, so the action must not keep the XpsDocument.
            using (new Tools.PackageReference(package, uri))
            using (var xpsDocument = new XpsDocument(package, co, uri.AbsoluteUri))
            {
                action(xpsDocument);
            }
        }

        public static T WithRegistered<T>(this Package package, CompressionOption co, Func<XpsDocument, T> action)
        {
            var uri = GetRandomPackageUri();
            using (new Tools.PackageReference(package, uri))
            using (var xpsDocument = new XpsDocument(package, co, uri.AbsoluteUri))
            {
                // The result is computed before the document and the reference are disposed.
                return action(xpsDocument);
            }
        }

        private static Uri GetRandomPackageUri()
        {
            var uri = new Uri($"memorystream://{Guid.NewGuid()}");
            return uri;
        }
    }
}
