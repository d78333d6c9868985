/*
 * Exposes the active traces of a bound Source that are not frequency markers as DataTraces. A
 * change of Source runs UpdateControl, which puts a filter on the default collection view of
 * Source and collects the traces that pass it. When the new Source is an ObservableCollection of
 * traces, each later change to that collection repeats the update.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Normevex.Core;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.Controls
{
    public class TraceReadoutControl : Control
    {
        public object Source
        {
            get { return GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        /// <summary>
        /// Only Source has a change callback; DataTraces is an output that UpdateControl sets.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof (object), typeof (TraceReadoutControl),
                new PropertyMetadata(null, OnDependencyPropertyChanged));

        public static readonly DependencyProperty DataTracesProperty =
            DependencyProperty.Register("DataTraces", typeof (ObservableCollection<Trace>), typeof (TraceReadoutControl),
                new PropertyMetadata(new ObservableCollection<Trace>()));

        public ObservableCollection<Trace> DataTraces
        {
            get { return (ObservableCollection<Trace>) GetValue(DataTracesProperty); }
            set { SetValue(DataTracesProperty, value); }
        }

        /// <summary>
        /// Removing the handler before adding it stops a collection that is assigned twice from
        /// being subscribed twice. Any exception is logged as a warning rather than passed on.
        /// </summary>
        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                var control = d as TraceReadoutControl;
                if (control == null)
                {
                    return;
                }
                control.UpdateControl();

                var dataTracesProperty = e.NewValue as ObservableCollection<Trace>;
                if (dataTracesProperty == null)
                {
                    return;
                }
                dataTracesProperty.CollectionChanged -= control.TracesOnCollectionChanged;
                dataTracesProperty.CollectionChanged += control.TracesOnCollectionChanged;
            }
            catch (Exception ex)
            {
                Log.AtWarning(string.Format("updating control failed with: {0}", ex.Message));
            }
        }

        public void TracesOnCollectionChanged(object sender, [NotNull] NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
        {
            UpdateControl();
        }
        private void UpdateControl()
        {
            if (Source == null)
            {
                return;
            }

            // The default view is shared by every binding to Source that uses it, so this filter
            // also hides inactive traces and frequency markers there.
            ICollectionView sourceCollectionView = CollectionViewSource.GetDefaultView(Source);

            var dataTraces = new List<Trace>();
            // Items that are not traces pass the filter. dataTraces is filled as a side effect
            // while the view runs the filter, which assigning Filter sets off, so the list is
            // complete before DataTraces is replaced.
            sourceCollectionView.Filter = (x =>
            {
                var trace = x as Trace;
                if (trace == null)
                {
                    return true;
                }

                bool visible = trace.Active && !trace.IsFreqMarker;
                if (visible)
                    dataTraces.Add(trace);

                return visible;
            });
            // A new collection is assigned on each update, so bindings see a property change
            // rather than changes to items.
            DataTraces = new ObservableCollection<Trace>(dataTraces);
        }
    }
}
