/*
 * A DataGrid combo-box column that edits the record property named by Path, converting between
 * that property and the selected item through an IdConverter that holds the column's items as
 * records. Changing SelectedValuePath, ItemsSource or Path rebuilds the editing style, the value
 * binding and the display path, so the column ends up consistent whichever of the three is set
 * last. An exception during the rebuild is logged and does not propagate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Controls
{
    public class IdSelectorColumn : DataGridComboBoxColumn
    {
        public static readonly DependencyProperty PathProperty =
            DependencyProperty.Register("Path", typeof (string), typeof (IdSelectorColumn),
                new UIPropertyMetadata(null));

        public static readonly DependencyProperty EnablePasteProperty =
            DependencyProperty.Register("EnablePaste", typeof (bool), typeof (IdSelectorColumn),
                                        new UIPropertyMetadata(true));

        public IdSelectorColumn()
        {
            // FindResource throws if no resource with this key can be found, and
            // Application.Current must exist. SetupProperties replaces this style as soon as it
            // runs.
            EditingElementStyle = (Style)Application.Current.FindResource("EnumColumnEditElementStyle");
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Only these three properties trigger a rebuild; any other property change keeps the
            // current binding.
            if (e.Property == SelectedValuePathProperty
                || e.Property == ItemsSourceProperty
                || e.Property == PathProperty)
            {
                try
                {
                    SetupProperties();
                }
                catch(Exception ex)
                {
                    ex.Log("Failed to set properties of id selector column");
                }
            }
        }

        public bool EnablePaste
        {
            get { return (bool) GetValue(EnablePasteProperty); }
            set { SetValue(EnablePasteProperty, value); }
        }

        public string Path
        {
            get { return (string) GetValue(PathProperty); }
            set { SetValue(PathProperty, value); }
        }

        private void SetupProperties()
        {
            var that = this;
            var style = new Style(typeof (ComboBox));
            style.Setters.Add(new Setter(UIElement.IsEnabledProperty, true));
            that.EditingElementStyle = style;
            // The explicit cast throws if ItemsSource is a collection that is not an IList of
            // Record. A null ItemsSource passes through as null. A thrown exception reaches the
            // catch in OnPropertyChanged and is logged.
            that.SelectedValueBinding = new Binding(that.Path)
                                   {
                                       Converter = new Helpers.IdConverter()
                                       {
                                           Records = (System.Collections.Generic.IList<Normevex.Core.Model.Record>)that.ItemsSource
                                       },
                                       ConverterParameter = that.SelectedValuePath,
                                       ValidatesOnDataErrors = true,
                                       UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged // this will save the value to the record immediately
                                   };

            // The combo box displays the same member that supplies its selected value.
            that.DisplayMemberPath = that.SelectedValuePath;
        }
    }
}
