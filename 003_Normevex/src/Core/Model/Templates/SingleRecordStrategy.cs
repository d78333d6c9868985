using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Extensions;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Templates
{
    /// <summary>
    /// It isn't truly a template instantiation if there isn't a relationship to the template.  This strategy
    /// is for following the working-copy pattern.  This strategy would be invoked to instantiate the template
    /// Channel Lay-Out from the edit copy of the template instrument.
    /// </summary>
    public class SingleRecordStrategy : TemplateAlgorithmBase
    {
        #region Implementation of ITemplateStrategy

        /// <summary>
        /// If there are no defined template relationships, create one for the given parent (root).
        /// This is used for operations like:  Channel Layout on a Template Instrument.  Because
        /// the modules are stored in the database under the template instument's edit copy.
        /// </summary>
        /// <param name="roots"></param>
        /// <returns></returns>
        public override bool Applies(IEnumerable<Relationship> roots)
        {
            // Matches only a single root of type Other2, which is the relationship type that
            // GetTemplateRoots builds below.
            return roots.Count() == 1 && roots.First().RelationshipType == RelationshipTypes.Other2;
        }

        #endregion

        #region Overrides of TemplateAlgorithmBase

        protected override IEnumerable<Relationship> GetTemplateRoots(Guid templateId, Record root, IStore templateStore)
        {
            var templateRoots = base.GetTemplateRoots(templateId, root, templateStore);

            // if there are no defined relationships
            if (!templateRoots.Any())
            {
                // UseActiveRecord is switched off only for the clone and turned back on straight
                // after.
                root.UseActiveRecord = false;
                var copy = root.Clone<Record>();
                root.UseActiveRecord = true;

                // The copy takes the template id, so Single looks up the template's own version of
                // a record of the root's type.
                copy.Id = templateId;

                // get the template copy of the root from the template store
                var templateCopy = templateStore.Single(copy);

                // any number of templates pattern where the database parent
                // was the edit copy of the Template Record (any number of modules)
                templateRoots = new List<Relationship>
                {
                    new Relationship
                    {
                        // The built relationship has no ParentId set, only the child and the
                        // Other2 type.
                        Child = templateCopy,
                        ChildId = templateCopy.Id,
                        RelationshipType = RelationshipTypes.Other2
                    }
                };
            }

            return templateRoots;
        }

        #endregion
    }
}
