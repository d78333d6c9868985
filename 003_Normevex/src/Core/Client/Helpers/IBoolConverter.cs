using System.Windows.Data;

namespace Normevex.Core.Client.Helpers
{
    //interfaces for classes that implement IValueConverter<bool,T>
    //where T is some type that represents a binary value (bool, System.Window.Visibility, etc...)
    public interface IBoolConverter
    {
        /// <summary>
        /// Value the converter produces for true. It is typed object so it can hold a bool, a
        /// Visibility or another type.
        /// </summary>
        object True { get; set; }
        object False {get; set; }
    }
}
