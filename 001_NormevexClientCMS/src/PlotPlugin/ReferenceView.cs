/*
 * Holds a plot and its reference data, and turns name changes on the reference into a rename
 * command. Setting Reference moves the PropertyChanged subscription to the new object. ClearData
 * locks the unlocked trace named "Primary", drops the subscription and disposes the session passed
 * in.
 */
using System;

namespace Normevex.Client.CMS.PlotPlugin
{
	using System.ComponentModel;
	using Core.Domain;
	using Core.Client;
	using Core.Domain.CMS;
	using Core.Model;
	using Commands;

	public sealed class ReferenceView : ViewModel, IDisposable
	{
		private readonly IDisposable session;
		public ReferenceView(IDisposable session)
		{
			this.session = session;
			this.Active = true;
		}

		public Plot Plot { get; set; }
		private ReferenceData reference;
		public ReferenceData Reference
		{
			get => reference;
			set
			{
				// Unhooks the old object first, so a replaced reference no longer raises rename
				// commands.
				if (reference != null)
					reference.PropertyChanged -= OnReferenceChanged;
				reference = value;
				if (reference != null)
					reference.PropertyChanged += OnReferenceChanged;

			}
		}

		protected override void LoadData()
		{
		}

		protected override void ClearData()
		{
			if (Plot?.Traces != null)
				foreach (var trace in Plot.Traces)
					if (trace.Name == "Primary" && !trace.IsLocked)
						trace.IsLocked = true;
			if (Reference != null)
				Reference.PropertyChanged -= OnReferenceChanged;
            session.Dispose();
        }

		private static void OnReferenceChanged(object sender, PropertyChangedEventArgs args)
		{
			// Events of type NotifyPropertyChangedEventArgs are ignored, so only plain "Name"
			// changes raise RenameReference.
			if (args is NotifyPropertyChangedEventArgs)
				return;

			var r = sender as ReferenceData;
			if (r != null && args.PropertyName == "Name")
				UI.RaiseCommandHandlers(CmsCommands.RenameReference, r);
		}

		public void Dispose()
		{
			Active = false;
		}

    }
}
