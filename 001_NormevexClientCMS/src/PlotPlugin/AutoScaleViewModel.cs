/*
 * Applies the auto-scale flag from a stored general preference to every plot in the current list.
 * The plot list arrives through SetContextIds and store changes arrive through OnUpdated, and both
 * paths re-apply the flag. Nothing happens until both a preference and a plot list exist, and null
 * entries in the list are skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Client.CMS.PlotPlugin
{
	using System.Windows;
	using System.Windows.Threading;
	using Normevex.Core;
	using Normevex.Core.Client;
	using Normevex.Core.Domain.CMS;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;
	using Setpoint.Core;
	using Normevex.CoreDisplay.ViewModels;

	public class AutoScaleViewModel : ViewModel<GeneralPreference>, IPlotContext, INameId
	{
		private List<Plot> currentContexts;

		public AutoScaleViewModel(IStore store) : base("AutoScale", store, false, false, null)
		{
			EnableUpdates = true;
		}
		public GeneralPreference Preference
		{
			get { return this.Items.OfType<GeneralPreference>().FirstOrDefault(); ; }
		}

		public void SetContextIds(List<Plot> updatedContextIds)
		{
			currentContexts = updatedContextIds;
			UpdatePlots();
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
			UpdatePlots();
		}

		private void UpdatePlots()
		{
			if (Preference == null || currentContexts == null)
			{
				return;
			}
			var newValue = Preference.IsAutoScaled;
			// Loops over a copy of the list, so changes made to the caller's list while the flag
			// is being set cannot break this enumeration.
			foreach (var p in new List<Plot>(currentContexts))
			{
				if (p != null)
				{
					p.AutoScale = newValue;
				}
			}
		}
	}
}
