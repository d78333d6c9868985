using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using Normevex.Core.Model;

namespace Normevex.Core.Client {
    /// <summary>
    /// One property of two compared records, each side editable; Flush writes an edited side back
    /// into its record.
    /// </summary>
    public class PropertyEditor : INotifyPropertyChanged {
        private object value1;
        private object value2;

        public PropertyEditor(Brush color, string name, object value1, object value2, Record record1, Record record2, IList<Tuple<string, object>> availableItems) {
            Color          = color;
            Name           = name;
            this.value1    = value1;
            this.value2    = value2;
            Record1        = record1;
            Record2        = record2;
            AvailableItems = availableItems;
        }

        public Brush Color { get; }
        public string Name { get; }
        public Record Record1 { get; }
        public Record Record2 { get; }
        public IList<Tuple<string, object>> AvailableItems { get; }

        /// <summary>
        /// The view that shows the value: "float", "Combo", "Record" or "Id".
        /// </summary>
        public string ViewName { get; set; }

        public object Value1 {
            get { return value1; }
            set { value1 = value; Notify(nameof(Value1)); }
        }

        public object Value2 {
            get { return value2; }
            set { value2 = value; Notify(nameof(Value2)); }
        }

        /// <summary>
        /// Writes Value1 into Record1, or Value2 into Record2, as named by propertyName, converted
        /// to the type of the record's property; a chosen record gives its Id.
        /// </summary>
        public void Flush(string propertyName) {
            var record = propertyName == nameof(Value1) ? Record1 : propertyName == nameof(Value2) ? Record2 : null;
            var prop = record?.GetType().GetProperty(Name);
            if (prop == null || !prop.CanWrite) {
                return;
            }

            var value = propertyName == nameof(Value1) ? Value1 : Value2;
            if (value is Record chosen) {
                value = chosen.Id;
            }

            if (value != null && !prop.PropertyType.IsInstanceOfType(value)) {
                value = TypeDescriptor.GetConverter(prop.PropertyType).ConvertFrom(value.ToString());
            }

            prop.SetValue(record, value, null);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string name) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
