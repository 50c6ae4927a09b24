/*
 * Prepares an XPS document's signature stream and produces the display params used to show and
 * apply signatures. Both build methods follow the same steps. They copy the original stream into a
 * new Signatures stream, write back definitions the part loader reports as removed, merge the
 * downloaded digital signatures, and register the stream. The display params are then read from
 * that stream through the settings object and united with "virtual" params made from the loader's
 * additional definitions. Signing with a certificate hands the chosen params to
 * XpsSignatureManager. The constructor builds its own proxy and settings over the same backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Xps.Packaging;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;
using Pilot.Xps.Entities;

namespace Pilot.Xps.Domain.Signatures
{
    internal class SignatureBuilder
    {
        private readonly IModifierBackend _backend;
        private readonly IXpsPartLoader _xpsPartLoader;
        private readonly IXpsSignatureSettings _settings;
        private readonly IPilotSignatureProxy _proxy;

        public SignatureBuilder(IModifierBackend backend, IXpsPartLoader xpsPartLoader)
        {
            _backend = backend;
            _xpsPartLoader = xpsPartLoader;
            _proxy = new PilotSignatureProxy(_backend);
            _settings = new XpsSignatureSettings(_proxy);
        }

        internal IList<DigitalSignature> BuildSignatureWithRequestForAllPositions(DocumentContext context, INObject document, IEnumerable<int> positionIds, X509Certificate2 certificate)
        {
            var newStream = context.CreateStream(DocumentUsageArea.Signatures);
            context.GetStream(DocumentUsageArea.Original).CopyTo(newStream);

            var digitalSignatures = this._xpsPartLoader.DownloadSignatures(out IList<XpsSignatureDefinition> removedDefinitions);
            XpsSignatureHelper.AddDefinitions(removedDefinitions, newStream);

            var result = XpsSignatureHelper.MergeDigitalSignatures(digitalSignatures, newStream);
            // Register runs before the result check, so the merged stream stays registered in the
            // context even when the SignatureException follows.
            newStream.Register();
            if (!XpsSignatureUtils.IsResultOk(result))
            {
                throw new SignatureException($"This document contains invalid digital signatures. Error: {result}");
            }

            // Only spots assigned to one of the given positions are taken.
            // GetSignatureDefinitionToSign then keeps display params whose SignId matches one of
            // those spot ids.
            var signatures = document.ActualFileSnapshot.Files.SelectMany(f => f.Signatures).Where(v => positionIds.Contains(v.PositionId)).ToList();
            var files = document.ActualFileSnapshot.Files.ToList();
            var signatureParamsWithFilter = GetSignatureDefinitionToSign(files, signatures, context);

            // Union removes duplicates through SignatureDisplayParams.Equals, which compares
            // certificate, date, spot id and signer name. The result is then cut to spots these
            // positions may sign, which also needs any linked task to be started.
            var signatureParams = GetVirtualSignatureDisplayParams(files).Union(signatureParamsWithFilter).Where(p => _proxy.CanSign(document, p.SignId, positionIds)).ToList();

            return SignAndSaveToDatabase(signatureParams, document, context, certificate);
        }

        internal IList<SignatureDisplayParams> BuildSignatures(DocumentContext context, IList<INFile> files)
        {
            var newStream = context.CreateStream(DocumentUsageArea.Signatures);
            context.GetStream(DocumentUsageArea.Original).CopyTo(newStream);

            var digitalSignatures = this._xpsPartLoader.DownloadSignatures(out IList<XpsSignatureDefinition>  removedDefinitions);
            XpsSignatureHelper.AddDefinitions(removedDefinitions, newStream);

            var result = XpsSignatureHelper.MergeDigitalSignatures(digitalSignatures, newStream);
            newStream.Register();
            if (!XpsSignatureUtils.IsResultOk(result))
            {
                throw new SignatureException($"This document contains invalid digital signatures. Error: {result}");
            }

            var signatures = files.SelectMany(f => f.Signatures);
            // With the filter off, every display param read from the signatures stream is
            // returned.
            var signatureParamsWithFilter = GetSignatureDefinitionToSign(files, signatures, context, false);

            // No CanSign filter is applied here; each param carries its own CanUserSign for the
            // caller.
            return GetVirtualSignatureDisplayParams(files).Union(signatureParamsWithFilter).ToList();
        }

        internal IList<DigitalSignature> SignAndSaveToDatabase(List<SignatureDisplayParams> signatureDefinitions, INObject document,
            DocumentContext context, X509Certificate2 certificate)
        {
            var mgr = new XpsSignatureManager(_settings, context);
            signatureDefinitions.ForEach(sd =>
            {
                // Every param is set checked before it goes into the manager's list, which changes
                // the caller's objects.
                sd.IsChecked = true;
                mgr.Signatures.Add(sd);
            });
            return mgr.SignInternal(document, certificate, false).ToList();
        }

        private IList<SignatureDisplayParams> GetSignatureDefinitionToSign(IList<INFile> files, IEnumerable<INSignature> signaturesToSign, DocumentContext context, bool withFilter = true)
        {
            var signerIds = signaturesToSign.Select(x => x.Id).ToList();
            var signStream = context.GetStream(DocumentUsageArea.Signatures);
            var availableSignatures = this._settings.GetSignatureDisplayParams(files, signStream).ToList();

            if (withFilter)
            {
                availableSignatures =
                    availableSignatures.Where(x => signerIds.Contains(x.SignId ?? Guid.Empty)).ToList();
            }

            return availableSignatures;
        }

        private void AddDefinitions(INObject currentFile, DocumentContext context)
        {
            // Definitions come only from the first XPS-like file in the snapshot; First throws if
            // there is none.
            var newSignatureDefinitions = currentFile.ActualFileSnapshot.Files.First(x => FileExtensionHelper.IsXpsAlike(x.Name)).Signatures.Select(s =>
                new XpsSignatureDefinition { SpotId = s.Id, RequestedSigner = s.RequestedSigner, Intent = s.Role });

            var signStream = context.ModifyStream(DocumentUsageArea.Signatures);
            XpsSignatureHelper.AddDefinitions(newSignatureDefinitions.ToList(), signStream);
            signStream.Register();
        }

        private IEnumerable<SignatureDisplayParams> GetVirtualSignatureDisplayParams(IList<INFile> files)
        {
            // Only additional definitions with an empty Sign become params. They are flagged
            // additional and unsigned, and their CanUserSign comes from the proxy's file-list
            // check.
            return _xpsPartLoader.GetAdditionalDefinitions().Where(d => string.IsNullOrEmpty(d.Sign)).Select(signature => new SignatureDisplayParams
            {
                Certificate = null,
                RequestedSigner = signature.RequestedSigner,
                SignerId = XpsSignatureUtils.Id2Guid(_backend.GetDatabaseId(), signature.PositionId),
                CanUserSign = _proxy.CanSign(files, signature.ToXpsSignatureDefinition()),
                IsSigned = false,
                IsValid = false,
                IsChecking = true,
                SignId = signature.Id,
                Role = signature.Role,
                IsAdditional = true
            });
        }
    }
}
