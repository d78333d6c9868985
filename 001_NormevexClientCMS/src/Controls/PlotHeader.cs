/*
 * Defines a chart-header control that holds no logic of its own and only exposes bindable settings
 * for its control template. The template can read the Plot and Container objects, several
 * DataTemplates for the header's sections, two Visibility switches and a layout flag. None of the
 * registrations has a change callback, so nothing in this class reacts when a value is set. Any
 * effect of a value comes from the template and bindings that read these properties. The control
 * also supplies a RawAutomationPeer for UI automation.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Normevex.Client.CMS.Controls.Automation;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls
{
    public class PlotHeader : Control
    {
        /// <summary>
        /// Registered without metadata, so Plot reads null until a binding or caller sets it; the
        /// same holds for Container and for each DataTemplate property below.
        /// </summary>
        public static readonly DependencyProperty PlotProperty =
            DependencyProperty.Register(nameof(Plot), typeof(Plot), typeof(PlotHeader));

        public static readonly DependencyProperty ContainerProperty =
            DependencyProperty.Register(nameof(Container), typeof(Container), typeof(PlotHeader));

        public static readonly DependencyProperty
            InfoTemplateProperty = DependencyProperty.Register(nameof(InfoTemplate), typeof(DataTemplate),
                typeof(PlotHeader));

        public static readonly DependencyProperty
            ValueTemplateProperty = DependencyProperty.Register(nameof(ValueTemplate), typeof(DataTemplate),
                typeof(PlotHeader));

        public static readonly DependencyProperty DifferenceTemplateProperty =
            DependencyProperty.Register(nameof(DifferenceTemplate), typeof(DataTemplate),
                typeof(PlotHeader));

        /// <summary>
        /// Typed as Visibility rather than bool, and defaults to Visible, so the trace title shows
        /// unless it is explicitly collapsed or hidden.
        /// </summary>
        public static readonly DependencyProperty ShowTraceTitleProperty = DependencyProperty.Register(
            nameof(ShowTraceTitle), typeof(Visibility), typeof(PlotHeader), new PropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Same pattern as ShowTraceTitle: a Visibility value that defaults to Visible, so notes
        /// show unless this is set otherwise.
        /// </summary>
        public static readonly DependencyProperty ShowNotesProperty = DependencyProperty.Register(
            nameof(ShowNotes), typeof(Visibility), typeof(PlotHeader), new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty
            PointTemplateProperty = DependencyProperty.Register(nameof(PointTemplate), typeof(DataTemplate),
                typeof(PlotHeader));

        public static readonly DependencyProperty
            CursorSyncTemplateProperty = DependencyProperty.Register(nameof(CursorSyncTemplate), typeof(DataTemplate),
                typeof(PlotHeader));

        /// <summary>
        /// Defaults to true; this is the only bool setting on the header, and nothing in the class
        /// reads it itself.
        /// </summary>
        public static readonly DependencyProperty HorizontalFirstRowProperty = DependencyProperty.Register(
            nameof(HorizontalFirstRow), typeof(bool), typeof(PlotHeader), new PropertyMetadata(true));

        public static readonly DependencyProperty StatusTemplateProperty =
            DependencyProperty.Register(nameof(StatusTemplate), typeof(DataTemplate),
                typeof(PlotHeader));

        public Plot Plot
        {
            get => (Plot) GetValue(PlotProperty);
            set => SetValue(PlotProperty, value);
        }

        public Container Container
        {
            get => (Container) GetValue(ContainerProperty);
            set => SetValue(ContainerProperty, value);
        }

        public DataTemplate InfoTemplate
        {
            get => (DataTemplate) GetValue(InfoTemplateProperty);
            set => SetValue(InfoTemplateProperty, value);
        }

        public DataTemplate ValueTemplate
        {
            get => (DataTemplate) GetValue(ValueTemplateProperty);
            set => SetValue(ValueTemplateProperty, value);
        }

        public DataTemplate DifferenceTemplate
        {
            get => (DataTemplate) GetValue(DifferenceTemplateProperty);
            set => SetValue(DifferenceTemplateProperty, value);
        }

        public Visibility ShowTraceTitle
        {
            get => (Visibility) GetValue(ShowTraceTitleProperty);
            set => SetValue(ShowTraceTitleProperty, value);
        }

        public Visibility ShowNotes
        {
            get => (Visibility) GetValue(ShowNotesProperty);
            set => SetValue(ShowNotesProperty, value);
        }

        public DataTemplate PointTemplate
        {
            get => (DataTemplate) GetValue(PointTemplateProperty);
            set => SetValue(PointTemplateProperty, value);
        }

        public DataTemplate CursorSyncTemplate
        {
            get => (DataTemplate) GetValue(CursorSyncTemplateProperty);
            set => SetValue(CursorSyncTemplateProperty, value);
        }

        public bool HorizontalFirstRow
        {
            get => (bool) GetValue(HorizontalFirstRowProperty);
            set => SetValue(HorizontalFirstRowProperty, value);
        }

        public DataTemplate StatusTemplate
        {
            get => (DataTemplate) GetValue(StatusTemplateProperty);
            set => SetValue(StatusTemplateProperty, value);
        }

        /// <summary>
        /// Returns a RawAutomationPeer in place of the peer that Control would otherwise create for
        /// UI automation.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
    }
}
