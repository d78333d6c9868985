/*
 * Keeps a per-rack list of the time ranges for which file data exists and re-announces them
 * whenever file data is reloaded. Start subscribes to the data-loaded event, whose handler unloads
 * and then reloads all ranges on a background task. For each rack, the ranges come from the first
 * active reader: file intervals when its database name has a crash-folder or CMS DB extension,
 * otherwise one range bounded by the first bookmark location's start and end arguments. New ranges
 * are merged with stored ones, and intervals separated by no more than the gap tolerance become
 * one range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.DataTranslator;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using NCalc;
using CoreExtensions = Normevex.Core.Extensions.CoreExtensions;

namespace Normevex.CoreDisplay.Services
{
    public class FileCollectionRangeService : CollectionRangeServiceBase
    {
		#region Private Fields

		/// <summary>
		/// May be null, in which case Start subscribes to nothing and ranges load only through the
		/// base class.
		/// </summary>
		private readonly IDataRetrievalEvents dataRetrievalEvents;
		private readonly IList<IBufferedDataRetrieval> readers;

		#endregion Private Fields

		#region Constructors

		public FileCollectionRangeService(IProvider rackProvider, IProviderEvents rackProviderEvents, IDataRetrievalEvents dataRetrievalEvents, IEnumerable<IBufferedDataRetrieval> readers) : base(rackProvider, rackProviderEvents)
		{
			this.dataRetrievalEvents = dataRetrievalEvents;
			// A null reader sequence becomes an empty list, so later lookups find no active reader
			// instead of throwing.
			this.readers = readers != null ? readers.ToList() : new List<IBufferedDataRetrieval>();
		}

		#endregion Constructors

		#region Public Methods

		public override void Start()
		{
			base.Start();
			if (dataRetrievalEvents != null)
			{
				dataRetrievalEvents.DataLoadedEvent += dataRetrievalEvents_DataLoadedEvent;
			}
		}
		private void dataRetrievalEvents_DataLoadedEvent()
		{
			// Runs off the event-raising thread; exceptions are logged here because nothing
			// observes the task.
			Task.Factory.StartNew(() =>
			{
				try
				{
					Log.AtInfo("Data Loaded Event Fired!");
					UnloadAllRanges();
					LoadAllRanges();
				}
				catch (Exception ex)
				{
					ex.Log("Failed to handle data loaded event");
				}
			});
		}

		#endregion Public Methods

		#region Protected Methods

		protected override void LoadAllRanges()
		{
			var rackObjects = Provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.Rack);
			if (rackObjects != null && rackObjects.Any())
			{
				rackObjects.Each(rackObject =>
				{
					Log.It(LogAt.Debug, "Collection Range Retrieval", () =>
					{
						// An empty result, for example when no reader is active, leaves the rack's
						// stored range untouched.
						var regions = GetRegions(rackId: rackObject.AssetId);
						if (regions != null && regions.Any())
						{
							var rackId = rackObject.AssetId;
							IList<Range<DateTime>> collectionRange;
							lock (_lock)
							{
								ValidRackDataRanges.TryGetValue(rackId, out collectionRange);
							}
							// An update is made only when there is no range yet or its intervals
							// differ, which avoids repeat updates for unchanged data.
							if (collectionRange == null || !collectionRange.SequenceEqual(second: regions))
							{
								// With a stored range, old and new intervals are merged so earlier
								// coverage is kept. The result is never empty because regions is
								// not, so First and Last below are safe.
								var rangeToUpdate = collectionRange == null
									? regions
									: GetValidRegions(collectionRange.Concat(regions).ToList());
								SetCollectionRanges(rackId, rangeToUpdate);
								CollectionRangeIntervalChanged(rackId, Range<DateTime>.Create(rangeToUpdate.First().Start, rangeToUpdate.Last().End));
								Initialized(rackId);
							}
						}
					});
				});
			}
		}
		#endregion Protected Methods

		#region Private Methods
		private IList<Range<DateTime>> GetRegionsForCMSSDFolder()
		{
			IList<Range<DateTime>> regions = new List<Range<DateTime>>();
			readers.Each(fs =>
			{
				// Intervals are requested with the empty asset id, so every rack gets the same
				// folder-wide result.
				if (fs.IsActive())
				{
					var fileIntervals = fs.GetFileIntervals(Guid<IAsset>.Empty);
					regions.Append(GetValidRegions(fileIntervals));
				}
			});
			return regions;
		}

		private IList<Range<DateTime>> GetRegionForCMSFile(Location bookmark)
		{
			// With no bookmark, or no time arguments, the range spans all representable time.
			DateTime startRange = DateTime.MinValue;
			DateTime endRange = DateTime.MaxValue;

			if (bookmark != null && bookmark.IsBookmarkLocation)
			{
				DateTime endTime = ViewModelConfigurator.GetTimeValue(bookmark.GetArgumentsArray().ToArray(), "Time.EndRange");
				DateTime startTime = ViewModelConfigurator.GetTimeValue(bookmark.GetArgumentsArray().ToArray(), "Time.StartRange");
				// A MinValue result is taken to mean the argument is absent, so that bound keeps
				// its open default.
				if (startTime != DateTime.MinValue)
				{
					startRange = startTime;
				}
				if (endTime != DateTime.MinValue)
				{
					endRange = endTime;
				}
			}

			return new List<Range<DateTime>> { Range<DateTime>.Create(start:startRange, end:endRange) };
		}

		protected virtual IList<Range<DateTime>> GetRegions(Guid<IAsset> rackId)
		{
			IList<Range<DateTime>> mergedRegions = new List<Range<DateTime>>();

			// Only the first active reader decides which source is used, even when several are
			// active.
			var activeReader = readers.FirstOrDefault(reader => reader.IsActive());

			if (activeReader != null)
			{
				if (IsCMSSDFile(activeReader))
				{
					mergedRegions = GetRegionsForCMSSDFolder();
				}
				else
				{
					var bookmark = Provider.GetElements(Guid<IAsset>.Empty, NormevexAFElementType.BookmarkCollection).FirstOrDefault(bm => bm != null && bm.IsBookmarkLocation);					

					mergedRegions = GetRegionForCMSFile(bookmark);
				}
			}
			return mergedRegions;
		}

		bool IsCMSSDFile(IBufferedDataRetrieval reader)
		{
			var isCMSSDFile = false;
			if (reader !=null && reader.IsActive())
			{
				try
				{
					// A failure here is logged and the reader is treated as a non-CMSSD file.
					var extension = Path.GetExtension(reader.DatabaseName);
					if (extension.IsNotNullOrEmpty())
					{
						if (extension.Contains(MediaBase.CrashFolderExtension) || extension.Contains(MediaBase.CMSDBExtension))
						{
							isCMSSDFile = true;
						}
					}
				}
				catch (Exception e)
				{
					e.Log("Failed to get extension");
				}
			}
			return isCMSSDFile;
		}

		protected IList<Range<DateTime>> GetValidRegions(IList<Range<DateTime>> fileIntervals)
		{
			IList<Range<DateTime>> validRegionRanges = new List<Range<DateTime>>();

			var startRange = DateTime.MaxValue;
			var endRange = DateTime.MaxValue;

			// Intervals are merged in start order. With a 5-minute tolerance, 10:00–10:30,
			// 10:33–11:00 and 11:10–11:20 give 10:00–11:00 and 11:10–11:20. 10:33 minus 5 minutes
			// is not after 10:30, but 11:10 minus 5 is after 11:00.
			foreach (var item in fileIntervals.OrderBy(fi => fi.Start.Ticks))
			{
				// Since the input is sorted, this only seeds the first range from the first
				// interval.
				if (item.Start < startRange) { startRange = item.Start; endRange = item.End; }
				if (item.Start.AddMinutes(value: RackCollectionGapToleranceInMinutes * -1) > endRange)
				{
					validRegionRanges.Add(item: Range<DateTime>.Create(start: startRange, end: endRange));
					startRange = item.Start;
					endRange = item.End;
				}
				if (item.End > endRange) { endRange = item.End; }
			}

			// An empty input leaves startRange at MaxValue and returns an empty list.
			if (startRange != DateTime.MaxValue) { validRegionRanges.Add(Range<DateTime>.Create(start: startRange, end: endRange)); }

			return validRegionRanges;
		}
		#endregion Private Methods
	}
}
