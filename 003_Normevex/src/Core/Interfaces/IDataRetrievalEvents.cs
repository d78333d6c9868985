/*
 * Declares a DataLoadedEvent and a DataLoaded method of the same shape.
 */
using System.ServiceModel;

namespace Normevex.Core.Interfaces
{
    public interface IDataRetrievalEvents
    {
        event System.Action DataLoadedEvent;
        void DataLoaded();
    }
}
