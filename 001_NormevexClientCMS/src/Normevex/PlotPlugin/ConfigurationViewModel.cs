/*
 * Keeps the plots in the current context in step with scale records from the preferences store,
 * and saves certain plot edits back to the main store. The view model starts inactive, and Start
 * must run before preference updates are handled. SetContextIds swaps which plots are watched.
 * OnPlotChanged receives their property changes and writes the plot in a store transaction.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain.CMS;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.PlotPlugin;

namespace Normevex.PlotPlugin
{
	public class ConfigurationViewModel : ViewModel<Plot>, IPlotContext
	{
		private IStore preferences;

		public ConfigurationViewModel(IStore store, IStore preferences, Record query, string nameId)
			: base(nameId, query, store, active: false)
		{
			this.preferences = preferences;
			RegisterChangeHandler(typeof(Plot), OnPlotChanged);
		}

		public void Start(Plugin commands)
		{
			preferences.Updated += preferences_Updated;

			Active = true;
		}

		private void preferences_Updated(IEnumerable<Record> obj)
		{
			// Only Scale records matter here, so an update with no scales schedules no work at
			// all.
			var scales = obj.Where(r => r is Scale).Select(r => r as Scale).ToList();

			if (scales.Any())
			{
				Task.Factory.StartAction(() =>
				{
					UI.Update(() =>
					{
						// currentContexes is read when the UI callback runs, not when the event
						// fired, so a SetContextIds call in between changes which plots get
						// patched.
						foreach (var plot in currentContexes)
						{
							foreach (var container in plot.Containers)
							{
								// Scales are matched by Id, and a record with no matching Id
								// leaves that container or trace unchanged.
								var scale = scales.FirstOrDefault(s => s.Id == container.ScaleId);
								if (scale != null)
								{
									container.Scale.Scale = scale;
								}

								foreach (var trace in container.Traces)
								{
									var xscale = scales.FirstOrDefault(s => s.Id == trace.XScaleId);
									if (xscale != null)
									{
										trace.XScale = xscale;
									}

									// Only a y-scale match calls RefreshProperties; a trace that
									// matches only on XScaleId is not refreshed.
									var yscale = scales.FirstOrDefault(s => s.Id == trace.ScaleId);
									if (yscale != null)
									{
										trace.Scale.Scale = yscale;
										trace.RefreshProperties();
									}
								}
							}
						}
					});
				});
			}
		}

		#region "Abstracts"

		protected override void LoadData()
		{
		}

		protected override void ClearData()
		{
		}

		#endregion

		private bool OnPlotChanged(Record plot, PropertyChangedEventArgs arg)
		{
			if (arg.PropertyName == "IsFlagged")
			{
				store.BeginTransaction(s =>
				{
					Log.AtDebug("updating pin/unpin for plot");

					s.Update(plot);
					// The UpdatePlots command is raised inside the transaction callback, so other
					// plots refresh only for pin changes.
					UI.RaiseCommandHandlers(Display.DisplayCommands.UpdatePlots);
				});
			}
			else if (arg.PropertyName == "Notes" || arg.PropertyName == "SpectralCursors")
			{
				store.BeginTransaction(s =>
				{
					s.Update(plot);
				});
			}

			// True is returned for every property name, including names that cause no store write.
			return true;
		}

		private List<Plot> currentContexes = new List<Plot>();
		public void SetContextIds(List<Plot> adds)
		{
			// Old plots are detached before the new ones are attached, so a plot in both lists
			// ends up attached. The caller's list is then kept by reference.
			currentContexes.Each(DetachChangeNotification);

			AttachChangeNotification(adds);

			currentContexes = adds;
		}

		public void DataUpdateStarting()
		{
		}

		public void DataUpdateComplete()
		{
		}
	}
}
