/*
 * Binds a bool to one of two brushes. ColorBinding is a Binding that installs its own
 * InnerBoolColorConverter and keeps the chosen brushes on it, so the True and False properties
 * read and write straight through to that converter. The converter picks True for a true value and
 * False for a false one. Changes from the target are ignored because ConvertBack returns
 * Binding.DoNothing.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class ColorBinding: Binding
    {
        /// <summary>
        /// Each binding owns its converter. The field initializer runs before the constructor body,
        /// so the converter already exists when the brushes are set.
        /// </summary>
        InnerBoolColorConverter converter=new InnerBoolColorConverter();

        #region  Instance 
        /// <summary>
        /// Color Binding
        /// </summary>
        /// <param name="path">Binding Path</param>
        /// <param name="_true">Color in True</param>
        /// <param name="_false">Color in False</param>
        public ColorBinding(string path, Brush _true, Brush _false):base(path)
        {
            Converter = converter;
            True = _true;
            False = _false;
        }
        #endregion

        #region Properties 
        public Brush True
        {
            get { return converter.True; }
            set { converter.True = value; }
        }

        public Brush False
        {
            get { return converter.False; }
            set { converter.False = value; }
        }
        #endregion

    }

    internal class InnerBoolColorConverter : IValueConverter
    {
        #region Properties 
        public Brush True { get; set; }
        public Brush False { get; set; }
        #endregion

        #region Constructor 
        public InnerBoolColorConverter()
        {
            // ColorBinding replaces both defaults in its constructor.
            True = Brushes.Black;
            False = Brushes.White;
        }
        #endregion

        #region Converter 
        public object Convert(object value, 
                              Type targetType, 
                              object parameter, 
                              System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value yields black, whatever True and False hold.
            Brush visibility = Brushes.Black;

            try
            {
                if (value is bool)
                {
                    var converted=(bool)value;
                    visibility = converted ? True : False;
                }
            }
            catch (Exception ex)
            {
                ex.Log("Failed to convert to visibility");
            }

            return visibility;
        }

        public object ConvertBack(object value, 
                                  Type targetType, 
                                  object parameter, 
                                  System.Globalization.CultureInfo culture)
        {
            return Binding.DoNothing;
        }
        #endregion
    }
}
