using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    /// <summary>
    ///     Gets a property of a Id from Records
    ///     Example Name from FolderId (GroupId is equivalent to FolderId), the Converter will locate a value based on Id from
    ///     Group record and find property, which will return Group.Name
    /// </summary>
    public class IdConverter : IValueConverter
    {
        /// <summary>
        ///     Provides the set of reacords that will house the Ids associated with parameter.  The ID will be located within the
        ///     Records by the name of the parameter.
        /// </summary>
        public System.Collections.Generic.IList<Model.Record> Records { get; set; }

        /// <summary>
        ///     Param = Property to get from Records based on Id
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing is what a caught exception leaves behind, so a failed lookup
            // leaves the target's current value unchanged.
            var result = Binding.DoNothing;
            try
            {
                (!(value is Guid)).Throws<ArgumentException>("Only Guids can be converted");
                // A null value or no Records yields Guid.Empty rather than a property value; a
                // missing parameter keeps the target unchanged.
                if (value.IsNull() || Records.IsNull()) return Guid.Empty;
                if (parameter == null) return result;

                var id = (Guid) value;
                var p = parameter.ToString();
                var record = Records.FirstOrDefault(x => x.Id == id);
                // An id not found in Records gives null, which differs from the DoNothing returned
                // on exceptions.
                if (record.IsNull()) return null;
                (!record.HasProperty(p)).Throws<ArgumentException>("Property not found on record");
                // The property name comes from the binding parameter, for example "Name" returns
                // the matching record's Name.
                result = record.GetProperty(p);
            }
            catch (Exception e)
            {
                e.Log("IdConverter failed to convert");
            }
            return result;
        }

        /// <summary>
        ///     parameter is the Property to convert back
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter == null) return Binding.DoNothing;
            try
            {
                if (value.IsNull()) return Guid.Empty;
                // Matches on the string form of the property, so the first record whose property
                // text equals the value wins when several share it.
                var record = Records.FirstOrDefault(x => x.GetProperty(parameter.ToString()).ToString() == value.ToString());
                return record.IsNull() ? Binding.DoNothing : record.Id;
            }
            catch (Exception e)
            {
                e.Log("IdConverter failed to convert back");
            }
            return Binding.DoNothing;
        }
    }
}
