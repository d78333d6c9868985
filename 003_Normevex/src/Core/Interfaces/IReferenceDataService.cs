/*
 * Manages reference data for assets identified by Guid<IAsset>, which each method takes with the
 * in modifier as a read-only reference. Callers can list an asset's reference data and a record's
 * children, create a record from a DateTime paired with a DateTime range, add a parent with its
 * children, and rename, annotate, delete or apply existing entries. The remaining members query or
 * switch the active, applied or manual state of an asset for a given TimeSources value.
 */
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;

namespace Normevex.Core.Interfaces
{
    public interface IReferenceDataService
    {
        IList<ReferenceData> GetReferenceData(in Guid<IAsset> elementId);

        IList<ReferenceData> GetReferenceDataChildren(Guid refDataRecordId);

        ReferenceData GetActiveReferenceData(in Guid<IAsset> elementId, TimeSources timeSource);

        /// <summary>
        /// The created ReferenceData is built from a Tuple pairing one DateTime with a Range of
        /// DateTime, plus integer flags.
        /// </summary>
        ReferenceData CreateReferenceData(in Guid<IAsset> elementId, Tuple<DateTime, Range<DateTime>> referenceData, int flags);

        void AddReferenceData(ReferenceData refDataParent, IList<ReferenceData> refDataChildren);

        bool CanManageReferenceData();

        void RenameReferenceData(ReferenceData orginalRefData, string newName);

        void AnnotateReferenceData(ReferenceData originalRefData, string annotation);

        void DeleteReferenceData(ReferenceData orginalRefData);

        void ApplyReferenceData(ReferenceData referenceData, TimeSources timeSource);

        bool IsReferenceDataApplied(in Guid<IAsset> elementId, TimeSources timeSource);

        /// <summary>
        /// Unlike the other per-asset members, the manual setter takes a numeric value with a unit
        /// Guid and no TimeSources, while its revert and check counterparts do take one.
        /// </summary>
        void SetManualReferenceData(in Guid<IAsset> elementId, double value, Guid unitId);
        void RevertManualReferenceData(in Guid<IAsset> elementId, TimeSources timeSource);

        bool IsManualReferenceData(in Guid<IAsset> elementId, TimeSources timeSource);

        ReferenceData GetReferenceDataRecord(in Guid<IAsset> elementId, TimeSources timeSource);

    }
}
