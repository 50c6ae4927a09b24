using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Xps.Packaging;
using System.Xml;
using System.Xml.Linq;
using Pilot.Xps.Entities;

namespace Pilot.Xps.Domain.Signatures
{
    /// <summary>
    /// Moves package digital signatures between an XPS package and the small packages they are stored
    /// in (DigitalSignature.Data), and handles the XPS signature definitions.
    /// A stored signature package holds the signature origin part, one signature part and the
    /// certificate parts it refers to, with their relationships, as in the XPS package.
    /// </summary>
    internal static class XpsSignatureUtils
    {
        private const string OriginRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        private const string SignatureRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        private const string OriginContentType = "application/vnd.openxmlformats-package.digital-signature-origin";
        private static readonly Uri DefaultOriginUri = new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative);

        /// <summary>
        /// The Id of the signature element, which XPS sets to the spot the signature fills, encoded
        /// as an XML name (a spot id that starts with a digit is stored as "_x0033_f2e...").
        /// </summary>
        public static Guid GetSignatureId(Package signature)
        {
            var signaturePart = GetSignatureParts(signature).Single();
            using (var stream = signaturePart.GetStream(FileMode.Open, FileAccess.Read))
                return Guid.Parse(XmlConvert.DecodeName((string)XElement.Load(stream).Attribute("Id")));
        }

        /// <summary>A stable id for a position of a database.</summary>
        public static Guid Id2Guid(Guid databaseId, int positionId)
        {
            var bytes = databaseId.ToByteArray();
            BitConverter.GetBytes(positionId).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        public static IList<XpsSignatureDefinition> GetSignatureDefinitions(XpsDocument xpsDocument)
        {
            return xpsDocument.FixedDocumentSequenceReader.FixedDocuments
                .SelectMany(d => d.SignatureDefinitions ?? (ICollection<XpsSignatureDefinition>)new XpsSignatureDefinition[0])
                .ToList();
        }

        /// <summary>The title (T=) of a certificate subject; empty when it has none.</summary>
        public static string GetPositionFromCertificate(string subject)
        {
            return (subject ?? string.Empty).Split(',')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith("T=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(2).Trim('"'))
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>Each signature of the package, in a package of its own.</summary>
        public static IList<DigitalSignature> GetDigitalSignatures(Package xpsPackage)
        {
            var result = new List<DigitalSignature>();
            foreach (var signaturePart in GetSignatureParts(xpsPackage))
            {
                using (var stream = new MemoryStream())
                {
                    using (var signature = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
                        CopySignature(xpsPackage, signaturePart, signature);
                    result.Add(new DigitalSignature(stream.ToArray()));
                }
            }
            return result;
        }

        /// <summary>Adds the definitions whose spots the first fixed document does not have yet.</summary>
        public static void AddDefinitions(XpsDocument xpsDocument, XpsSignatureDefinition[] definitions)
        {
            var document = xpsDocument.FixedDocumentSequenceReader.FixedDocuments.First();
            var existing = (document.SignatureDefinitions ?? new XpsSignatureDefinition[0]).Select(d => d.SpotId).ToList();
            foreach (var definition in definitions.Where(d => !existing.Contains(d.SpotId)))
                document.AddSignatureDefinition(definition);
            document.CommitSignatureDefinition();
        }

        /// <summary>Puts the stored signatures into the package, then verifies every signature it holds.</summary>
        public static SignResult SignPackage(Package package, IList<DigitalSignature> signatures)
        {
            foreach (var digitalSignature in signatures)
            {
                using (var stream = new MemoryStream(digitalSignature.Data))
                using (var signature = Package.Open(stream, FileMode.Open, FileAccess.Read))
                {
                    foreach (var signaturePart in GetSignatureParts(signature))
                        CopySignature(signature, signaturePart, package);
                }
            }
            package.Flush();

            var verifyResult = new PackageDigitalSignatureManager(package).VerifySignatures(false);
            return verifyResult == VerifyResult.Success ? SignResult.Success : SignResult.InvalidSignatures;
        }

        public static bool IsResultOk(SignResult result)
        {
            return result == SignResult.Success || result == SignResult.NoSignatures;
        }

        private static IEnumerable<PackagePart> GetSignatureParts(Package package)
        {
            return package.GetRelationshipsByType(OriginRelationshipType)
                .Select(r => package.GetPart(PackUriHelper.ResolvePartUri(r.SourceUri, r.TargetUri)))
                .SelectMany(origin => origin.GetRelationshipsByType(SignatureRelationshipType)
                    .Select(r => package.GetPart(PackUriHelper.ResolvePartUri(r.SourceUri, r.TargetUri))))
                .ToList();
        }

        /// <summary>Copies a signature part and the parts it refers to, linking it from the target's origin.</summary>
        private static void CopySignature(Package source, PackagePart signaturePart, Package target)
        {
            var origin = GetOrCreateOrigin(target);
            if (!target.PartExists(signaturePart.Uri))
            {
                CopyPart(signaturePart, target);
                origin.CreateRelationship(signaturePart.Uri, TargetMode.Internal, SignatureRelationshipType);
            }

            var copied = target.GetPart(signaturePart.Uri);
            foreach (var relationship in signaturePart.GetRelationships().ToList())
            {
                var partUri = PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri);
                if (!target.PartExists(partUri))
                    CopyPart(source.GetPart(partUri), target);
                if (!copied.RelationshipExists(relationship.Id))
                    copied.CreateRelationship(relationship.TargetUri, relationship.TargetMode, relationship.RelationshipType, relationship.Id);
            }
        }

        private static PackagePart GetOrCreateOrigin(Package package)
        {
            var relationship = package.GetRelationshipsByType(OriginRelationshipType).FirstOrDefault();
            if (relationship != null)
                return package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));

            var originUri = PackUriHelper.CreatePartUri(DefaultOriginUri);
            var origin = package.PartExists(originUri) ? package.GetPart(originUri) : package.CreatePart(originUri, OriginContentType, CompressionOption.NotCompressed);
            package.CreateRelationship(origin.Uri, TargetMode.Internal, OriginRelationshipType);
            return origin;
        }

        private static void CopyPart(PackagePart part, Package target)
        {
            var copy = target.CreatePart(part.Uri, part.ContentType, part.CompressionOption);
            using (var from = part.GetStream(FileMode.Open, FileAccess.Read))
            using (var to = copy.GetStream(FileMode.Create, FileAccess.Write))
                from.CopyTo(to);
        }
    }
}
