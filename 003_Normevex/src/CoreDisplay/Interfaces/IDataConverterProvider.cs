using System;
using System.Collections.Generic;

namespace Normevex.CoreDisplay.Interfaces
{
    /// <summary>
    /// Gives the ordered chain of data converters for a converter type Id.
    /// </summary>
    public interface IDataConverterProvider
    {
        IList<IDataConverter> GetDataConverters(Guid converterTypeId);
    }
}
