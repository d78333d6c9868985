/*
 * Supplies localised text from StringTable by id in XAML and shows the raw id in the designer. It
 * can wrap the text with a format string and append a suffix.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class Text : MarkupExtension
    {
        public string Augment { get; set; }

        private readonly string id;

        public Text(string id)
        {
            this.id = id;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            string s = DesignerProperties.GetIsInDesignMode(new DependencyObject()) ? id : StringTable.Get(id);
            if (StringFormat.IsNotNullOrEmpty())
            {
                // StringFormat takes the text as {0}: "{0}:" with Augment " *" turns "Name" into
                // "Name: *".
                s = string.Format(StringFormat, s);
            }
            return s + Augment;
        }

        public string StringFormat { get; set; }
    }
}
