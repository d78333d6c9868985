/*
 * Exposes an inherited DataContext through a Freezable so bindings outside the visual tree can
 * reach it; when that context is a collection, the current item of its default view is exposed
 * instead.
 */
using System.Windows;
using System.Windows.Data;

namespace Normevex.CoreDisplay.Controls
{
    public class DataContextSpy : Freezable
    {
        public DataContextSpy()
        {
            // A Binding with no path binds to the inherited data context, so this property tracks
            // it.
            BindingOperations.SetBinding(this, DataContextProperty, new Binding());
        }

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        public static readonly DependencyProperty DataContextProperty =
            FrameworkElement.DataContextProperty.AddOwner
                (typeof(DataContextSpy), new PropertyMetadata(null, null, OnCoerceDataContext));

        private static object OnCoerceDataContext
            (DependencyObject dependencyObject, object value)
        {
            if (!(dependencyObject is DataContextSpy dataContextSpy))
            {
                return value;
            }

            // When no default view comes back, the value passes through unchanged.
            var collectionView = CollectionViewSource.GetDefaultView(value);
            if (collectionView == null)
            {
                return value;
            }
            return collectionView.CurrentItem;
        }

        protected override Freezable CreateInstanceCore()
        {
            return new DataContextSpy();
        }
    }
}
