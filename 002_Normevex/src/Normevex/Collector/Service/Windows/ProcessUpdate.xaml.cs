/*
 * Code-behind for a validation window whose OK flag also closes it. Setting the flag to true
 * stores the result and closes the window, while setting it to false only stores the value.
 */
using System.Windows;
using System.Windows.Controls;
using Normevex.Core;
using Normevex.Core.Extensions;
using Normevex.CoreDisplay.Controls;

namespace Normevex.Collector.Service.Windows 
{
	/// <summary>
	/// Interaction logic for ValidationWindow.xaml
	/// </summary>
	public partial class ValidationWindow : IValidationWindow
	{
		public ValidationWindow()
		{
			InitializeComponent();
		}

		#region IValidationWindow Members
		bool oked;
		public bool OKed
		{
			get { return oked; }

			set
			{
				oked = value;
				if (value) Close();
			}
		}

		#endregion
	}
}
