using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.Windows;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.ViewModels;

namespace Normevex.Client.CMS.PlotPlugin
{
	/// <summary>
	/// Plot context of the event-frame reference plots: each reference edited in the edit store is
	/// handed to the reference data service as one edit, so its child references are reconciled
	/// once the edit ends. A reference opened for editing shows in the reference editor, one edit
	/// lasting while the editor is open.
	/// </summary>
	public class EventFrameViewModel : ViewModel<ReferenceData>, IPlotContext
	{
		private readonly IEditReferenceData editReferenceData;
		private List<Plot> plots = new List<Plot>();

		public EventFrameViewModel(IStore editStore, IEditReferenceData editReferenceData)
			: base("EventFrameReferenceEdit", editStore, false)
		{
			this.editReferenceData = editReferenceData;
			EnableUpdates = true;
			UI.AddApplicationCommandBinding(DisplayCommands.OpenEditReference, (id, reference) => OpenEditor((ReferenceData)reference));
			UI.AddApplicationCommandBinding(DisplayCommands.CloseEditReference, (id, arg) => UI.CloseDialog<IReferenceEditor>());
		}

		private void OpenEditor(ReferenceData reference)
		{
			// An editor still open for another reference is closed first, which ends its edit.
			UI.CloseDialog<IReferenceEditor>();
			UI.Show<IReferenceEditor>(new ReferenceView(editReferenceData.BeginEditingReference(reference.Id))
			{
				Reference = reference,
				Plot = plots.FirstOrDefault()
			});
		}

		public void SetContextIds(List<Plot> updatedContextIds)
		{
			plots = updatedContextIds;
		}

		public void Start(Plugin plugin)
		{
			Active = true;
		}

		public void DataUpdateStarting()
		{
		}

		public void DataUpdateComplete()
		{
		}

		protected override void OnUpdated(IEnumerable<Record> updates)
		{
			base.OnUpdated(updates);
			foreach (var reference in updates.OfType<ReferenceData>())
			{
				using (editReferenceData.BeginEditingReference(reference.Id))
				{
				}
			}
		}
	}
}
