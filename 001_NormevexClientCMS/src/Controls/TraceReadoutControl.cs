/*
 * Keeps a filtered list of readout traces. When Source changes, UpdateControl puts a filter on
 * Source's default collection view. The filter keeps non-Trace items and active traces that aren't
 * frequency markers, and copies each kept trace into a list. DataTraces is then replaced with a
 * fresh collection of that list. If Source is an ObservableCollection<Trace>, adding or removing
 * items reruns the update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Normevex.Core.Domain.CMS;
using Normevex.Core;

namespace Normevex.Client.CMS.Controls
{
    public class TraceReadoutControl : Control
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(object), typeof(TraceReadoutControl),
                                         new PropertyMetadata(null, OnDependencyPropertyChanged));

        public object Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public static readonly DependencyProperty DataTracesProperty =
            DependencyProperty.Register("DataTraces", typeof(ObservableCollection<Trace>), typeof(TraceReadoutControl),
                                         new PropertyMetadata(new ObservableCollection<Trace>()));

        public ObservableCollection<Trace> DataTraces
        {
            get => (ObservableCollection<Trace>)GetValue(DataTracesProperty);
            set => SetValue(DataTracesProperty, value);
        }

        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Exceptions from the update or the subscription are logged as warnings and not
                // rethrown.
                if (!(d is TraceReadoutControl control))
                {
                    return;
                }

                control.UpdateControl();

                // Only an ObservableCollection<Trace> Source is watched for item changes. Any
                // other source is filtered once per assignment.
                if (!(e.NewValue is ObservableCollection<Trace> newItem))
                {
                    return;
                }

                // Removing before adding leaves at most one copy of this control's handler on the
                // new collection.
                newItem.CollectionChanged -= control.TracesOnCollectionChanged;
                newItem.CollectionChanged += control.TracesOnCollectionChanged;
            }
            catch (Exception ex)
            {
                Log.AtWarning($"updating control failed with: {ex.Message}");
            }

        }

        public void TracesOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            UpdateControl();
        }

        private void UpdateControl()
        {
            if (Source == null)
            {
                return;
            }

            var collectionView = CollectionViewSource.GetDefaultView(Source);
            var dataTraces = new List<Trace>();

            // The filter is set on the shared default view of Source, so every other consumer of
            // that view sees the same filtering. The predicate also fills dataTraces as a side
            // effect each time the view evaluates an item.
            collectionView.Filter = x =>
            {
                var trace = x as Trace;

                if (trace == null)
                {
                    return true;
                }

                var result = trace.Active && !trace.IsFreqMarker;

                if (result)
                {
                    dataTraces.Add(trace);
                }

                return result;
            };

            // A new collection is assigned rather than the existing one mutated, so bindings to
            // DataTraces get a property change.
            DataTraces = new ObservableCollection<Trace>(dataTraces);
        }
    }
}
