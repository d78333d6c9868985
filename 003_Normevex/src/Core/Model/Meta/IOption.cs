using System;
using System.Collections.Generic;

namespace Normevex.Core.Model.Meta
{
    /// <summary>
    /// Supplies the choices of a property: display text paired with the value.
    /// </summary>
    public interface IOption
    {
        List<Tuple<string, object>> GetOptions();
    }
}
