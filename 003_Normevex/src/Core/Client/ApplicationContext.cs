/*
 * Exposes one static context object shared by every instance; only the instance whose setter
 * changes it raises PropertyChanged.
 */
using System.ComponentModel;

namespace Normevex.Core.Client
{
	public class ApplicationContext : INotifyPropertyChanged
	{

		public static object GlobalContext { get; set; }
		public object Context
		{
			get
			{
				return GlobalContext;
			}
			set
			{
				// Compares references, so assigning the same object raises no event.
				if (value == GlobalContext) return;

				GlobalContext = value;

				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Context)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
