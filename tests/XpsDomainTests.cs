/*
 * Unit tests of the XPS domain code with no server involved. They cover the named stream areas of
 * DocumentContext: a created stream stays hidden until registered, modification works on a copy,
 * and cloning and error messages are checked. They also cover page range parsing and validation in
 * PagesPrintOrder, the Format string extension, the XAML rewriting of TextBlockXamlHandler,
 * certificate lookup by mapped login, and reading the spot id from a signature package.
 * SignaturePackage builds that package in memory and is internal, so other tests can reuse it. The
 * certificate test adds a certificate to the current user's personal store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;
using Pilot.Xps.Domain;
using Pilot.Xps.Domain.CertificateStorage;
using Pilot.Xps.Domain.Labels;
using Pilot.Xps.Domain.Print;
using Pilot.Xps.Domain.Signatures;
using Welletec.Pilot.DataClasses;
using Xunit;

namespace Tests
{
    public class XpsDomainTests
    {
        /// <summary>
        /// Rewinds before copying, so the whole stream comes back whatever was read before, and the
        /// position is left at the end; the check of the earlier reader's old bytes depends on this
        /// rewind.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        [Fact]
        public void DocumentContext_hides_a_created_stream_until_it_is_registered()
        {
            using (var context = new DocumentContext(new MemoryStream(new byte[] { 1, 2 })))
            {
                // The area counts as existing as soon as CreateStream returns, but GetStream gives
                // null for it until Register is called on the writer.
                var writer = context.CreateStream(DocumentUsageArea.Signatures);
                // Copies the original bytes { 1, 2 } into the new area.
                context.GetStream(DocumentUsageArea.Original).CopyTo(writer);

                Assert.True(context.StreamExists(DocumentUsageArea.Signatures));
                Assert.Null(context.GetStream(DocumentUsageArea.Signatures));

                writer.Register();
                Assert.Equal(new byte[] { 1, 2 }, ReadAll(context.GetStream(DocumentUsageArea.Signatures)));
            }
        }

        [Fact]
        public void DocumentContext_ModifyStream_writes_a_copy_while_earlier_readers_keep_the_old_bytes()
        {
            using (var context = new DocumentContext(new MemoryStream(new byte[] { 1, 2, 3 })))
            {
                // This reader is opened before any change and moved to position 1.
                var reader = context.GetStream(DocumentUsageArea.Original);
                reader.ReadByte();

                // ModifyStream returns a copy of the current bytes; writing 4 at position 3
                // extends it to { 1, 2, 3, 4 }, and the area reads as null until that copy is
                // registered.
                var writer = context.ModifyStream(DocumentUsageArea.Original);
                writer.Position = 3;
                writer.Write(new byte[] { 4 }, 0, 1);
                Assert.Null(context.GetStream(DocumentUsageArea.Original));
                writer.Register();

                // The earlier reader keeps its own position and the old bytes.
                Assert.Equal(1, reader.Position);
                Assert.Equal(2, reader.ReadByte());
                Assert.Equal(new byte[] { 1, 2, 3 }, ReadAll(reader));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, ReadAll(context.GetStream(DocumentUsageArea.Original)));
            }
        }

        [Fact]
        public void DocumentContext_CloneStream_shares_the_source_and_areas_are_checked()
        {
            using (var context = new DocumentContext(new MemoryStream(new byte[] { 7 })))
            {
                // Cloning needs no Register: the Signatures area is readable at once and holds the
                // same { 7 }.
                var clone = context.CloneStream(DocumentUsageArea.Original, DocumentUsageArea.Signatures);
                Assert.Equal(new byte[] { 7 }, ReadAll(clone));

                // Cloning into an area that already exists and creating an existing area fail with
                // different messages.
                Assert.Equal("Destination stream already exists",
                    Assert.Throws<InvalidOperationException>(() => context.CloneStream(DocumentUsageArea.Original, DocumentUsageArea.Signatures)).Message);
                Assert.Equal("Stream with the same name has already been added.",
                    Assert.Throws<InvalidOperationException>(() => context.CreateStream(DocumentUsageArea.Signatures)).Message);
            }
            using (var context = new DocumentContext(new MemoryStream()))
            {
                // Once Original is removed there is nothing to clone from or modify.
                context.RemoveStream(DocumentUsageArea.Original);
                Assert.Equal("Source stream doesn't exist",
                    Assert.Throws<InvalidOperationException>(() => context.CloneStream(DocumentUsageArea.Original, DocumentUsageArea.Signatures)).Message);
                Assert.Equal("There is no such stream.",
                    Assert.Throws<InvalidOperationException>(() => context.ModifyStream(DocumentUsageArea.Original)).Message);
            }
        }

        /// <summary>
        /// From the cases, the second argument of Parse acts as the last page and the third is the
        /// answer for an empty range. Pages past 6 are dropped, as 9 is in "1,3-5,9". A reversed
        /// range such as "5-3" counts down, an open start begins at 1, and an open end runs to 6.
        /// Any bad token, as in "1,x", gives no pages at all.
        /// </summary>
        [Theory]
        [InlineData("2", new[] { 2 })]
        [InlineData("1,3-5,9", new[] { 1, 3, 4, 5 })]
        [InlineData("5-3", new[] { 5, 4, 3 })]
        [InlineData("-2", new[] { 1, 2 })]
        [InlineData("5-", new[] { 5, 6 })]
        [InlineData("all", new[] { 1, 2, 3, 4, 5, 6 })]
        [InlineData("", new[] { 4 })]
        [InlineData("1,x", new int[0])]
        public void PagesPrintOrder_reads_pages_ranges_and_open_ends(string range, int[] pages)
        {
            Assert.Equal(pages, PagesPrintOrder.Parse(range, 6, 4));
        }

        /// <summary>
        /// Validate knows no page count, so open ranges, even a bare "-", pass, while 0 and
        /// non-numbers fail.
        /// </summary>
        [Theory]
        [InlineData("2-", true)]
        [InlineData("-", true)]
        [InlineData("0", false)]
        [InlineData("1,x", false)]
        public void PagesPrintOrder_Validate_checks_syntax_with_no_last_page(string range, bool valid)
        {
            Assert.Equal(valid, PagesPrintOrder.Validate(range));
        }

        [Fact]
        public void Format_matches_keys_in_any_case_formats_by_value_type_and_keeps_unknown_keys()
        {
            // Keys differ in case from the placeholders below, and the values are a string, a
            // date, an int and a double.
            var values = new Dictionary<string, object>
            {
                ["Code"] = "BIM-001",
                ["date"] = new DateTime(2024, 5, 10),
                ["Count"] = 3,
                ["Weight"] = 2.5,
            };

            var text = "{code} {DATE:yyyy.MM.dd} {count:000} {weight:0.00} {missing}"
                .Format(values, System.Globalization.CultureInfo.InvariantCulture);

            // The expected text for {weight:0.00} is built by C# interpolation, which uses the
            // current culture. {count:000} and {missing} are expected to stay as literal text.
            Assert.Equal($"BIM-001 2024.05.10 {{count:000}} {2.5:0.00} {{missing}}", text);
            // A key whose value is null gives empty text.
            Assert.Equal("[]", "[{code}]".Format(new Dictionary<string, object> { ["code"] = null }, System.Globalization.CultureInfo.InvariantCulture));
            // The overload taking string values and no culture also gives empty text for a null
            // value.
            Assert.Equal("[]", "[{code}]".Format(new Dictionary<string, string> { ["code"] = null }));
        }

        /// <summary>
        /// In order, the cases expect that: content already present stays as is; a Text attribute
        /// is moved into the content and its attribute text removed, leaving the spaces seen; when
        /// both exist, the content wins and the attribute is dropped; a number that also appears in
        /// an attribute is left alone; null XAML gives an empty value and an empty paired element.
        /// </summary>
        [Theory]
        [InlineData("<TextBlock FontSize=\"12\">{code}</TextBlock>", "{code}", "<TextBlock FontSize=\"12\">{code}</TextBlock>")]
        [InlineData("<TextBlock Text=\"{code}\" FontSize=\"12\" />", "{code}", "<TextBlock  FontSize=\"12\" >{code}</TextBlock>")]
        [InlineData("<TextBlock Text=\"attr\">content</TextBlock>", "content", "<TextBlock >content</TextBlock>")]
        [InlineData("<TextBlock FontSize=\"12\">12</TextBlock>", "12", "<TextBlock FontSize=\"12\">12</TextBlock>")]
        [InlineData(null, "", "<TextBlock></TextBlock>")]
        public void TextBlockXamlHandler_moves_the_text_into_a_paired_element(string xaml, string value, string normal)
        {
            var handler = new TextBlockXamlHandler(xaml);

            Assert.Equal(value, handler.Value);
            Assert.Equal(normal, handler.GetNormalTextBlockXaml());
        }

        [Fact]
        public void CertificateStorage_finds_a_mapped_login_by_thumbprint_and_nothing_else()
        {
            // The certificate is added to the current user's personal store, and the test leaves
            // it there.
            var certificate = new X509Certificate2(Convert.FromBase64String(TestCertificate.Base64));
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            // demo_user maps to the added certificate, and designer maps to a thumbprint that is
            // not in the store.
            var storage = new CertificateStorage(new Settings
            {
                StoreLocation = StoreLocation.CurrentUser,
                CertificatesMap = new Dictionary<string, string> { ["demo_user"] = certificate.Thumbprint, ["designer"] = "00112233445566778899AABBCCDDEEFF00112233" },
            });

            // A certificate comes back only when the login is mapped and its thumbprint is in the
            // store; a missing thumbprint and an unmapped login both give null.
            Assert.Equal(certificate.Thumbprint, storage.GetCertificate2(new DPerson { Login = "demo_user" }).Thumbprint);
            Assert.Null(storage.GetCertificate2(new DPerson { Login = "designer" }));
            Assert.Null(storage.GetCertificate2(new DPerson { Login = "xps_service" }));
        }

        /// <summary>A stored signature package: the origin part and one signature part whose element has the given Id.</summary>
        internal static DigitalSignature SignaturePackage(string signatureElementId)
        {
            // Builds an OPC package in memory. The package root relates to the origin part, the
            // origin relates to one XML signature part, and that part holds only a Signature
            // element with the given Id.
            const string relationships = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
            var stream = new MemoryStream();
            using (var package = Package.Open(stream, FileMode.Create))
            {
                var origin = package.CreatePart(new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-origin");
                package.CreateRelationship(origin.Uri, TargetMode.Internal, relationships + "origin");
                var signature = package.CreatePart(new Uri("/package/services/digital-signature/xml-signature/1.psdsxs", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                origin.CreateRelationship(signature.Uri, TargetMode.Internal, relationships + "signature");
                using (var writer = new StreamWriter(signature.GetStream()))
                    writer.Write($"<Signature Id=\"{signatureElementId}\" xmlns=\"http://www.w3.org/2000/09/xmldsig#\" />");
            }
            // The bytes are taken only after the package is disposed, so every part and
            // relationship has been written to the stream.
            return new DigitalSignature(stream.ToArray());
        }

        [Fact]
        public void DigitalSignature_SpotId_decodes_the_signature_element_Id()
        {
            // XPS stores the spot id as an XML name: one that starts with a digit is encoded.
            Assert.Equal(TestServer.SpotId, SignaturePackage("_x0033_f2e1d0c-b9a8-4765-8432-10fedcba9876").SpotId);
            // A Guid that starts with a letter is already a valid XML name, so it is stored as is
            // and read back unchanged.
            var letterFirst = Guid.Parse("a1b2c3d4-0000-4000-8000-000000000001");
            Assert.Equal(letterFirst, SignaturePackage(letterFirst.ToString()).SpotId);
        }

        /// <summary>
        /// Supplies the store location and login-to-thumbprint map that CertificateStorage reads.
        /// </summary>
        private class Settings : ICertificateStorageSettings
        {
            public StoreLocation StoreLocation { get; set; }

            public IDictionary<string, string> CertificatesMap { get; set; }
        }
    }
}
