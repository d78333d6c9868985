using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Templates
{
    /// <summary>
    /// The template operation takes place from the perspective of a Parent Record. 
    /// For example an Addable Module Template 
    /// is used to add modules with templates from the parent Instrument Record.
    /// 
    /// Template Roots are discovered using a Relationship Parent.Child.With.Parent = Null.
    /// The tempate roots are all of the same type.
    /// 
    /// A root is ordered within its siblings, the order will be used as an index into the parent's
    /// children to choose a replacement root.
    /// 
    /// In this scenario template root that lives on a channel, and a new channel is required
    /// for the instantiating module. The template's channel 
    /// will not be used, instead it will be assigned a new channel to live on from the instantiating
    /// module.
    /// 
    /// For example Channel Template Root operate on a parent Module, and the
    /// following Sensors is the channel that will be replaced. 
    /// </summary>
    public class HomogeneousStrategy : TemplateAlgorithmBase
    {
        #region Implementation of ITemplateStrategy

        /// <summary>
        /// Does the homogeneous strategy apply?
        /// </summary>
        /// <param name="roots"></param>
        /// <returns></returns>
        public override bool Applies(IEnumerable<Relationship> roots)
        {
            // Two or more roots with one child type. The same roots also satisfy
            // FastHomogeneousStrategy whenever the first root's parent is one of its two segment
            // templates.
            return roots.Count() > 1 &&
                   roots.All(
                       r =>
                       r.Child.GetType() ==
                       roots.First().Child.GetType());
        }

        #endregion

        #region Overrides of TemplateAlgorithmBase

        /// <summary>
        /// The template relationship's Order becomes the index in the path, so Order 3 gives
        /// "/Next[3]". The path is resolved through the replacement root's own store.
        /// </summary>
        protected override Record GetReplacementRoot(Relationship template_relationship, Record replacement_root)
        {
            return replacement_root.Store.GetRecord(replacement_root, 
                                                    "/Next[" + template_relationship.Order + "]");
        }

        #endregion
    }
}
