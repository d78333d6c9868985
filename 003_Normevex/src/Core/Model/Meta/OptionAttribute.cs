/*
 * Stores a type name. GetOptions instantiates that type with its parameterless constructor and
 * delegates to it, so an unresolvable name or a non-IOption type throws.
 */
using System;
using System.Collections.Generic;

namespace Normevex.Core.Model.Meta
{
    public class OptionAttribute : Attribute, IOption
    {
        public string Options { get; set; }

        public OptionAttribute(string class_name)
        {
            this.Options = class_name;
        }

        public List<Tuple<string, object>> GetOptions()
        {
            return (Activator.CreateInstance(Type.GetType(Options)) as IOption).GetOptions();
        }
    }
}
