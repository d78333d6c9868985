/*
 * A control with no logic of its own. It holds a Trace, two data templates (value and info) and a
 * title visibility as dependency properties, so markup can set or bind them. The trace and
 * templates default to null, and the title defaults to visible.
 */
using System.Windows;
using System.Windows.Controls;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls
{
    public class TraceHeader : Control
    {
        public static readonly DependencyProperty TraceProperty =
            DependencyProperty.Register("Trace", typeof(Trace), typeof(TraceHeader), new PropertyMetadata(null));

        public Trace Trace
        {
            get { return (Trace)GetValue(TraceProperty); }
            set { SetValue(TraceProperty, value); }
        }

        public static readonly DependencyProperty ValueTemplateProperty =
            DependencyProperty.Register("ValueTemplate", typeof(DataTemplate), typeof(TraceHeader), new PropertyMetadata(null));

        public DataTemplate ValueTemplate
        {
            get { return (DataTemplate)GetValue(ValueTemplateProperty); }
            set { SetValue(ValueTemplateProperty, value); }
        }

        public static readonly DependencyProperty InfoTemplateProperty =
            DependencyProperty.Register("InfoTemplate", typeof(DataTemplate), typeof(TraceHeader), new PropertyMetadata(null));

        public DataTemplate InfoTemplate
        {
            get { return (DataTemplate)GetValue(InfoTemplateProperty); }
            set { SetValue(InfoTemplateProperty, value); }
        }

        /// <summary>
        /// The property is typed as Visibility, not bool, so a binding can hide or collapse the
        /// title directly without a converter.
        /// </summary>
        public static readonly DependencyProperty ShowTitleProperty =
            DependencyProperty.Register("ShowTitle", typeof(Visibility), typeof(TraceHeader), new PropertyMetadata(Visibility.Visible));

        public Visibility ShowTitle
        {
            get { return (Visibility)GetValue(ShowTitleProperty); }
            set { SetValue(ShowTitleProperty, value); }
        }
    }
}
