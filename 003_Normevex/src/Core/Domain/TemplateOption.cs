using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain
{
    /// <summary>
    /// Class to persist a template option/selection in the database.
    /// </summary>
    [DataContract]
    [ProtoContract]
    public class TemplateOption : Record
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateOption"/> class.
        /// </summary>
        public TemplateOption()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateOption"/> record.
        /// </summary>
        /// <param name="category">
        /// The Category.
        /// </param>
        /// <param name="id">
        /// The Identifier.
        /// </param>
        public TemplateOption(TemplateCategory category, Guid id)
        {
            Id = id;
            this.Category = category;
        }

        /// <summary>
        /// The selected template id.
        /// </summary>
        private Guid selectedTemplateId;

        /// <summary>
        /// The selected template name.
        /// </summary>
        private string selectedTemplateName = string.Empty;

        /// <summary>
        /// The category.
        /// </summary>
        private TemplateCategory category;

        /// <summary>
        /// The template items.
        /// </summary>
        private IEnumerable<Template> templateItems;

        #region Properties

        /// <summary>
        /// Gets the selected template id.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid SelectedTemplateId
        {
            get
            {
                return this.selectedTemplateId;
            }

            // The name is looked up before the id is stored. If no template with this id exists in
            // TemplateItems, the previous name is kept.
            set
            {
                this.SetTemplateName(value);
                Set(ref this.selectedTemplateId, value, "SelectedTemplateId");
            }
        }

        /// <summary>
        /// Gets the category.
        /// </summary>
        [DataMember]
        [ProtoMember(2)]
        public TemplateCategory Category
        {
            get
            {
                return this.category;
            }

            set
            {
                if (this.category != value)
                {
                    this.templateItems = null;
                    this.Clear();
                }

                Set(ref this.category, value, "Category");
            }
        }

        /// <summary>
        /// Gets the template name.
        /// </summary>
        [DataMember]
        [ProtoMember(3)]
        public string SelectedTemplateName
        {
            get
            {
                return this.selectedTemplateName;
            }

            set
            {
                Set(ref this.selectedTemplateName, value, "SelectedTemplateName");
            }
        }

        /// <summary>
        /// Gets the templates of this category.
        /// </summary>
        [SubSonicIgnore]
        [IgnoreDataMember]
        [ProtoIgnore]
        public IEnumerable<Template> TemplateItems
        {
            // The templates of this category are loaded once and kept. A later change to Category
            // causes them to be reloaded.
            get
            {
                if (this.templateItems.IsNull())
                {
                    // The list is filtered in memory after all templates have been loaded.
                    this.templateItems = Resolve<Template>(() => Store.All(new Template())
                        .Where(template => template.Category == this.Category).ToList());
                }

                return this.templateItems;
            }

            // Assigning only caches the value and does not replace the templateItems field, so the
            // getter can still return an earlier list.
            set
            {
                Cache(value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the query associated with this type.
        /// </summary>
        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<TemplateOption>(this);
        }

        /// <summary>
        /// Sets the template name from the given templateId.
        /// </summary>
        /// <param name="value">
        /// The template Id.
        /// </param>
        private void SetTemplateName(Guid value)
        {
            // The loop does not stop at the first match, so with duplicate ids the last matching
            // template's name wins.
            if (this.TemplateItems.IsNotNull())
            {
                foreach (Template currTemplate in this.TemplateItems)
                {
                    if (currTemplate.Id == value)
                    {
                        this.SelectedTemplateName = currTemplate.Name;
                    }
                }
            }
        }
        #endregion
    }
}
