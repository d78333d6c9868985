/*
 * Looks up objects by string key, either through a read-only indexer or through GetObject, whose
 * owner start argument defaults to null.
 */
namespace Normevex.Core.Interfaces
{
    public interface IObjectIndexer
    {
        object this[string key]
        {
            get;
        }

        object GetObject(string key, object ownerStart= null);
    }
}
