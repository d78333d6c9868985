/*
 * Presents a CmsEvent together with the categories and attributes whose ParentId equals the
 * event's Id, as one composite record. Event type, severity, direction, source and asset path are
 * read from attributes with fixed keys and are not serialized. The query hands a custom record
 * query a bulk loader, a flattening function and a per-record converter, and both loaders fill
 * Attributes through its property so the cached event type is set.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;

using ProtoBuf;

using SubSonic.Repository;
using SubSonic.SqlGeneration.Schema;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
  [Composite]
  [ProtoContract]
  public class CmsEventRecordView : Record, IAsset
  {
    private CmsEvent ev;
    private IList<Category> categories = new List<Category>();
    private IList<AssetAttribute> attributes = new List<AssetAttribute>();
    /// <summary>
    /// Cached value read from the "EventType" attribute; it stays FailureNotOK until an attribute
    /// list containing that key is assigned.
    /// </summary>
    private EventType eventType = EventType.FailureNotOK;

    [DataMember]
    [ProtoMember(1)]
    public CmsEvent Event
    {
      get => ev;
      set => Set(ref ev, value, nameof(Event));
    }

    [DataMember]
    [ProtoMember(2)]
    public IList<Category> Categories
    {
      get => categories;
      set => Set(ref categories, value, nameof(Categories));
    }

    [DataMember]
    [ProtoMember(3, OverwriteList = true)]
    public IList<AssetAttribute> Attributes
    {
      get => attributes;
      set
      {
        Set(ref attributes, value, nameof(Attributes));
        // The type is recomputed only here, so changes made to the list after assignment are not
        // reflected. A list without the key leaves the previous value in place.
        SetEventType(attributes);
      }
    }

    private void SetEventType(IList<AssetAttribute> attList)
    {
      // Only the first attribute with a matching key counts; later duplicates are ignored.
      var att = attList.FirstOrDefault(x => x.Key == "EventType");
      if (att != null)
      {
        eventType = (EventType)att.IntValue;
      }
    }

    [ProtoIgnore]
    [IgnoreDataMember]
    [SubSonicIgnore]
    public EventType EventType
    {
      // The setter discards assigned values, here and in the other derived properties below.
      get => eventType;
      set
      {
      }
    }

    [ProtoIgnore]
    [IgnoreDataMember]
    [SubSonicIgnore]
    public EventSeverity Severity
    {
      get
      {
        // Without an "EventSeverity" attribute the severity defaults to Information.
        EventSeverity s = EventSeverity.Information;
        var att = attributes.FirstOrDefault(x => x.Key == "EventSeverity");
        if (att != null)
        {
          s = (EventSeverity)att.IntValue;
        }
        return s;
      }
      set
      {
      }
    }

    [ProtoIgnore]
    [IgnoreDataMember]
    [SubSonicIgnore]
    public Direction EventDirection
    {
      get
      {
        Direction dir = Direction.NotApplicableDirection;
        var att = attributes.FirstOrDefault(x => x.Key == "EventDirection");
        if (att != null)
        {
          dir = (Direction)att.IntValue;
        }
        return dir;
      }
      set
      {
      }
    }

    [ProtoIgnore]
    [IgnoreDataMember]
    [SubSonicIgnore]
    public Guid Source
    {
      get
      {
        Guid guid = System.Guid.Empty;
        var att = attributes.FirstOrDefault(x => x.Key == "EventSourceId");
        if (att != null)
        {
          // Parses the attribute's string with the Guid constructor, which throws FormatException
          // on text that is not a GUID; with no such attribute Guid.Empty is returned.
          guid = new Guid(att.StringValue);
        }
        return guid;
      }
      set
      {
      }
    }

    [ProtoIgnore]
    [SubSonicIgnore]
    [IgnoreDataMember]
    public string AssetPath
    {
      get
      {
        // Falls back to the event's description when there is no "Asset Path" attribute, so Event
        // must be set before this is read.
        string description = ev.Description;
        var att = attributes.FirstOrDefault(x => x.Key == "Asset Path");
        if (att != null)
        {
          description = att.StringValue;
        }
        return description;
      }
      set
      {
      }
    }

    public override IList<Record> GetItems()
    {
      return Query.Items.ToList();
    }

    protected override IQueryableRecord GetQuery()
    {
      // Passes CmsEvent as the underlying type, All as the loader, a function that flattens a view
      // into its event followed by its categories and attributes, and ConvertFrom.
      return new CustomRecordQuery<CmsEventRecordView>(this, typeof(CmsEvent), All,
                    cmsEventView =>
                                         new List<Record> { cmsEventView.Event }
                                          .Append(cmsEventView.Categories)
                                          .Append(cmsEventView.Attributes)
                    , ConvertFrom);
    }

    private static IEnumerable<CmsEventRecordView> All(IRepository repo)
    {
      IList<CmsEventRecordView> result = new List<CmsEventRecordView>();
      IList<CmsEvent> cmsEvents = new List<CmsEvent>();
      IList<Category> categories = new List<Category>();
      IList<AssetAttribute> attributes = new List<AssetAttribute>();
      // Each table is loaded once, in full, inside its own logged call.
      Log.It(LogAt.Info, "Loading CmsEventRecordView::CmsEvent", () => cmsEvents = repo.All<CmsEvent>().ToList());
      Log.It(LogAt.Info, "Loading CmsEventRecordView::Category", () => categories = repo.All<Category>().ToList());
      Log.It(LogAt.Info, "Loading CmsEventRecordView::AssetAttribute", () => attributes = repo.All<AssetAttribute>().ToList());
      // The counts in this message are read when it is built, after the three previous calls have
      // assigned the lists. Matching below is done in memory per event, so the work grows with
      // events times (categories plus attributes).
      Log.It(LogAt.Info, "Loading All CmsEventRecordView CmsEvents: " + cmsEvents.Count + " Categories: " + categories.Count + " Attributes: " + attributes.Count, () =>
        {
          foreach (var cmsEv in cmsEvents)
          {
            var cats = categories.Where(cat => cat.ParentId == cmsEv.Id).ToList();
            var atts = attributes.Where(att => att.ParentId == cmsEv.Id).ToList();
            result.Add(new CmsEventRecordView
            {
              Id = cmsEv.Id,
              Event = cmsEv,
              Categories = cats,
              Attributes = atts
            });
          }
        });
      return result;
    }

    private static CmsEventRecordView ConvertFrom(IRepository repo, Record rec)
    {
      // The record must be a CmsEvent, or the cast throws InvalidCastException; both repositories
      // are queried again on every call.
      CmsEvent cmsEvent = (CmsEvent) rec;
      var cats = repo.All<Category>().Where(cat => cat.ParentId == cmsEvent.Id).ToList();
      var atts = repo.All<AssetAttribute>().Where(att => att.ParentId == cmsEvent.Id).ToList();
      return new CmsEventRecordView
      {
        Id = cmsEvent.Id,
        Event = cmsEvent,
        Categories = cats,
        Attributes = atts
      };
    }

    public override T Clone<T>()
    {
      // T must be CmsEventRecordView or a type it converts to, or the cast throws. The event is
      // deep-cloned with CmsEvent.Clone, while the lists are new lists holding the same elements.
      // Attributes goes through its setter, so a source without an "EventType" attribute yields a
      // clone typed FailureNotOK.
      return (T)(object)new CmsEventRecordView
      {
        Id = Id,
        ev = this.ev.Clone(),
        Attributes = this.Attributes.ToList(),
        categories = this.categories.ToList()
      };
    }

    public override bool Equals(object obj)
    {
      // Equality compares derived values and event times, not Id, name, categories, severity or
      // source. Views of two different events can therefore be equal; CursorTime is compared after
      // its start-time fallback.
      return obj is CmsEventRecordView ev ?
          this.EventType == ev.EventType
          && EventDirection == ev.EventDirection
          && AssetPath == ev.AssetPath
          && Event.StartTime == ev.Event.StartTime
          && Event.EndTime == ev.Event.EndTime
          && Event.CursorTime == ev.Event.CursorTime
          && Event.Description == ev.Event.Description
          : false;
    }
    public override int GetHashCode()
    {
      // Hashes the same seven values that Equals compares, so equal views hash alike; the
      // arithmetic wraps on overflow in C#'s default unchecked context.
      var hashCode = -1745533481;
      hashCode = hashCode * -1521134295 + this.EventType.GetHashCode();
      hashCode = hashCode * -1521134295 + EventDirection.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(AssetPath);
      hashCode = hashCode * -1521134295 + Event.StartTime.GetHashCode();
      hashCode = hashCode * -1521134295 + Event.EndTime.GetHashCode();
      hashCode = hashCode * -1521134295 + Event.CursorTime.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Event.Description);
      return hashCode;
    }
  }
}
