/*
 * A WPF control whose state is held entirely in dependency properties, so styles, templates and
 * bindings can set or read them. It carries the plot and container being shown and DataTemplates
 * for info, value, difference, point, cursor-sync and status content. It also has Visibility flags
 * for the trace title, data status and notes, plus two layout booleans. The class has no rendering
 * or update logic; its only override supplies RawAutomationPeer for UI automation.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Normevex.CoreDisplay.Controls.Automation;

namespace Normevex.CoreDisplay.Controls
{
    public class PlotHeader : Control
    {
        /// <summary>
        /// Registered with a null default and no change callback, so Plot stays null until set or
        /// bound, and setting it triggers only normal dependency property notification.
        /// </summary>
        public static readonly DependencyProperty PlotProperty =
            DependencyProperty.Register("Plot",
            typeof(Core.Domain.CMS.Plot),
            typeof(PlotHeader),
            new PropertyMetadata(null));

        /// <summary>
        /// The CLR wrapper only forwards to GetValue and SetValue. Bindings and styles set the
        /// dependency property directly and bypass it, so logic added here would not run for them.
        /// </summary>
        public Core.Domain.CMS.Plot Plot
        {
            get
            {
                return (Core.Domain.CMS.Plot)GetValue(PlotProperty);
            }
            set
            {
                SetValue(PlotProperty, value);
            }
        }

        /// <summary>
        /// Follows the same pattern as Plot: a null default and no callback.
        /// </summary>
        public static readonly DependencyProperty ContainerProperty =
            DependencyProperty.Register("Container",
            typeof(Core.Domain.CMS.Container),
            typeof(PlotHeader),
            new PropertyMetadata(null));

        public Core.Domain.CMS.Container Container
        {
            get
            {
                return (Core.Domain.CMS.Container)GetValue(ContainerProperty);
            }
            set
            {
                SetValue(ContainerProperty, value);
            }
        }

        /// <summary>
        /// The template properties are registered without metadata, so each defaults to null until
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty InfoTemplateProperty =
            DependencyProperty.Register("InfoTemplate",
            typeof(DataTemplate),
            typeof(PlotHeader));

        public DataTemplate InfoTemplate
        {
            get
            {
                return (DataTemplate)GetValue(InfoTemplateProperty);
            }
            set
            {
                SetValue(InfoTemplateProperty, value);
            }
        }

        public static readonly DependencyProperty ValueTemplateProperty =
            DependencyProperty.Register("ValueTemplate",
            typeof(DataTemplate),
            typeof(PlotHeader));

        public DataTemplate ValueTemplate
        {
            get
            {
                return (DataTemplate)GetValue(ValueTemplateProperty);
            }
            set
            {
                SetValue(ValueTemplateProperty, value);
            }
        }

        public static readonly DependencyProperty DifferenceTemplateProperty =
            DependencyProperty.Register("DifferenceTemplate",
            typeof(DataTemplate),
            typeof(PlotHeader));

        public DataTemplate DifferenceTemplate
        {
            get
            {
                return (DataTemplate)GetValue(DifferenceTemplateProperty);
            }
            set
            {
                SetValue(DifferenceTemplateProperty, value);
            }
        }

        /// <summary>
        /// The three Visibility flags default to Visible, so their parts appear unless a caller
        /// collapses or hides them.
        /// </summary>
        public static readonly DependencyProperty ShowTraceTitleProperty =
           DependencyProperty.Register("ShowTraceTitle",
            typeof(Visibility),
            typeof(PlotHeader),
            new PropertyMetadata(Visibility.Visible));

        public Visibility ShowTraceTitle
        {
            get
            {
                return (Visibility)GetValue(ShowTraceTitleProperty);
            }
            set
            {
                SetValue(ShowTraceTitleProperty, value);
            }
        }

        public static readonly DependencyProperty ShowDataStatusProperty =
            DependencyProperty.Register("ShowDataStatus",
            typeof(Visibility),
            typeof(PlotHeader),
            new PropertyMetadata(Visibility.Visible));

        public Visibility ShowDataStatus
        {
            get
            {
                return (Visibility)GetValue(ShowDataStatusProperty);
            }
            set
            {
                SetValue(ShowDataStatusProperty, value);
            }
        }

        public static readonly DependencyProperty ShowNotesProperty =
            DependencyProperty.Register("ShowNotes",
            typeof(Visibility),
            typeof(PlotHeader),
            new PropertyMetadata(Visibility.Visible));

        public Visibility ShowNotes
        {
            get
            {
                return (Visibility)GetValue(ShowNotesProperty);
            }
            set
            {
                SetValue(ShowNotesProperty, value);
            }
        }

        public static readonly DependencyProperty PointTemplateProperty =
            DependencyProperty.Register("PointTemplate",
            typeof(DataTemplate),
            typeof(PlotHeader));

        public DataTemplate PointTemplate
        {
            get
            {
                return (DataTemplate)GetValue(PointTemplateProperty);
            }
            set
            {
                SetValue(PointTemplateProperty, value);
            }
        }

        public static readonly DependencyProperty CursorSyncTemplateProperty =
            DependencyProperty.Register("CursorSyncTemplate",
            typeof(DataTemplate),
            typeof(PlotHeader));

        public DataTemplate CursorSyncTemplate
        {
            get
            {
                return (DataTemplate)GetValue(CursorSyncTemplateProperty);
            }
            set
            {
                SetValue(CursorSyncTemplateProperty, value);
            }
        }

        /// <summary>
        /// HorizontalLabels starts false while HorizontalFirstRow starts true; neither has a change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty HorizontalLabelsProperty =
            DependencyProperty.Register("HorizontalLabels",
            typeof(bool),
            typeof(PlotHeader),
            new PropertyMetadata(false));

        public bool HorizontalLabels
        {
            get
            {
                return (bool)GetValue(HorizontalLabelsProperty);
            }
            set
            {
                SetValue(HorizontalLabelsProperty, value);
            }
        }

        public static readonly DependencyProperty HorizontalFirstRowProperty =
            DependencyProperty.Register("HorizontalFirstRow",
            typeof(bool),
            typeof(PlotHeader),
            new PropertyMetadata(true));

        public bool HorizontalFirstRow
        {
            get
            {
                return (bool)GetValue(HorizontalFirstRowProperty);
            }
            set
            {
                SetValue(HorizontalFirstRowProperty, value);
            }
        }

        public static readonly DependencyProperty StatusTemplateProperty =
            DependencyProperty.Register("StatusTemplate",
            typeof(DataTemplate),
            typeof(PlotHeader));

        public DataTemplate StatusTemplate
        {
            get
            {
                return (DataTemplate)GetValue(StatusTemplateProperty);
            }
            set
            {
                SetValue(StatusTemplateProperty, value);
            }
        }

        #region Automation Testing

        /// <summary>
        /// Replaces the default automation peer with RawAutomationPeer for this control.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RawAutomationPeer(this);
        }
        #endregion
    }
}
