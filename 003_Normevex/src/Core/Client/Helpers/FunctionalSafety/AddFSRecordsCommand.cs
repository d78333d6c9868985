/*
 * Provides a XAML command that links the grid's currently selected record to a functional safety
 * relationship. ProvideValue hands back a command that calls ExecuteAddFSRecord with the grid's
 * record collection. ExecuteAddFSRecord finds the selected record by Id and gets its relationship
 * type from FSRecordHelpers. If no relationship of that type already points at the record, it adds
 * one to the store on a background task and reports the outcome through the UI notifier.
 */
namespace Normevex.Core.Client.Helpers.FunctionalSafety
{
	using System;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Markup;
	using Normevex.Core.Client.Helpers;
	using Normevex.Core.Domain;
	using Normevex.Core.Extensions;
	using Normevex.Core.Interfaces;
	using Normevex.Core.Model;

	/// <summary>
	/// Command to add FS records.
	/// </summary>
	public class AddFSRecordsCommand : MarkupExtension
	{
		private IStore store;

		public string Name { get; set; }
		/// <summary>
		/// Constructor that takes in the store.
		/// </summary>
		/// <param name="store"></param>
		public AddFSRecordsCommand(Normevex.Core.Interfaces.Stores store)
		{
			this.store = All.AllStores[store];
			Name = "Add FS Items";
		}

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
            // The can-execute delegate always returns true, so the command is always enabled and
            // every check happens inside ExecuteAddFSRecord.
            return new DelegateCommand<ObservableCollection<Record>>( r=>true, ExecuteAddFSRecord);
		}

		/// <summary>
		/// Will add a relationship to the control system for the current type.
		/// </summary>
		/// <param name="recs"></param>
		public void ExecuteAddFSRecord(ObservableCollection<Record> recs)
		{

			// An empty collection or no current grid item makes the command do nothing, with no
			// notification.
			if (recs.Count > 0 && UI.CurrentGridItem != null)
			{
				var selected_rec = recs.FirstOrDefault(r => r.Id == UI.CurrentGridItem.Id);

				if (null != selected_rec)
				{
					// The lookup uses the record's runtime type, so a type missing from the table
					// gives Guid.Empty and the record is silently skipped.
					var fs_relationship_type_id = FSRecordHelpers.GetFunctionalSafetyRelationshipTypeId(selected_rec.GetType());

					if (fs_relationship_type_id != Guid.Empty)
					{
						// The duplicate check scans every relationship in the store for this type
						// and child.
						if (null == store.All(new Relationship()).FirstOrDefault(rel => rel.TypeId == fs_relationship_type_id && rel.ChildId == selected_rec.Id))
						{
							var relationship_id = Guid.NewGuid();
							// ParentId is set to the new relationship's own Id rather than to
							// another record.
							var fs_relationship = new Relationship()
							{
								Id = relationship_id,
								TypeId = fs_relationship_type_id,
								ChildId = selected_rec.Id,
								ParentId = relationship_id,
								RelationshipType = RelationshipTypes.Association,
							};

							// Busy is cleared in the UIUpdate continuation, and by the exception
							// handler on failure.
							UI.Busy(true);
							var t = Task.Factory.StartNew(() =>
							{
								store.Add(fs_relationship);
							}).UIUpdate(() =>
							{
								UI.Notifier.Notify = string.Format(StringTable.Get("AddedItems"), fs_relationship);
								UI.NotBusy();
							}).OnException(() =>
							{
								UI.Notifier.Notify = "Add FS Item Failed";
								UI.NotBusy();
							});
						}
						else
						{
							// This path runs synchronously and never sets Busy.
							UI.Notifier.Notify = "FS Item Already Exists";
						}
					}
				}
			}
		}
	}
}
