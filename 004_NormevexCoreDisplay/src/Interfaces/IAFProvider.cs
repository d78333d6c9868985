/*
 * Declares what a provider must offer to work against an AF server and database: templates and
 * categories, elements under a root asset, unit-of-measure conversion, culture, and AF SDK version
 * checks. It extends IProvider and adds an event that carries an asset id when an attribute is
 * updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.UnitsOfMeasure;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Unit = Normevex.Core.Domain.Unit;

namespace Normevex.CoreDisplay.Interfaces
{
    public interface IAFProvider : IProvider
    {
        /// <summary>
        /// Server and database come back together as one pair of untyped objects.
        /// </summary>
        Tuple<object, object> GetServerAndDatabase();
        object GetATemplate(NormevexAFElementType element);
        object GetATemplate(string templateName);
        object GetACategory(NormevexAFElementType element);

        AFElement GetAFElement(in Guid<IAsset> assetId);
        IList<object> GetAFElements(in Guid<IAsset> rootAssetId, NormevexAFElementType elementType);
        bool ReInitialize();

        Unit GetUnitFromUOM(UOM uom);
        UOM GetUOMFromUnitId(Guid id);

        bool SetDatabase(string serverName, string databaseName);

        CultureInfo GetCulture();

        bool IsSupportedByAfSdk(float minVersionNeeded);

        string GetAfSdkVersion();

        bool IsTypeOf(AFElement element, NormevexAFElementType elementType);

        event Action<Guid/* assetId*/> AttributeUpdatedEvent;
    }
}
