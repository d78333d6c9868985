using System;

namespace Normevex.Core.Annotations
{
    /// <summary>
    /// Marks a property that must hold a value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredPropertyAttribute : Attribute
    {
    }
}
