/*
 * Abstract base for view models that raise PropertyChanged when their state changes and load or
 * clear their data as they are switched on or off. The Active setter drives the subclass's
 * LoadData and ClearData hooks, and Restart runs both in turn without touching Active. Property
 * setters go through the Set overloads, which write the field and raise PropertyChanged only when
 * the value differs; SetNotifyOnly raises the same event with NotifyPropertyChangedEventArgs
 * instead.
 */
using Normevex.Core.Model;
using Normevex.Core.Interfaces;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client
{
	public abstract class ViewModel : INotifyPropertyChanged, INameId
	{
		public bool IsSafeSendViewModel { get; set; }

		private bool active;
		public bool Active
		{
			get => active;
			set
			{
				// Only the false-to-true and true-to-false transitions run a hook; setting the
				// same value again does nothing. LoadData and ClearData run before the field
				// changes, so during them Active still reports the old value.
				if (!active && value)
				{
					Log.AtDebug("Loading VM: " + NameId);
					LoadData(); 
				}
				else if (!value && active)
				{
					Log.AtDebug("Clearing VM: " + NameId);
					ClearData();
				}
				Set(ref active, value);
			}
		}

		private bool hide;
		public bool Hide
		{
			get => hide;
			set => Set(ref hide, value);
		}

		private bool isSetup;
		public bool IsSetup
		{
			get => isSetup;
			set => Set(ref isSetup, value);
		}

		private int count;
		public int Count
		{
			get => count;
			set => Set(ref count, value);
		}

		/// <summary>
		/// Reloads without an Active change, so no PropertyChanged is raised for Active.
		/// </summary>
		public void Restart()
		{
			ClearData();
			LoadData();
		}

		protected abstract void LoadData();

		protected abstract void ClearData();

		public virtual void SetWhere(Func<Record, string, bool> where) { }

		public virtual void Transaction(Action action) { }

		public virtual void PasteTransaction(Action action) { }

		public virtual ObservableCollection<Record> Items { get; set; }

		public Record Query { get; set; }
		/// <summary>
		/// Falls back to the StringTable entry for NameId when UserNameId is null or empty.
		/// </summary>
		public string Name => UserNameId.IsNotNullOrEmpty() ? UserNameId : StringTable.Get(NameId);
		public string NameId { get; set; }
		public string UserNameId { get; set; }

		protected bool Set<T>(ref T variable, T value, [CallerMemberName] string propertyName = "")
		{
			// Two nulls count as equal; a non-null field set to null counts as a change when its
			// Equals returns false for null.
			if (variable == null && value != null || !variable?.Equals(value) == true)
			{
				variable = value;
				Change(propertyName);
				return true;
			}
			return false;
		}

		protected bool Set<T>(ref T variable, T value, System.Linq.Expressions.Expression<Func<T>> property) => Set(ref variable, value, PropertyExtractor.GetPropertyName(property));

		protected bool Set(ref int variable, int value, [CallerMemberName] string propertyName = "")
		{
			if (variable != value)
			{
				variable = value;
				Change(propertyName);
				return true;
			}
			return false;
		}

		protected bool Set(ref bool variable, bool value, [CallerMemberName] string propertyName = "")
		{
			if (variable != value)
			{
				variable = value;
				Change(propertyName);
				return true;
			}
			return false;
		}

		protected bool Set(ref DateTime variable, DateTime value, [CallerMemberName] string propertyName = "")
		{
			if (variable != value)
			{
				variable = value;
				Change(propertyName);
				return true;
			}
			return false;
		}

		protected bool SetNotifyOnly<T>(ref T variable, T value, [CallerMemberName] string property = "")
		{
			if (variable == null && value != null || !variable?.Equals(value) == true)
			{
				variable = value;
				Notify(property);
				return true;
			}
			return false;
		}

		protected void Change([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		public void Notify([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new NotifyPropertyChangedEventArgs(propertyName));

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
