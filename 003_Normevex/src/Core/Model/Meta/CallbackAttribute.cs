using System;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Marks a record method that the Store calls by name ("AfterCreate", "Send", "Trim"). With
    /// Against set, the method is filed under that other record type; with IsStatic it is called
    /// once on a fresh instance rather than for each stored record.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class CallbackAttribute : Attribute
    {
        public CallbackAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool IsStatic { get; set; }

        public Type Against { get; set; }
    }
}
