/*
 * Holds any object in a bindable Data dependency property on a Freezable, and CreateInstanceCore
 * supplies a fresh BindingProxy whenever WPF clones it.
 */
namespace Normevex.Core.Client
{
	using System.Windows;

	public class BindingProxy : Freezable
	{
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

		public object Data
		{
			get { return this.GetValue(DataProperty); }
			set { this.SetValue(DataProperty, value); }
		}

		protected override Freezable CreateInstanceCore()
		{
			return new BindingProxy();
		}
	}
}
