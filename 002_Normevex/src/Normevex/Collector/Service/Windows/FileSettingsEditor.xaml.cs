using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Normevex.Core.Extensions;
using Normevex.Core.Client;
using Normevex.Core;
using Normevex.Collector.Service;

namespace Normevex.Collector.Service.Windows 
{
	/// <summary>
	/// Interaction logic for FileSettingsEditor.xaml
	/// </summary>
	public partial class FileSettingsEditor : IFileSettingsEditor
	{
		public System.Windows.Input.ICommand Cancel { get; set; }
		public System.Windows.Input.ICommand Okay { get; set; }
		public FileSettingsEditor()
		{
			// Both commands can always execute. Their string parameter is ignored.
			Cancel = new Normevex.Core.Client.DelegateCommand<string>( s => true, OnCancel );
			Okay = new Normevex.Core.Client.DelegateCommand<string>( s => true, OnOkay );
			// Set before the page loads, so that its OK and Cancel buttons find them.
			InitializeComponent();
		}
		void OnCancel(string nothing)
		{
			// OKed is set before Close, so a caller that reads it after the window closes sees the
			// outcome.
			OKed = false ;
			Close();
		}
		void OnOkay(string nothing)
		{
			OKed = true ;
			Close();
		}
		#region IFileSettingsEditor Members
		bool oked;
		public bool OKed
		{
			get { return oked; }
			set 	{			oked = value; 	}
		}
		#endregion
	}
}
