using System;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Marks a record type that is validated on its own rather than through its parent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DirectValidationAttribute : Attribute
    {
    }
}
