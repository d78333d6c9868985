using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Domain.Service;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Interfaces;
using Normevex.CoreDisplay.DataSources;
using OSIsoft.AF;
using OSIsoft.AF.Asset;
using OSIsoft.AF.PI;
using Setpoint.Core.Service.Adapter;

namespace Normevex.CoreDisplay.Adapter.AF
{
	public partial class SetpointPiAFManager : IAFManager, IAFManagerEvents
	{
		/// <summary>
		/// This can be used to gray out measurements within new templates.
		/// Technically it still is fairly allow to track across these templates but user should not be allowed to view grayed out measurements.
		/// </summary>
		public static readonly Guid BearingGuid = new Guid("3e9699ae-bd1f-dbcd-4446-f9db2c2a6e32");
		/// <summary>
		/// Both ids share their last three groups and differ only in the first group, so a lookup
		/// that compares just those trailing groups cannot tell them apart.
		/// </summary>
		public static readonly Guid AssetGuid = new Guid("ea9969e3-bd1f-dbcd-4446-f9db2c2a6e32");
		/// <summary>
		/// Several property names are listed for the same database setting, so a lookup can accept
		/// either spelling when reading a database.
		/// </summary>
		public static readonly string[] DatabaseVersionPropertyNames = new[] { "Setpoint.Version", "Normevex.Setpoint.Library" };
		public static readonly string[] DatabaseCulturePropertyNames = new[] { "Setpoint.TemplateCulture", "Normevex.Setpoint.Template.Culture" };
		private static readonly IList<string> ElementProperties = new List<string>()
		{
			"Setpoint.RackId",//Originally has '-' in the name
			"Setpoint.RecordId",//This contains typeId in Measurements, or guid for ChannelComponent
			"Setpoint.WaveformId", //Waveform Template has this
            "Setpoint.Channel1",
			"Setpoint.Channel2",
			"Setpoint.ChannelOrder",
			"Setpoint.IsBearing",//Library R4.6.1 has this
			"Setpoint.IsAsset",//Library R5.0.0 has this
			"Setpoint.IsInstrumentRoot",//NodeHealth 2.1.0
		};

		/// <summary>
		/// This single static lock is shared by every manager instance in the process, not held per
		/// instance.
		/// </summary>
		private static readonly object AFLock = new object();

		/// <summary>
		/// Get AF Template based on NormevexAFElementType
		//https://support.osisoft.com/en/Products/PI-System/PI-AF-Client/PI-AF-SDK/AF-SDK-Reference-Guides
		//https://pisquare.osisoft.com/docs/DOC-2191
		/// </summary>
		/// <param name="type"></param>
		/// <param name="myCategoryKey"></param>
		/// <returns></returns>
		private OSIsoft.AF.Asset.AFElementTemplate GetTemplate(NormevexAFElementType type, string myCategoryKey = "")
		{
			// Only two lookups are possible: by exact template name, or by category match when the
			// name is left empty.
			OSIsoft.AF.Asset.AFElementTemplate template = null;
			string translatedCategoryName = string.Empty;
			string keyedCategoryName = string.Empty;
			string templateName = string.Empty;

			switch (type)
			{
				// The element a measurement's or waveform's asset attributes are kept on.
				case NormevexAFElementType.AFMeasurementAssetAttribute:
				case NormevexAFElementType.Measurement:
					templateName = "SetpointTemplateName_Element_Measurement".Translate(GetCulture());
					break;
				case NormevexAFElementType.Display:
					templateName = "SetpointTemplateName_Element_Display".Translate(GetCulture());
					break;
				case NormevexAFElementType.Throw:
					templateName = "SetpointTemplateName_Element_Throw".Translate(GetCulture());
					break;
				case NormevexAFElementType.Cylinder:
					templateName = "SetpointTemplateName_Element_Cylinder".Translate(GetCulture());
					break;
				case NormevexAFElementType.Service:
					templateName = "SetpointTemplateName_Element_Service".Translate(GetCulture());
					break;
				case NormevexAFElementType.Rack:
					templateName = "SetpointTemplateName_Element_Rack".Translate(GetCulture());
					break;
				case NormevexAFElementType.AFWaveformAssetAttribute:
				case NormevexAFElementType.Waveform:
					templateName = "SetpointTemplateName_Element_Waveform".Translate(GetCulture());
					break;
				// A hardware channel is a point: its template holds the channel attributes.
				case NormevexAFElementType.HardwareChannel:
				case NormevexAFElementType.Point:
					templateName = "SetpointTemplateName_Element_Point".Translate(GetCulture());
					break;
				case NormevexAFElementType.HydroGenerator:
					templateName = "SetpointTemplateName_Element_HydroGenerator".Translate(GetCulture());
					break;
				case NormevexAFElementType.Bearing:
					templateName = "SetpointTemplateName_Element_Bearing".Translate(GetCulture());
					break;
				case NormevexAFElementType.InstrumentRoot:
					templateName = "SetpointTemplateName_Element_InstrumentRoot".Translate(GetCulture());
					break;
				// This type has no template name. It is found by category instead, using either
				// the translated category name or the fixed key "Setpoint Frequency".
				case NormevexAFElementType.RadialEyeBoltPoint:
					translatedCategoryName = "SetpointTemplateName_Category_REBPoint".Translate(GetCulture());
					keyedCategoryName = "Setpoint Frequency";
					break;
				// Any other type falls back to the caller's category key. If that key is empty, no
				// lookup runs and the method throws below.
				default:
					keyedCategoryName = myCategoryKey;
					break;
			}

			// Name matching is exact and case-sensitive after translation, so a database whose
			// template culture differs from GetCulture() will not match.
			if (!templateName.IsNullOrEmpty())
			{
				template = databaseManager.GetTemplates(TestDatabase).FirstOrDefault(t => t.Name == templateName);
			}
			else if (translatedCategoryName.IsNotNullOrEmpty() || keyedCategoryName.IsNotNullOrEmpty())
			{
				// If no category matches, setpointCategories is empty and no template is
				// returned.
				var setpointCategories = databaseManager.GetCategories(TestDatabase).Where(c => c.Name == translatedCategoryName || c.Name == keyedCategoryName).ToList();
                template = databaseManager.GetTemplates(TestDatabase).FirstOrDefault(t => setpointCategories.Count > 0 && setpointCategories.All(cat => t.Categories.Contains(cat)));
			}

			// Clearing TestDatabase before throwing means the next call has to obtain a database
			// again instead of reusing the one that failed the lookup.
			if (template == null) {
				TestDatabase = null;
				throw new NotImplementedException("Could not find AF template for type: " + type);
			}

			return template;
		}

		/// <summary>
		/// Add events to return events back to Core Display because the Adapter Service runs in a different AppDomain
		/// </summary>
		public void Reset()
		{
			// The event is raised on a pool thread, so the caller does not wait for handlers and
			// handlers must marshal to the UI thread themselves.
			Task.Factory.StartNew(() => ResetEvent?.Invoke());
		}

		public void NewAFDatabase(Guid recordId)
		{
			// The record id is captured by the closure and passed to handlers asynchronously, in
			// the same fire-and-forget way as Reset.
			Task.Factory.StartNew(() => NewAFDatabaseEvent?.Invoke(recordId));
		}
	}
}
