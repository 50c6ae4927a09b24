/*
 * Answers signature questions about a document against the backend: whether the current user or a
 * given set of positions may fill a signature spot, who the spot's signer is, and what title to
 * show for it. Every entry point first finds the spot by its id among the signatures of a file
 * list. That list is either passed in or taken from the object's actual file snapshot. A spot from
 * another database is treated as unknown. Signing also requires any task linked to the spot to be
 * started, or in the none state when the task type allows it. The backend given to the constructor
 * is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Xps.Packaging;
using Welletec.Pilot.Common;
using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;

namespace Pilot.Xps.Domain.Signatures
{
    internal class PilotSignatureProxy : IPilotSignatureProxy
    {
        private readonly IModifierBackend _backend;

        public PilotSignatureProxy(IModifierBackend backend)
        {
            // Rejected here because every method calls the backend without a null check.
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        }

        public bool CanSign(INObject obj, XpsSignatureDefinition definition)
        {
            // A definition whose SpotId is null gives false in the private overload.
            return CanSign(obj, definition.SpotId);
        }

        public bool CanSign(INObject obj, SignatureDisplayParams displayParam)
        {
            // Even an eligible user gets false for a spot whose display params are already marked
            // signed.
            return CanSign(obj, displayParam.SignId) && !displayParam.IsSigned;
        }

        public bool CanSign(IList<INFile> files, XpsSignatureDefinition definition)
        {
            return CanSign(files, definition.SpotId);
        }

        /// <summary>
        /// The signer id is a Guid built from the database id and the id of the org unit assigned
        /// to the spot. It is null when there is no spot id, when the spot is missing from the
        /// object's files, when the spot is from another database, or when its position does not
        /// resolve.
        /// </summary>
        public Guid? GetSignerId(INObject obj, XpsSignatureDefinition signatureDefinition)
        {
            if (signatureDefinition == null || signatureDefinition.SpotId == null)
            {
                return null;
            }

            var signature = GetSignature(signatureDefinition.SpotId.Value, obj);
            if (signature == null || signature.DatabaseId != this._backend.GetDatabaseId())
            {
                return null;
            }

            INOrganisationUnit position = this._backend.GetOrganisationUnit(signature.PositionId);
            // A position that no longer resolves gives no signer, as in GetReadablePersonTitle.
            if (position == null || position.Equals(DOrganisationUnit.Null))
            {
                return null;
            }
            return XpsSignatureUtils.Id2Guid(_backend.GetDatabaseId(), position.Id);
        }

        /// <summary>
        /// Same rules as the object overload, but the spot is searched in the given file list.
        /// </summary>
        public Guid? GetSignerId(IList<INFile> files, XpsSignatureDefinition signatureDefinition)
        {
            if ((signatureDefinition == null) || (signatureDefinition.SpotId == null))
            {
                return null;
            }
            var signature = GetSignature(signatureDefinition.SpotId.Value, files);
            if (signature == null || signature.DatabaseId != this._backend.GetDatabaseId())
            {
                return null;
            }

            INOrganisationUnit position = this._backend.GetOrganisationUnit(signature.PositionId);
            // A position that no longer resolves gives no signer, as in GetReadablePersonTitle.
            if (position == null || position.Equals(DOrganisationUnit.Null))
            {
                return null;
            }
            return XpsSignatureUtils.Id2Guid(_backend.GetDatabaseId(), position.Id);
        }

        /// <summary>
        /// Uses the requested signer with no position and isSigned false, so a resolved spot is
        /// titled from the main person currently on its position.
        /// </summary>
        public string GetPersonTitleForDefinition(INObject obj, XpsSignatureDefinition signatureDefinition)
        {
            return GetReadablePersonTitle(obj.ActualFileSnapshot.Files.ToList(), signatureDefinition, signatureDefinition.RequestedSigner, string.Empty, false);
        }

        public string GetPersonTitleForDefinition(IList<INFile> files, XpsSignatureDefinition signatureDefinition)
        {
            return GetReadablePersonTitle(files, signatureDefinition, signatureDefinition.RequestedSigner, string.Empty, false);
        }

        /// <summary>
        /// Uses isSigned true, so the given signer name and position shape the title instead of the
        /// position's current holder.
        /// </summary>
        public string GetPersonTitleForSignature(INObject obj, XpsSignatureDefinition signatureDefinition, string signerName, string position)
        {
            return GetReadablePersonTitle(obj.ActualFileSnapshot.Files.ToList(), signatureDefinition, signerName, position, true);
        }

        public string GetPersonTitleForSignature(IList<INFile> files, XpsSignatureDefinition signatureDefinition, string signerName, string position)
        {
            return GetReadablePersonTitle(files, signatureDefinition, signerName, position, true);
        }

        public string GetReadablePersonTitle(INObject obj, XpsSignatureDefinition signatureDefinition, string signerName, string position, bool isSigned)
        {
            return GetReadablePersonTitle(obj.ActualFileSnapshot.Files.ToList(), signatureDefinition, signerName, position, isSigned);
        }

        /// <summary>
        /// With no spot id, the title comes straight from the given name and position. An unknown
        /// spot, or one from another database, pairs the name with "Unknown organization unit".
        /// </summary>
        private string GetReadablePersonTitle(IList<INFile> files, XpsSignatureDefinition signatureDefinition, string signerName, string position, bool isSigned)
        {
            if (signatureDefinition == null || signatureDefinition.SpotId == null)
            {
                return OrganisationUtils.GetTitle(signerName, position);
            }

            var signature = GetSignature(signatureDefinition.SpotId.Value, files);
            if (signature == null || signature.DatabaseId != this._backend.GetDatabaseId())
            {
                return OrganisationUtils.GetTitle(signerName, "Unknown organization unit");
            }

            // This has the same resolution rule as GetSignerId: a null or DOrganisationUnit.Null
            // unit falls through to the unknown-unit title at the end.
            var orgUnit = this._backend.GetOrganisationUnit(signature.PositionId);
            if (orgUnit != null && !orgUnit.Equals(DOrganisationUnit.Null))
            {
                if (isSigned)
                {
                    var dPerson = new DPerson { DisplayName = signerName };
                    // A person-kind unit is passed to GetTitle together with a person whose
                    // display name is the signer name. Other units use a non-empty given position,
                    // and otherwise fall back to the unit's own title.
                    if (orgUnit.Kind == OrgUnitKind.Person)
                    {
                        return OrganisationUtils.GetTitle(orgUnit, dPerson);
                    }

                    if (!string.IsNullOrEmpty(position))
                    {
                        return OrganisationUtils.GetTitle(signerName, position);
                    }

                    return OrganisationUtils.GetTitle(OrganisationUtils.GetActualDisplayName(dPerson), orgUnit.Title);
                }

                // For an unsigned spot, the backend's main person on the position is shown instead
                // of the supplied name.
                var mainPerson = this._backend.GetMainPersonOnPosition(orgUnit.Id);
                return OrganisationUtils.GetTitle(orgUnit, mainPerson);
            }

            return OrganisationUtils.GetTitle(signerName, "Unknown organization unit");
        }

        /// <summary>
        /// The current user may sign when the spot exists in this database, its linked task (if
        /// any) has started, and the user's positions include the spot's position. Example: spot
        /// position 42 and user positions {7, 42} give true.
        /// </summary>
        private bool CanSign(INObject obj, Guid? spotId)
        {
            if (!spotId.HasValue)
            {
                return false;
            }

            var signature = GetSignature(spotId.Value, obj);
            if (signature == null || signature.DatabaseId != _backend.GetDatabaseId())
            {
                return false;
            }
            // An empty ObjectId means no task is linked, so the task check is skipped.
            if (signature.ObjectId != Guid.Empty && !IsRelatedTaskStarted(signature.ObjectId))
            {
                return false;
            }
            return _backend.CurrentPerson().Positions.Contains(signature.PositionId);
        }

        private bool CanSign(IList<INFile> files, Guid? spotId)
        {
            if (!spotId.HasValue)
            {
                return false;
            }
            var signature = GetSignature(spotId.Value, files);
            if (signature == null || signature.DatabaseId != _backend.GetDatabaseId())
            {
                return false;
            }
            if (signature.ObjectId != Guid.Empty && !IsRelatedTaskStarted(signature.ObjectId))
            {
                return false;
            }
            return _backend.CurrentPerson().Positions.Contains(signature.PositionId);
        }

        private INSignature GetSignature(Guid spotId, IList<INFile> files)
        {
            // Files are searched in list order, so a spot id present in several files resolves to
            // the first occurrence.
            return files.SelectMany(f => f.Signatures).FirstOrDefault(x => x.Id == spotId);
        }

        /// <summary>
        /// Applies the same rules as the current-user check, but against caller-supplied positions;
        /// a null list gives false. SignatureBuilder uses this to sign on behalf of several
        /// positions at once.
        /// </summary>
        public bool CanSign(INObject obj, Guid? spotId, IEnumerable<int> positionIds)
        {
            if (!spotId.HasValue)
            {
                return false;
            }
            if (positionIds == null)
            {
                return false;
            }

            var signature = GetSignature(spotId.Value, obj);
            if (signature == null || signature.DatabaseId != _backend.GetDatabaseId())
            {
                return false;
            }
            if (signature.ObjectId != Guid.Empty && !IsRelatedTaskStarted(signature.ObjectId))
            {
                return false;
            }
            return positionIds.Contains(signature.PositionId);
        }

        private INSignature GetSignature(Guid spotId, INObject obj)
        {
            return obj.ActualFileSnapshot.Files.SelectMany(f => f.Signatures).FirstOrDefault(x => x.Id == spotId);
        }

        /// <summary>
        /// Reads the task's "state" attribute. A missing attribute, a value with no Guid, or the
        /// revoked state mean not started. Any state other than none means started. None counts
        /// only when the task type allows signing at that state.
        /// </summary>
        private bool IsRelatedTaskStarted(Guid taskId)
        {
            var taskObject = this._backend.GetObject(taskId);
            if (taskObject.Attributes.TryGetValue("state", out DValue taskState))
            {
                if (!taskState.GuidValue.HasValue || taskState.GuidValue.Value == SystemStates.TASK_REVOKED_STATE_ID)
                {
                    return false;
                }

                if (taskState.GuidValue.Value != SystemStates.NONE_STATE_ID || AllowSigningNotStarted(taskObject))
                {
                    return true;
                }
            }

            return false;
        }

        private bool AllowSigningNotStarted(INObject taskObject)
        {
            var attr = this._backend.GetType(taskObject.TypeId).Attributes.FirstOrDefault(x => x.Name == "AllowSigningAtNoneState");
            // The flag is on only when the type has an attribute with that name whose
            // configuration text is exactly "<True/>"; anything else gives false.
            return attr != null && attr.Configuration == "<True/>";
        }
    }
}
