using System;

namespace Normevex.Core.Model
{
    /// <summary>
    /// The string-table key of the text shown for an enum value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TranslatationKeyAttribute : Attribute
    {
        public TranslatationKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
