/*
 * Wraps an Action as a WPF ICommand that can always execute, ignores its parameter, and logs
 * rather than rethrows any exception from the action.
 */
using System;
using System.Windows.Input;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client
{
	public class ParameterlessDelegateCommand : ICommand
	{
		private readonly Action execute;

		public ParameterlessDelegateCommand(Action execute)
		{
			this.execute = execute;
		}


		public ParameterlessDelegateCommand() { }

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public event EventHandler CanExecuteChanged
		{
			// Re-query notifications come from CommandManager.RequerySuggested, not from this
			// class.
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public void Execute(object parameter)
		{
            try
			{ 
                this.execute();
			}
			catch (Exception ex)
			{
				ex.Log ("Command Failed");
			}
		}


		public string Name
		{
			get;
			set;
		}
	}
}
