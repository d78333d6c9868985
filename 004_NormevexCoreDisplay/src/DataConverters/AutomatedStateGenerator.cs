using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.DataConverters
{
	/// <summary>
	/// Builds display-only state event records; every attribute Id and the category Id are new
	/// Guids on each call, so only the event Id is stable between calls.
	/// </summary>
	public class AutomatedStateGenerator
	{
		private readonly IProvider provider;

		public AutomatedStateGenerator(IProvider provider)
		{
			this.provider = provider;
		}

		/// <summary>
		/// Generates a single CmsEventRecordView that's used to display an automated event.  NOT to be saved anywhere useful.
		/// </summary>
		/// <param name="assetId">asset the state is attached to</param>
		/// <param name="description">descriptive text for the state</param>
		/// <param name="timestamp">timestamp for the state</param>
		/// <param name="stateIndex">index of the state for the asset</param>
		/// <param name="stateName">State name</param>
		/// <param name="stateColor">state color in hex string form</param>
		public CmsEventRecordView NewState(in Guid<IAsset> assetId, string description, DateTime timestamp,
			int stateIndex, string stateName, string stateColor)
		{
			// Start, end and cursor all share one timestamp, so the event is a single instant, and
			// it is marked non-editable.
			var automatedEvent = new CmsEvent
			{
				Id = CmsEvent.GenerateConsistentStateEventId(stateIndex, assetId, timestamp),
				Name = stateName,
				Description = description,
				StartTime = timestamp,
				EndTime = timestamp,
				CursorTime = timestamp,
				IsEditable = false
			};

			// The description is passed as the asset path, so the "Asset Path" attribute and
			// AssetPath carry the same text.
			var assetAttributes = GetAutomatedStateAttributes(stateColor, description, assetId);

			var eventRecordView = new CmsEventRecordView
			{
				Id = automatedEvent.Id,
				Attributes = assetAttributes,
				AssetPath = description,
				Source = assetId,
				EventDirection = Direction.NotApplicableDirection,
				Severity = EventSeverity.Information,
				Event = automatedEvent
			};

			// A fresh Guid per call means the category Id differs each time even for an identical
			// state.
			eventRecordView.Categories = new List<Category>
			{
				new()
				{
					Id = Guid.NewGuid(),
					Template = "Setpoint.Category.EventFrame.State"
				}
			};

			return eventRecordView;
		}

		/// <summary>
		/// Holds the details of the attributes for an automated event. <br />
		/// This is a collection of Key (will serve as name),
		/// Name (will serve as value), and Data type.
		/// It is possible that the keys may be unique from the name. (aka both)
		/// This list of items would not be initially stored in C* or Elastic,
		/// and would always be counted on to be manufactured through client side code,
		/// but the same consistency must be arrived at as would otherwise be stored.
		/// </summary>
		public List<AssetAttribute> GetAutomatedStateAttributes(string strColorRgba, string assetPath, Guid sourceId)
		{
			// Each attribute name is looked up through the provider's property map at index 0, so
			// the map must contain every key listed below.
			var mapping = provider.GetPropertyMap();
			var eventAttributes = new List<AssetAttribute>
			{
				new()
				{
					Id = Guid.NewGuid(),
					Key = "EventColor",
					Name = mapping.GetMappedPath("EventColor", 0),
					StringValue = strColorRgba,
					DataType = DataType.String
				},
				new()
				{
					Id = Guid.NewGuid(),
					Key = "EventType",
					Name = mapping.GetMappedPath("EventType", 0),
					IntValue = 100,
					DataType = DataType.Int
				},
				new()
				{
					Id = Guid.NewGuid(),
					Key = "Asset Path",
					Name = mapping.GetMappedPath("Asset Path", 0),
					StringValue = assetPath,
					DataType = DataType.String
				},
				new()
				{
					Id = Guid.NewGuid(),
					Key = "EventSourceId",
					Name = mapping.GetMappedPath("EventSourceId", 0),
					StringValue = sourceId.ToString(),
					DataType = DataType.String
				},
				new()
				{
					Id = Guid.NewGuid(),
					Key = "EventDirection",
					IntValue = (int) Direction.NotApplicableDirection,
					DataType = DataType.Int,
					Name = mapping.GetMappedPath("EventDirection", 0)
				},
				new()
				{
					Id = Guid.NewGuid(),
					Key = "EventSeverity",
					IntValue = (int) EventSeverity.Information,
					DataType = DataType.Int,
					Name = mapping.GetMappedPath("EventSeverity", 0)
				}
			};
			return eventAttributes;
		}
	}
}
