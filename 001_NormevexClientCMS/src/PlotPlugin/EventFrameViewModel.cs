using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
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
	/// once the edit ends.
	/// </summary>
	public class EventFrameViewModel : ViewModel<ReferenceData>, IPlotContext
	{
		private readonly IEditReferenceData editReferenceData;

		public EventFrameViewModel(IStore editStore, IEditReferenceData editReferenceData)
			: base("EventFrameReferenceEdit", editStore, false)
		{
			this.editReferenceData = editReferenceData;
			EnableUpdates = true;
		}

		public void SetContextIds(List<Plot> updatedContextIds)
		{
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
