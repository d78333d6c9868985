/*
 * Property-change event arguments that pass the property name straight to the base.
 */
using System.ComponentModel;

namespace Normevex.Core.Model
{
    public class NotifyPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public NotifyPropertyChangedEventArgs(string property) : base(property) { }
    }
}
