using System;
using System.Collections.Generic;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.Interfaces
{
    /// <summary>
    /// Gives the ordered chain of data converters for a converter type Id.
    /// </summary>
    public interface IDataConverterProvider
    {
        IList<IDataConverter> GetDataConverters(in Guid<IDataConverter> converterTypeId);
    }
}
