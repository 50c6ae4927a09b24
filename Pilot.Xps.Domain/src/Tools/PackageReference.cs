/*
 * Registers a Package in PackageStore under a URI for as long as this object is alive, so the
 * package can be resolved through that URI. Dispose or the finalizer removes the registration
 * again.
 */
using System;
using System.IO.Packaging;

namespace Pilot.Xps.Domain.Tools
{
    sealed class PackageReference : IDisposable
    {
        readonly Uri _uri;

        public PackageReference(Package package, Uri uri)
        {
            _uri = uri;
            PackageStore.AddPackage(uri, package);
        }

        ~PackageReference()
        {
            ReleasePackage();
        }
        
        public void Dispose()
        {
            ReleasePackage();
            // Suppressing the finalizer means the removal runs only once when the object is
            // disposed.
            GC.SuppressFinalize(this);
        }

        void ReleasePackage()
        {
            PackageStore.RemovePackage(_uri);
        }
    }
}
