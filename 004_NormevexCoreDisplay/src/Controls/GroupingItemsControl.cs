/*
 * Shows a bound collection through its default collection view, grouped by a semicolon-separated
 * list of property paths, sorted ascending by one property path, and filtered to hide chart values
 * marked as frequency markers. Only a change of Source runs UpdateControl, and GroupNames and
 * SortName are read at that moment, so they need to be set before Source. The default view is
 * shared with other controls bound to the same collection, so the grouping, sort and filter reach
 * them as well.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;


namespace Normevex.CoreDisplay.Controls
{
    public class GroupingItemsControl : ItemsControl
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(object), typeof(GroupingItemsControl),
                                        new PropertyMetadata(null, OnDependencyPropertyChanged));

        public static readonly DependencyProperty SortKeysProperty =
            DependencyProperty.Register("SortKeys", typeof(string), typeof(GroupingItemsControl),
                                        new PropertyMetadata(""));

        public static readonly DependencyProperty SortNameProperty =
            DependencyProperty.Register("SortName", typeof(string), typeof(GroupingItemsControl),
                                        new PropertyMetadata("Trace.SortKey"));

        public static readonly DependencyProperty GroupNamesProperty =
            DependencyProperty.Register("GroupNames", typeof(string), typeof(GroupingItemsControl),
                                        new PropertyMetadata(""));

        public object Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public string SortKeys
        {
            get { return (string)GetValue(SortKeysProperty); }
            set { SetValue(SortKeysProperty, value); }
        }

        public string GroupNames
        {
            get { return (string)GetValue(GroupNamesProperty); }
            set { SetValue(GroupNamesProperty, value); }
        }

        public string SortName
        {
            get { return (string)GetValue(SortNameProperty); }
            set { SetValue(SortNameProperty, value); }
        }

        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GroupingItemsControl groupingItemsControl)
            {
                groupingItemsControl.UpdateControl();
            }
        }

        private void UpdateControl()
        {
            if (Source == null)
            {
                return;
            }

            var view = CollectionViewSource.GetDefaultView(Source);
            // Groups and sort are added only while the view has no groups, so setting Source again
            // to the same collection does not stack duplicate descriptions.
            if (view.GroupDescriptions.Count == 0)
            {
                // Example: GroupNames 'A;B' adds two descriptions, giving groups by A with
                // subgroups by B.
                foreach (var part in GroupNames.Split(';'))
                {
                    view.GroupDescriptions.Add(new PropertyGroupDescription(part));
                }
                view.SortDescriptions.Add(new SortDescription(SortName, ListSortDirection.Ascending));
            }

            // The filter is replaced on every update; items that are not ChartValueDisplay always
            // pass.
            view.Filter = x =>
            {
                var ct = x as ChartValueDisplay;
                return ct == null || ct.IsFreqMarker == false;
            };
            ItemsSource = view;
        }
    }

}
