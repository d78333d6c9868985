/*
 * Editable reference data source. It inherits Get by TimeSources and adds listing, deleting by
 * Guid, adding, adding children under a parent, and updating lists of ReferenceData. CanEdit
 * reports whether changes are allowed.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain;

namespace Normevex.Core.Interfaces
{
    public interface IReferenceDataProvider : IActiveReferenceData
    {
        IList<ReferenceData> GetReferenceData( );
        void DeleteReferenceData( IList<Guid> refDataList );
        void AddReferenceData( IList<ReferenceData> refDataList );
        void AddReferenceDataChild( ReferenceData parentRefData, IList<ReferenceData> childRefDataList );
        void UpdateReferenceData( IList<ReferenceData> updatedRefDataList );
        bool CanEdit( );
    }
}
