using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Templates
{
    /// <summary>
    /// Template Roots can not be discovered by basic Relationship rules, in other words
    /// all of the children are not the same type.  In order to properly discover the roots
    /// a more involved algorithim must be used.
    /// </summary>
    public class HeterogeneousStrategy : TemplateAlgorithmBase
    {
        #region Implementation of ITemplateStrategy

        /// <summary>
        /// Does the heterogeneous strategy apply?
        /// </summary>
        /// <param name="roots"></param>
        /// <returns></returns>
        public override bool Applies(IEnumerable<Relationship> roots)
        {
            // True for two or more roots where at least one child type differs from the first.
            // This cannot overlap HomogeneousStrategy. Single roots fall to the single-root
            // strategies.
            return roots.Count() > 1 &&
                   !roots.All(
                       r =>
                       r.Child.GetType() ==
                       roots.First().Child.GetType());
        }

        #endregion
    }
}
