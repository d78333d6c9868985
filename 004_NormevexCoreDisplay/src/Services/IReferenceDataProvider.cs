/*
 * Extends active reference lookup with listing, adding, updating and deleting reference data,
 * attaching children to a parent, and checking whether editing is allowed.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.CoreDisplay.Services
{
    public interface IReferenceDataProvider : IActiveReferenceData
    {
        IList<ReferenceData> GetReferenceData();

        void DeleteReferenceData(IList<Guid> refDataList);

        void AddReferenceData(IList<ReferenceData> refDataList);

        void AddReferenceDataChild(ReferenceData parentRefData, IList<ReferenceData> childRefDataList);

        void UpdateReferenceData(IList<ReferenceData> updatedRefDataList);

        bool CanEdit();
    }
}
