/*
 * Keeps the store's TagOrder entries in step with the Train and MachineCase tags found on channel
 * records. Store add and delete events trigger the adding or the deleting pass, and a TagName
 * change on a Tag calls Set on a ResetTask built around the full update. The full update first
 * links legacy entries to train ids, then deletes and renumbers stale entries, then adds entries
 * for new pairs. Adding ends by writing each case entry's Id into the matching channel case tags.
 * All reads and writes go through the one IStore given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;
using Normevex.Core.CommunicationDevice;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Setpoint.Core.Extensions;

namespace Normevex.Core.Model
{
	public sealed class TagOrderService : IDisposable, IClientService
	{
		private readonly IStore editStore;
		private readonly Guid schedulerId = Guid.NewGuid();
		private ResetTask processChange;
		/// <summary>
		/// Its OK action closes the prompt with false. Header and statement stay empty here and are
		/// translated in the constructor.
		/// </summary>
		private readonly NotificationPromptViewModel legacyTagOrdersUpdatedNotification = new NotificationPromptViewModel(
			() => true,
			() => UI.CloseDialog<INotificationPrompt>(false),
			"",
			"OK".Translate(),
			"",
			"",
			null);

		public TagOrderService(IStore editStore)
		{
			this.editStore = editStore;
			this.processChange = new ResetTask(null, new Action(this.UpdateTagOrders), 1000, false);

			this.legacyTagOrdersUpdatedNotification.NotificationHeader = "ConfigurationUpdated_TagOrders".Translate();
			// The translated statement may contain "<br/>" markers, which are turned into real
			// line breaks for the dialog text.
			this.legacyTagOrdersUpdatedNotification.NotificationStatement = "ConfigurationUpdated_TagOrders_Statement".Translate().Replace("<br/>", Environment.NewLine);


			// Hands the subscribe and unsubscribe methods to SendCommand so the store handlers can
			// be detached and reattached from outside. The direct call below attaches them at
			// once; a second subscribe without an unsubscribe would attach them twice, since +=
			// does not check for duplicates.
			SendCommand.RegisterSubscribeForChanges(this.SubscribeForStoreChanges);
			SendCommand.RegisterUnsubscribeForChanges(this.UnsubscribeForStoreChanges);
			this.SubscribeForStoreChanges();
			editStore.RegisterPropertyChangedNotifications((rec, propValue, propName, oldPropValue) =>
			{
				if (rec is Tag)
				{
					this.processChange.Set();
				}
			}, true, "TagName");
		}

		#region Store Subscription

		private void SubscribeForStoreChanges()
		{
			editStore.Added += this.AddNewTagOrders;
			editStore.Deleted += this.DeleteUnusedTagOrders;
		}

		private void UnsubscribeForStoreChanges()
		{
			editStore.Added -= this.AddNewTagOrders;
			editStore.Deleted -= this.DeleteUnusedTagOrders;
		}
		#endregion Store Subscription

		#region Updating
		/// <summary>
		/// Order matters: legacy entries get their TrainId before the other passes. Deleting also
		/// compacts Order numbers before adding, because adding numbers new entries from the
		/// current maximum Order.
		/// </summary>
		public void UpdateTagOrders()
		{
			this.UpdateTrainId_LegacyTagOrders();
			this.DeleteUnusedTagOrdersEx();
			this.AddNewTagOrdersEx();
		}
		#endregion Updating

		#region Adding
		/// <summary>
		/// Batches with no Tag in them are ignored, so adding other records costs nothing.
		/// </summary>
		public void AddNewTagOrders(IEnumerable<Record> objs)
		{
			if (objs.Any(item => item is Tag))
			{
				this.AddNewTagOrdersEx();
			}
		}
		#endregion Adding

		#region Deleting
		public void DeleteUnusedTagOrders(IEnumerable<Record> objs)
		{
			if (objs.Any(item => item is Tag))
			{
				this.DeleteUnusedTagOrdersEx();
			}
		}
		#endregion Deleting

		#region Deleting
		private void DeleteUnusedTagOrdersEx()
		{
			var trainCasePairs = this.GetTrainCasePairs();
			var allTags =  editStore.All<Tag>(new Tag());
			var caseOrders = editStore.All<TagOrder>(new TagOrder()).Where(item => item.TagType == TagType.MachineCase).ToList();
			var trainOrders = editStore.All<TagOrder>(new TagOrder()).Where(item => item.TagType == TagType.Train).ToList();

			var toDelete = new List<TagOrder>();

			var toChange = new List<TagOrder>();

			// Runs before the deletion checks. It can re-link case entries whose train or
			// name is missing by matching the train and case names against the current channel
			// pairs. Each match is saved right away, apart from the later UpdateMany.
			ManageCaseEmptyStrings(trainCasePairs, caseOrders);

			var missingCaseOrders = ManageCaseDeletions(trainCasePairs, caseOrders);
			var missingCaseTagOrders = ManageMissingTagOrders(missingCaseOrders, caseOrders);

			var missingTrainOrders = ManageTrainDeletions(allTags, trainOrders);
			var missingTrainTagOrders = ManageMissingTagOrders(missingTrainOrders, trainOrders);

			toDelete.Append(missingCaseOrders).Append(missingTrainOrders);
			toChange.Append(missingCaseTagOrders).Append(missingTrainTagOrders);

			editStore.UpdateMany(toChange);

			editStore.DeleteMany(toDelete);
		}

		/// <summary>
		/// Closes the gap left by each removed entry, processed from the highest Order down. For
		/// example, with orders 1,2,3,4 and a unique entry at 2 missing, 3 becomes 2 and 4 becomes
		/// 3. When another entry shares the missing Order (the count includes the missing entry
		/// itself), nothing shifts. Returns the shifted entries for saving.
		/// </summary>
		private IList<TagOrder> ManageMissingTagOrders(List<TagOrder> missingTagOrders, List<TagOrder> allOrders)
		{
			var toMove = new List<TagOrder>();

			foreach (var missingTagOrder in missingTagOrders.OrderByDescending(x => x.Order))
			{
				var machineCasesForTrain = allOrders.Where(x => x.Order == missingTagOrder.Order).Count();
				if (machineCasesForTrain == 1)
				{
					foreach (var orderedCase in allOrders.Where(x => x.Order > missingTagOrder.Order).ToList())
					{
						orderedCase.Order -= 1;
						toMove.Add(orderedCase);
					}
				}
			}

			return toMove;
		}

		/// <summary>
		/// Case entries without a Train are selected first. Every other case entry is compared with
		/// TagOrder.CreateUID of each current pair, and one that matches no pair is also passed to
		/// deletables.
		/// </summary>
		private List<TagOrder> ManageCaseDeletions(List<Tuple<Tag, Tag>> trainCasePairs, List<TagOrder> caseOrders)
		{
			var deletables = new List<TagOrder>();

			deletables.Append(caseOrders.Where(to => to.Train.IsNull()));

			var actuallyDeleted = caseOrders.Where(co => deletables.All(del => del.Id != co.Id));

			foreach (var caseOrder in actuallyDeleted)
			{
				if (trainCasePairs.FirstOrDefault(tcp => TagOrder.CreateUID(tcp) == caseOrder.UID).IsNull())
				{
					deletables.Append(caseOrder);
				}
			}
			return deletables;
		}

		/// <summary>
		/// Only entries with no Train, a blank train name or a blank own name are touched. If
		/// several pairs match the names from TrainCase, the last one wins and the entry is queued
		/// once per match.
		/// </summary>
		private void ManageCaseEmptyStrings(List<Tuple<Tag, Tag>> trainCasePairs, List<TagOrder> caseOrders)
		{
			List<TagOrder> toChange = new List<TagOrder>();

			foreach (var caseOrder in caseOrders)
			{
				if (caseOrder.Train.IsNull() || caseOrder.Train.TagName.Trim() == string.Empty || caseOrder.TagName.Trim() == string.Empty)
				{
					var info = TagOrder.TrainCase(caseOrder);

					foreach (var tcPair in trainCasePairs)
					{
						if (tcPair.Item1.TagName == info.Item1 && tcPair.Item2.TagName == info.Item2)
						{
							caseOrder.Train = tcPair.Item1;
							caseOrder.TagName = tcPair.Item2.TagName;
							caseOrder.TrainId = tcPair.Item1.Id;
							toChange.Add(caseOrder);
						}
					}
				}
			}
			this.editStore.UpdateMany(toChange);
		}

		/// <summary>
		/// DistinctBy keeps only the first train entry of each name. That entry is marked when no
		/// Train-type tag with its name remains in the store.
		/// </summary>
		private List<TagOrder> ManageTrainDeletions(IEnumerable<Tag> allTags, List<TagOrder> trainOrders)
		{
			var toBeDeleted = new List<TagOrder>();

			foreach (var distinctTrainOrder in trainOrders.DistinctBy(to => to.TagName))
			{
				if (!allTags.Where(tag => tag.TagName == distinctTrainOrder.TagName && tag.TagType == TagType.Train).ToList().Any())
				{
					toBeDeleted.Append(distinctTrainOrder);
				}
			}
			return toBeDeleted;
		}

		#endregion Deleting
		/// <summary>
		/// The key joins the name with the type name, so tags of different types with the same name
		/// survive. Same-name tags of one type from different sources collapse to the first one
		/// seen. Null input gives null, and the rest is sorted by name.
		/// </summary>
		public static IList<Tag> GetDistinctTagsByType(IEnumerable<Tag> items)
		{
			if (items.IsNull())
			{
				return null;
			}

			return items
				.Distinct(new LambdaComparer<Tag>(t => t.TagName + t.TagType.Name()))
				.OrderBy(t => t.TagName)
				.ToList();
		}

		/// <summary>
		/// Maps the Train TagOrderIds to the corresponding TrainIds
		///   for legacy tag orders.
		/// </summary>
		public void UpdateTrainId_LegacyTagOrders()
		{
			var allTags = editStore
				.All<Tag>(new Tag())
				.ToList();

			var allTagOrders = editStore
				.All<TagOrder>(new TagOrder())
				.ToList();

			var distinctByTypeTags = GetDistinctTagsByType(allTags);

			var toBeUpdated = new List<TagOrder>();

			foreach (var tagOrder in allTagOrders)
			{
				// Only entries still holding an empty TrainId are legacy ones; linked entries are
				// never revisited.
				if (tagOrder.TrainId == Guid.Empty)
				{
					if (tagOrder.TagType == TagType.MachineCase)
					{
						var caseTag = distinctByTypeTags.FirstOrDefault(t => t.TagType == TagType.MachineCase && t.TagName == tagOrder.TagName);
						if (caseTag.IsNotNull())
						{
							// The entry is linked only if the case's source has exactly one Train tag.
							var trainTags = allTags.Where(t => t.TagTypeId == (int)TagType.Train && t.SourceId == caseTag.SourceId).ToList();
							if (trainTags.Count == 1)
							{
								tagOrder.TrainId = trainTags[0].Id;
								toBeUpdated.Add(tagOrder);
							}
						}
					}
					else if (tagOrder.TagType == TagType.Train)
					{
						// A train entry takes the Id of the first Train tag with its name that
						// survived the distinct step.
						var trainTag = distinctByTypeTags.FirstOrDefault(t => t.TagType == TagType.Train && t.TagName == tagOrder.TagName);
						if (trainTag.IsNotNull())
						{
							tagOrder.TrainId = trainTag.Id;
							toBeUpdated.Add(tagOrder);
						}
					}
				}
			}

			// The prompt is queued through UI.BeginUpdate only when something was actually saved,
			// so a store with no legacy entries shows nothing.
			if (toBeUpdated.Any())
			{
				this.editStore.UpdateMany(toBeUpdated);
				UI.BeginUpdate(() =>
					UI.ShowDialog<INotificationPrompt>(this.legacyTagOrdersUpdatedNotification, true, false),
					DispatcherPriority.Normal);
			}
		}

		private void AddNewTagOrdersEx()
		{
			var allTagOrders = editStore.All<TagOrder>(new TagOrder()).ToList();

			var existingTagOrdersCases = allTagOrders.Where(to => to.TagType == TagType.MachineCase);
			var existingTagOrdersTrains = allTagOrders.Where(tot => tot.TagType == TagType.Train);
			var caseOrders = allTagOrders.Where(o => o.TagType == TagType.MachineCase).ToList();

			// New entries continue after the current maximum. For example, train orders 1..3 give
			// new trains 4 and 5; with no entries, numbering starts at 1.
			var machineCaseOrderNumber = caseOrders.Count > 0 ? caseOrders.Max(o => o.Order) : 0;
			var trainOrders = allTagOrders.Where(o => o.TagType == TagType.Train).ToList();
			var trainOrderNumber = trainOrders.Count > 0 ? trainOrders.Max(o => o.Order) : 0;

			var trainCasePairs = this.GetTrainCasePairs();

			var tagOrdersTrains = new List<TagOrder>();

			foreach (var pair in trainCasePairs)
			{
				tagOrdersTrains.Add(new TagOrder()
				{
					Id = Guid.NewGuid(),
					TagName = pair.Item1.TagName,
					TagType = TagType.Train,
					Train = pair.Item1,
					TrainId = pair.Item1.Id,
					UID = TagOrder.CreateUID(pair)
				});
			}

			// One train entry is built per pair, so a train with several cases appears several
			// times. Only the first entry per name is kept, carrying the UID of its first pair.
			tagOrdersTrains = tagOrdersTrains.DistinctBy(item => item.TagName).ToList();

			var tagOrdersCases = trainCasePairs.Select(pair => new TagOrder()
			{
				Id = Guid.NewGuid(),
				TagName = pair.Item2.TagName,
				TagType = TagType.MachineCase,
				TrainId = pair.Item1.Id,
				Train = pair.Item1,
				UID = TagOrder.CreateUID(pair)
			}).Where(item => item.TagName.IsNotNullOrEmpty()).ToList();

			var toAddTagOrdersTrains = tagOrdersTrains
				.Where(trainOrder => existingTagOrdersTrains.All(existing => existing.TagName != trainOrder.TagName))
				.ToList();

			// Existing case entries without a Train do not block a new entry with the same UID.
			var toAddTagOrdersCases = tagOrdersCases
				.Where(caseOrder => !existingTagOrdersCases.Any(existing => existing.Train.IsNotNull() && existing.UID == caseOrder.UID))
				.ToList();

			toAddTagOrdersTrains.Each(train => train.Order = ++trainOrderNumber);
			toAddTagOrdersCases.Each(caseItem => caseItem.Order = ++machineCaseOrderNumber);

			// Both AddMany calls run when either list has items, so one of them may receive an
			// empty list.
			if (toAddTagOrdersTrains.Any() || toAddTagOrdersCases.Any())
			{
				this.editStore.AddMany(toAddTagOrdersTrains);
				this.editStore.AddMany(toAddTagOrdersCases);
			}

			// Runs even when nothing was added, so channel case tags are re-synced on every adding
			// pass.
			this.UpdateTagsWithDistinctTagOrderId();
		}

		public void UpdateTagsWithDistinctTagOrderId()
		{
			// Matching below uses train and case names, not ids. When two case entries share both
			// names, the later one in the loop ends with its Id on the tag, and the tag may be
			// queued twice.
			var trainCaseChannels = editStore.All<ChannelRecordView>(new ChannelRecordView()).Where(crv => crv.Train.IsNotNull() && crv.Case.IsNotNull()).ToList();
			var allCaseOrders = editStore.All<TagOrder>(new TagOrder())
				.Where(to => to.TagType == TagType.MachineCase
					&& to.Train.IsNotNull());

			List<Record> tagsToUpdate = new List<Record>();

			foreach (var caseTagOrder in allCaseOrders)
			{
				foreach (var channel in trainCaseChannels)
				{
					var trainUID = caseTagOrder.Train.TagName;
					var caseUID = caseTagOrder.TagName;

					var conditionA = channel.Train.TagName == trainUID;
					var conditionB = channel.Case.TagName == caseUID;
					// Skips tags that already point at this entry, so unchanged tags are not
					// written back.
					var conditionC = channel.Case.TagOrderId != caseTagOrder.Id;
					if (conditionA && conditionB && conditionC)
					{
						channel.Case.TagOrderId = caseTagOrder.Id;
						tagsToUpdate.Add(channel.Case);
					}
				}
			}
			this.editStore.UpdateMany(tagsToUpdate);
		}

		/// <summary>
		/// With distinct set, channels with a blank train name are dropped and pairs repeating the
		/// joined train and case name appear once. With distinct false, every channel that has both
		/// a Train and a Case is returned. All calls here use the default.
		/// </summary>
		private List<Tuple<Tag, Tag>> GetTrainCasePairs(bool distinct = true)
		{
			var allpairs = new List<Tuple<Tag, Tag>>();

			var channelRecordViews = editStore.All<ChannelRecordView>(new ChannelRecordView()).Where(crv => crv.Train.IsNotNull() && crv.Case.IsNotNull());
			IEnumerable<ChannelRecordView> views;
			if (distinct)
			{
				views = channelRecordViews.DistinctBy(crv => crv.Train.TagName + crv.Case.TagName).Where(crv => crv.Train.TagName.Trim().IsNotNullOrEmpty());
			}
			else
			{
				views = channelRecordViews;
			}

			foreach (var view in views)
			{
				allpairs.Add(Tuple.Create(view.Train, view.Case));
			}

			return allpairs;
		}

		/// <summary>
		/// Nothing to start, because the constructor already subscribes to the store.
		/// </summary>
		public void Start()
		{
		}

		public void Dispose()
		{
		}
	}
}
