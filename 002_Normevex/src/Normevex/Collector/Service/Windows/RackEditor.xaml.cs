using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Normevex.Core.Extensions;
using Normevex.Client;
using Normevex.Core;
using Normevex.Core.Client;
namespace Normevex.Collector.Service.Windows 
{
	/// <summary>
	/// Interaction logic for RackEditor.xaml
	/// </summary>
	public partial class RackEditor : IRackEditor
	{
		public System.Windows.Input.ICommand Cancel { get; set; }
		public System.Windows.Input.ICommand Okay { get; set; }
		public RackEditor()
		{
			// Both commands can always execute. Their string parameter is ignored.
			Cancel = new Normevex.Core.Client.DelegateCommand<string>( s => true, OnCancel );
			Okay = new Normevex.Core.Client.DelegateCommand<string>( s => true, OnOkay );
			// Set before the page loads, so that its OK and Cancel buttons find them.
			InitializeComponent();
		}
		void OnCancel(string nothing)
		{
			// OKed is set before Close, so the caller sees the outcome once the window has closed.
			OKed = false ;
			Close();
		}
		void OnOkay(string nothing)
		{
			OKed = true ;
			Close();
		}
		#region IRackEditor Members
		bool oked;
		public bool OKed
		{
			get { return oked; }
			set 	{			oked = value; 	}
		}
		#endregion
	}
}
