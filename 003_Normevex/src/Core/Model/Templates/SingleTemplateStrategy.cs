using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Templates
{
    /// <summary>
    /// a template like ChannelLayOut only has one root
    /// </summary>
    public class SingleTemplateStrategy : TemplateAlgorithmBase
    {
        #region Implementation of ITemplateStrategy

        /// <summary>
        /// Does the Single Template strategy apply?
        /// </summary>
        /// <param name="roots"></param>
        /// <returns></returns>
        public override bool Applies(IEnumerable<Relationship> roots)
        {
            // True for any single root, including the Other2 root that SingleRecordStrategy also
            // matches.
            return roots.Count() == 1;
        }

        #endregion

        #region Overrides of TemplateAlgorithmBase

        /// <summary>
        /// An existing edit root is kept. Only a node without one takes the replacement root.
        /// </summary>
        protected override Record PreserveField(TemplateNode root, Record replacement_root, IEnumerable<TemplateNode> replacement_roots, IStore editStore)
        {
            if (root.EditRoot.IsNotNull())
            {
                return root.EditRoot;
            }
            return replacement_root;
        }

        #endregion
    }
}
