/*
 * Compares a CMS media file against the connected provider, with each subclass supplying the
 * actual check in CompareData. Compare opens the file and loads its configuration into Records,
 * CmsFile and the Measurements that have no waveform. It then writes a header and calls
 * CompareData. Subclasses map file measurements to provider assets with GetPath and LookupAssetId,
 * take the test run's time window from GetRange, and emit results through Write and FlushResults.
 */
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Domain.DataRecords;
using Normevex.Core.DataTranslator;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Normevex.Core.Client;

namespace Normevex.Client.CMS.Services.Files
{
	public abstract class DataCompare
	{
		/// <summary>
		/// Assigned and disposed by Compare's using block; FlushResults writes through it, so it
		/// must be called while CompareData runs.
		/// </summary>
		private StreamWriter output;
		protected readonly IProvider Provider;
		protected readonly IDataStore DataStore;
		protected List<Measurement> Measurements { get; private set; }
		protected List<Record> Records { get; private set; }
		protected BufferedCMSMediaSource CmsFile { get; private set; }

		/// <summary>
		/// Collects Write output; flushing does not clear it, so subclasses call ClearResultBuffer
		/// to avoid emitting lines twice.
		/// </summary>
		private string testBuffer = "";

		protected DataCompare(IDataStore dataStore, IProvider provider)
		{
			DataStore = dataStore;
			Provider = provider;
		}

		protected abstract bool CompareData();

		public bool Compare(string fileName)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				using (output = new StreamWriter(new FileStream(fileName + "_comparison.txt", FileMode.Create)))
				{
					// Must come before CompareData, which depends on Records, Measurements and
					// CmsFile being loaded.
					OpenFile(fileName);
					Write($"File: {fileName}");
					Write($"CMS: {Provider.GetServerName()}\\{Provider.GetDatabaseName()}");
					output.Write(testBuffer);
					CompareData();
				}
			}
			return false;
		}

		protected void ClearResultBuffer()
		{
			testBuffer = "";
		}
		protected void Write(string description)
		{
			// Each line is logged at error level as well as buffered.
			Log.AtError(description);
			testBuffer += description + Environment.NewLine;
		}

		protected void FlushResults()
		{
			output.Write(testBuffer);
		}

		protected void OpenFile(string fileName)
		{
			var cmsMedia = new ZipFileMedia(false, "yo", new MediaFileTimeIdAdapter());
			CmsFile = new BufferedCMSMediaSource(Guid.Empty, cmsMedia, "yoyo");
			((IBufferedDataWriter)CmsFile).Initialize(fileName);
			Records = CmsFile.GetConfiguration().ToList();
			var waveforms = Records.OfType<Waveform>().ToList();
			// Measurements referenced by a Waveform's MeasurementId are dropped, leaving only
			// those with no waveform.
			Measurements = Records.OfType<Measurement>().Where(m => !waveforms.Any(w => w.MeasurementId == m.Id)).ToList();
		}

		/// <summary>
		/// Example: rack "R1", channel asset path "A\B", measurement "M" gives "\R1\A\B\M". The
		/// rack is prefixed only when a SystemRecord exists and its rack name is not already in the
		/// asset path.
		/// </summary>
		protected string GetPath(Guid measurementId, IList<Record> records)
		{
			var measurement = records.FirstOrDefault(x => x.Id == measurementId) as Measurement;
			var channel = records.OfType<Channel>().FirstOrDefault(x => x.Id == measurement.ChannelId);

			string preSplit = "\\";
			var sysRec = records.OfType<SystemRecord>().FirstOrDefault();
			if (null != sysRec && !channel.AssetPath.Contains(sysRec.RackName)) preSplit = "\\" + sysRec.RackName + "\\";

			return preSplit + channel.AssetPath + "\\" + measurement.Name;
		}

		protected Guid<IAsset> LookupAssetId(string path)
		{
			var location = Provider.GetElement(path);
			if(null == location)
			{
				// Retries without the first segment, e.g. "\R1\A\M" becomes "\A\M", since IndexOf
				// starting at 1 finds the second backslash.
				path = path.Substring(path.IndexOf("\\", 1));
				location = Provider.GetElement(path);
			}
			// The default id means neither lookup found an element.
			return null == location ? default(Guid<IAsset>) : location.AssetId;
		}

		protected Range<DateTime> GetRange()
		{
			var records = CmsFile.GetConfiguration();
			var testRun = records.OfType<Normevex.Core.Domain.CMS.TestRun>().FirstOrDefault();
			// The ticks are kept, but the kind is set to Local.
			var startTime = new DateTime(testRun.StartTime.Ticks, DateTimeKind.Local);
			var endTime = new DateTime(testRun.EndTime.Ticks, DateTimeKind.Local);
			var range = new Range<DateTime>(startTime, endTime);
			return range;
		}

		protected class NormevexValueComparer : IEqualityComparer<NormevexValue>
		{
			public static readonly NormevexValueComparer Compare = new NormevexValueComparer();

			public bool Equals(NormevexValue x, NormevexValue y)
			{
				return x.TimeValue == y.TimeValue && x.DataValue == y.DataValue;
			}

			public int GetHashCode(NormevexValue obj)
			{
				// Mixes the hashes of both fields, matching Equals, which compares both.
				return (obj.TimeValue.GetHashCode().ToString() + obj.DataValue.GetHashCode().ToString()).GetHashCode();
			}
		}

	}
}
