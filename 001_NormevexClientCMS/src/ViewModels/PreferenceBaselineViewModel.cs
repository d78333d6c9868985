/*
 * Makes sure the preferences store holds the baseline record with the fixed Id before the base
 * class loads data.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Domain.CMS;
using System;
using System.Linq;
using System.Windows;

namespace Normevex.Client.CMS.ViewModels
{
	public class PreferenceBaselineViewModel : ViewModel<Baseline>
	{
		private Guid baselineEntry = new Guid("2EAE0101-6DA8-4F2E-A2E0-8A0C36A777CA");

		private IStore prefsDatabase;
		private IProvider assetProvider;

		public PreferenceBaselineViewModel(IStore prefsDatabase, IProvider assetProvider)
			: base("", prefsDatabase)
		{
			NameId = "PreferenceBaseline";
			this.prefsDatabase = prefsDatabase;
			this.assetProvider = assetProvider;
		}

		protected override void ClearData()
		{
			base.ClearData();
		}

		protected override void LoadData()
		{
			// When no record with that Id exists, one with an empty name is added, so
			// base.LoadData always finds it.
			if (prefsDatabase.Single<Baseline>(baselineEntry).IsNull())
			{
				var baseline = new Baseline()
				{
					Name = string.Empty,
					Id = baselineEntry
				};

				prefsDatabase.Add(baseline);
			}

			base.LoadData();
		}
	}
}
