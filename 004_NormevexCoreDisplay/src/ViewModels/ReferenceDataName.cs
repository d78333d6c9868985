/*
 * Exposes reference data names to bindings and converts values for display. ReferenceDataName
 * looks names up in a ReferenceDataProvider and raises property notifications whenever the
 * provider changes or loads, so bound text refreshes. ReferenceDataConverter multiplies a number
 * by its parameter for a single binding, and for a multi binding passes a name and a
 * ReferenceDataName into the indexer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Services;

namespace Normevex.CoreDisplay.ViewModels
{
    public class ReferenceDataName:ViewModel
    {
        public ReferenceDataProvider provider;
        public string Asset { get; set; }

        public static ReferenceDataName Provider {get; set;}

        public ReferenceDataName(ReferenceDataProvider provider)
        {
            this.provider = provider;
            this.provider.Changed += Provider_Changed;
            this.provider.LoadedEvent += new System.Action<IList<ReferenceData>>(Provider_LoadedEvent);
        }

        private void Provider_LoadedEvent(IList<ReferenceData> obj)
        {
            Provider_Changed();
        }

        private void Provider_Changed() { 
            Notify("Item[]"); //Notify that the indexer needs to reload
            Notify("Items");
        }
        
        /// <summary>
        /// Only the part before the first backslash is used as the asset name, so "Pump1\Flow"
        /// looks up "Pump1"; a missing entry yields an empty string.
        /// </summary>
        public string this[string assetPath, TimeSources kind] {
            get {
                string assetName = assetPath.Split('\\')[0];
                var item = provider.Get(assetName, kind);
                return item != null ? item.Name : "";
            }
        }

        public string this[TimeSources kind] {
            get
            {
                var item = provider.Get(kind);
                return item != null ? item.Name : "";
            }
        }

        protected override void ClearData()
        {
        }

        protected override void LoadData()
        {
        }
    }


    [ValueConversion(typeof(double), typeof(string))]
    public class ReferenceDataConverter : IMultiValueConverter
    {
        object[] values;
        /// <summary>
        /// Returns value times parameter; for example, 2.5 with parameter "4" gives 10.0. Anything
        /// that cannot be converted is logged and gives 0.0.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double ret = 0.0;
            try
            {
                double v = System.Convert.ToDouble(value);
                double multiple = System.Convert.ToDouble(parameter);
                ret = v*multiple;
            }
            catch(Exception ex)
            {
                ex.Log("Multiply failed");
            }
            return ret;
        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.Data.Binding.DoNothing;
        }


        /// <summary>
        /// Needs at least two values, a string name followed by a ReferenceDataName; otherwise the
        /// result is an empty string.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 1 && values[0] is string && values[1] is ReferenceDataName)
            {
                string name = (string) values[0];
                ReferenceDataName data = (ReferenceDataName)values[1];
                return data[name, TimeSources.ReferenceData];
            }
            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
