/*
 * Declares an internal, sealed, empty attribute in the Microsoft.CodeAnalysis namespace.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute: System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}
