/*
 * Holds a named, described event with start, end and cursor times, serialized through data
 * contracts and protobuf tags 1 to 5. Each time setter passes the value through
 * TimeAndModeSetting.ReconcileDateTime before storing it with the inherited Set helper. Clone
 * copies the fields, and a static helper builds a repeatable event id from a state index, an asset
 * id and a timestamp.
 */
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;

using ProtoBuf;


using System;
using System.Runtime.Serialization;
using Record = Normevex.Core.Model.Record;

namespace Normevex.Core.Domain
{

  [DataContract]
  [ProtoContract]
  [Serializable]
  public class CmsEvent : Record, IAsset, INamed, IDescribed
  {
    #region Private Fields

    private string name = string.Empty;
    private string description = string.Empty;
    /// <summary>
    /// DateTime.MinValue marks a time as unset; CursorTime relies on this for its fallback.
    /// </summary>
    private DateTime startTime = DateTime.MinValue;
    private DateTime endTime = DateTime.MinValue;
    private DateTime cursorTime = DateTime.MinValue;
    private bool isEditable = true;

    #endregion Private Fields

    #region Public Properties

    [DataMember]
    [ProtoMember(1)]
    public string Name
    {
      get => name;
      set => Set(ref name, value, nameof(Name));
    }

    [DataMember]
    [ProtoMember(2)]
    public string Description
    {
      get => description;
      set => Set(ref description, value, nameof(Description));
    }

    [DataMember]
    [ProtoMember(3)]
    public DateTime StartTime
    {
      get => startTime;
      set => Set(ref startTime, TimeAndModeSetting.ReconcileDateTime(value), nameof(StartTime));
    }

    [DataMember]
    [ProtoMember(4)]
    public DateTime EndTime
    {
      get => endTime;
      set => Set(ref endTime, TimeAndModeSetting.ReconcileDateTime(value), nameof(EndTime));
    }

    [DataMember]
    [ProtoMember(5)]
    public DateTime CursorTime
    {
      get
      {
        // An unset cursor (still DateTime.MinValue) reports the start time instead, so a new event
        // with only StartTime set reads its cursor at the start.
        if (cursorTime != DateTime.MinValue)
          return cursorTime;
        else
          return startTime;
      }
      set => Set(ref cursorTime, TimeAndModeSetting.ReconcileDateTime(value), nameof(CursorTime));
    }

    /// <summary>
    /// Derived from CursorTime, so it inherits the start-time fallback; the setter discards any
    /// assigned value, and neither this nor IsEditable carries a DataMember or ProtoMember
    /// attribute.
    /// </summary>
    public DateTime LocalTime
    {
      get
      {
        return CursorTime.ToLocalTime();
      }
      set
      {
      }
    }

    public bool IsEditable
    {
      get => isEditable;
      set => Set(ref isEditable, value, nameof(IsEditable));
    }

    #endregion Public Properties



    #region Public Methods
    /// <summary>
    /// Assigns the backing fields directly, so the copy skips Set and ReconcileDateTime and keeps
    /// the stored cursorTime even when it is MinValue.
    /// </summary>
    public CmsEvent Clone()
    {
      return new CmsEvent
      {
        Id = Id,
        name = name,
        description = description,
        startTime = startTime,
        endTime = endTime,
        cursorTime = cursorTime,
        isEditable = isEditable
      };
    }
    /// <summary>
    /// The asset id's hash is read as two 16-bit halves and the timestamp's ticks as eight bytes
    /// taken from the highest address down; on a little-endian machine, ticks 0x0102030405060708
    /// pass bytes 01 through 08 in that order. The same inputs give the same id as long as the
    /// asset id hashes the same, and a different stateIndex changes only the first argument.
    /// </summary>
    public static unsafe Guid<CmsEvent> GenerateConsistentStateEventId(int stateIndex,in Guid<IAsset> assetId, DateTime timestamp)
    {
      int hash = assetId.GetHashCode();
      var shortPtr = (short*)&hash;

      long timeHash = timestamp.Ticks;
      var timePtr = (byte*)&timeHash;

      return new Guid<CmsEvent>(stateIndex, *shortPtr, shortPtr[1], timePtr[7], timePtr[6], timePtr[5], timePtr[4], timePtr[3], timePtr[2], timePtr[1], *timePtr);
    }

    #endregion Public Methods

    /// <summary>
    /// Queries for this record are built as a RecordQuery&lt;CmsEvent&gt; bound to this instance.
    /// </summary>
    protected override IQueryableRecord GetQuery()
    {
      return new RecordQuery<CmsEvent>(this);
    }
  }
}
