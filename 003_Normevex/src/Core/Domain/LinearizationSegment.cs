/*
 * Describes one point of a channel's piecewise-linear curve and turns the user's X/Y points into
 * firmware ranges, slopes and offsets. CalculateFirmwareValues loads every segment, groups them
 * per channel in X order, and discards groups whose channel is missing or has linearization turned
 * off. For each remaining group it first runs SetUpperXValues, which links each point to the next
 * one and adds a starting segment at MinXValue when needed. It then runs FindRangeOffset, which
 * gives a Y offset at the transducer's zero position for composite differential-expansion
 * channels. Last, SetSlopeAndOffset fills in each segment's firmware range, slope and offset. The
 * changed segments and the ones to delete are written back in a single store transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SubSonic.SqlGeneration.Schema;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;

namespace Normevex.Core.Domain
{
    [DataContract]
    [ProtoContract]
    public class LinearizationSegment : Record, IChild3
    {
        /// <summary>
        /// These ±1,000,000 sentinels act as open-ended X bounds, as placeholder Y values, and as
        /// the outer firmware range limits.
        /// </summary>
        public const float MinXValue = -1000000;
        public const float MaxXValue = 1000000;

        private Guid channelId = Guid.Empty;
        private float xValue;
        private float yValue;
        private float upperFirmwareRange;
        private float lowerFirmwareRange;
        private float upperXUserValue;
        private float upperYUserValue;
        private float slope;
        private float offset;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<LinearizationSegment>(this);
        }

        [DataMember]
        [ProtoMember(1)]
        public Guid ChannelId
        {
            get
            {
                return this.channelId;
            }

            set
            {
                this.Set(ref this.channelId, value, "ChannelId");
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public float XValue
        {
            get
            {
                return this.xValue;
            }

            set
            {
                // Changing a user point saves the segment at once whenever it has a Store.
                this.Set(ref this.xValue, value, "XValue");

                // Update the thrust calculations when the user changes a value.
                if (this.Store.IsNotNull())
                {
                    this.Store.Update<LinearizationSegment>(this);
                }
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public float YValue
        {
            get
            {
                return this.yValue;
            }

            set
            {
                // Set
                this.Set(ref this.yValue, value, "YValue");

                // Update the thrust calculations when the user changes a value.
                if (this.Store.IsNotNull())
                {
                    this.Store.Update<LinearizationSegment>(this);
                }
            }
        }

        [DataMember]
        [ProtoMember(4)]
        public float UpperFirmwareRange
        {
            get
            {
                return this.upperFirmwareRange;
            }

            set
            {
                this.Set(ref this.upperFirmwareRange, value, "UpperFirmwareRange");
            }
        }

        /// <summary>
        /// The protobuf tag is 7 even though the property sits between tags 4 and 5; the tag
        /// number, not the order, identifies the field on the wire.
        /// </summary>
        [DataMember]
        [ProtoMember(7)]
        public float LowerFirmwareRange
        {
            get
            {
                return this.lowerFirmwareRange;
            }

            set
            {
                this.Set(ref this.lowerFirmwareRange, value, "LowerFirmwareRange");
            }
        }

        /// <summary>
        /// Has no DataMember or ProtoMember, so it is not serialized; SetUpperXValues sets it to
        /// the next segment's XValue, or to MaxXValue for the last segment.
        /// </summary>
        public float UpperXUserValue
        {
            get
            {
                return this.upperXUserValue;
            }

            set
            {
                this.Set(ref this.upperXUserValue, value, "UpperXUserValue");
            }
        }

        public float UpperYUserValue
        {
            get
            {
                return this.upperYUserValue;
            }

            set
            {
                this.Set(ref this.upperYUserValue, value, "UpperYUserValue");
            }
        }

        [DataMember]
        [ProtoMember(5)]
        public float Slope
        {
            get
            {
                return this.slope;
            }

            set
            {
                this.Set(ref this.slope, value, "Slope");
            }
        }

        [DataMember]
        [ProtoMember(6)]
        public float Offset
        {
            get
            {
                return this.offset;
            }

            set
            {
                this.Set(ref this.offset, value, "Offset");
            }
        }

        /// <summary>
        /// Maps one segment onto the firmware axis and returns (slope, offset) scaled by
        /// DisplayScaleFactor, or null when no line can be computed. Example, toward the probe,
        /// ZeroPosition 2, X 3→5, Y 10→30, offset 0, scale 1: the range becomes 1000–3000, denom =
        /// 2000/20 = 100, slope 0.01, offset 10 − 1000/100 = 0, so firmware 1000 gives Y 10.
        /// </summary>
        private Tuple<float, float> CalculateSlopeAndOffset(LinearizationSegment minSegment, Transducer transducer, bool isToward, float offset)
        {
            Tuple<float, float> slopeAndOffset = null;

            // An UpperXUserValue still at MaxXValue marks the last segment of a group, which has
            // no next point to draw a line to.
            if (minSegment.IsNull() || transducer.IsNull() || minSegment.UpperXUserValue == LinearizationSegment.MaxXValue)
            {
                return slopeAndOffset;
            }

            float minX = 0;
            float maxX = 0;

            // The X offset from the zero position is multiplied by 1000. Away from the probe the
            // sign is reversed, so X 3→5 with zero 2 gives −1000 and −3000.
            if (isToward)
            {
               minX = (minSegment.XValue - transducer.ZeroPosition) * 1000;
               maxX = (minSegment.UpperXUserValue - transducer.ZeroPosition) * 1000;
            }
            else
            {
               minX = (transducer.ZeroPosition - minSegment.XValue) * 1000;
               maxX = (transducer.ZeroPosition - minSegment.UpperXUserValue) * 1000;
            }

            // Lower and upper are stored in ascending order whatever the direction; the away
            // example above gets −3000 to −1000.
            minSegment.LowerFirmwareRange = minX < maxX ? minX : maxX;
            minSegment.UpperFirmwareRange = minX < maxX ? maxX : minX;

            // Equal Y values would divide by zero, so a flat segment gets a zero slope and its
            // constant Y as offset instead.
            if (minSegment.UpperYUserValue != minSegment.YValue)
            {
                // denom is the number of firmware units per unit of Y; it is the reciprocal of the
                // slope before scaling.
                float denom = (maxX - minX) / (minSegment.UpperYUserValue - minSegment.YValue);

                if (denom != 0)
                {
                    // rangeOffset is the Y value where the line crosses firmware zero, minus the
                    // composite range offset from FindRangeOffset.
                    float rangeOffset = minSegment.YValue - (minX / denom) - offset;
                    slopeAndOffset = Tuple.Create((float)transducer.DisplayScaleFactor / denom, rangeOffset * (float)transducer.DisplayScaleFactor);
                }                
            }
            else
            {
                // Here the line is flat: slope 0, and the offset is the constant Y less the range
                // offset, times the scale.
                slopeAndOffset = Tuple.Create(0f, (minSegment.YValue - offset) * (float)transducer.DisplayScaleFactor);
            }

            return slopeAndOffset;
        }

        /// <summary>
        /// Returns 0 unless the channel is composite differential-expansion input A or B. Otherwise
        /// it interpolates the curve's Y value at the transducer's zero position, which
        /// CalculateSlopeAndOffset then subtracts from every offset.
        /// </summary>
        public static float FindRangeOffset(IStore store, Channel channel, Transducer transducer, IList<LinearizationSegment> linearSegmentGroup)
        {
            float rangeOffset = 0;

            if (channel.IsNotNull())
            {
                if (channel.TypeId == ChannelType.DifferentialExpansionCompositeInputA || channel.TypeId == ChannelType.DifferentialExpansionCompositeInputB)
                {
                    if (transducer.IsNotNull() && store.IsNotNull())
                    {
                        IList<LinearizationSegment> orderedGroupWithUpperXValues = SetUpperXValues(store, linearSegmentGroup, channel);

                        float zp = transducer.ZeroPosition;

                        foreach (LinearizationSegment segment in orderedGroupWithUpperXValues)
                        {
                            // Takes the first segment whose half-open range [XValue,
                            // UpperXUserValue) contains the zero position.
                            if (segment.XValue <= zp && zp < segment.UpperXUserValue)
                            {
                                if (segment.XValue == zp)
                                {
                                    rangeOffset = segment.YValue;
                                }
                                else
                                {
                                    // Linear interpolation back from the upper point. Example: X
                                    // 1→3, Y 10→30, zero 2 gives 30 − 1/(2/20) = 20.
                                    rangeOffset = segment.UpperYUserValue - ((segment.UpperXUserValue - zp) / ((segment.UpperXUserValue - segment.XValue) / (segment.UpperYUserValue - segment.YValue)));
                                }

                                break;
                            }
                        }
                    }
                }
            }

            return rangeOffset;
        }

        /// <summary>
        /// Works on every segment in the store, not only this one; this instance is used only to
        /// call CalculateSlopeAndOffset.
        /// </summary>
        public void CalculateFirmwareValues(IStore store)
        {
            if (store.IsNotNull())
            {
                // Sorting comes before grouping, and GroupBy keeps that order inside each group,
                // so every channel's segments arrive in ascending X.
                var groupedLinearSegements = store.All(new LinearizationSegment()).OrderBy(x => x.XValue).ToList().GroupBy(x => x.ChannelId);
                IList<LinearizationSegment> updatedSegments = new List<LinearizationSegment>();
                IList<LinearizationSegment> removedSegments = new List<LinearizationSegment>();
                foreach (var linearSegmentGroup in groupedLinearSegements)
                {
                    Channel channel = store.All(new Channel()).FirstOrDefault(x => x.Id == linearSegmentGroup.Key);
                    Transducer transducer = null;
                    Position position = null;
                    bool isToward = true;

                    if (channel.IsNotNull())
                    {
                        if (!channel.UseLinearization)
                        {
                            // Linearization off; delete the stray segments.
                            removedSegments.Append(linearSegmentGroup);

                            continue;
                        }

                        // When no Position row exists, position stays null and the group is
                        // skipped by the check below.
                        transducer = store.All(new Transducer()).FirstOrDefault(x => x.Id == channel.TransducerId);
                        position = store.All(new Position()).FirstOrDefault(x => x.ChannelId == channel.Id);
                        if (position.IsNotNull())
                        {
                            isToward = position.NormalThrustDirection == NormalThrustDirection.TowardProbe;
                        }
                    }
                    else
                    {
                        // Channel missing; delete the stray segments.
                        removedSegments.Append(linearSegmentGroup);

                        continue;
                    }

                    // A group whose channel exists but lacks a transducer or a position is neither
                    // updated nor deleted.
                    if (transducer != null && position != null)
                    {
                        // Sets the U2 and Y2 values to the next X and Y value.
                        var orderedGroupWithUpperXValues = SetUpperXValues(store, linearSegmentGroup.ToList(), channel);

                        // Used to handle compsite ranges when setting the slope and offset for each segement.
                        var rangeOffset = FindRangeOffset(store, channel, transducer, orderedGroupWithUpperXValues);

                        // Sets the slopes and offsets for each segment.
                        SetSlopeAndOffset(orderedGroupWithUpperXValues, transducer, isToward, rangeOffset);

                        updatedSegments.Append(orderedGroupWithUpperXValues);
                    }
                }

                // Nothing is passed as added here; starting segments created by SetUpperXValues
                // have already been added to the store.
                store.Transaction(new List<Record>(), updatedSegments, removedSegments, false);
            }
        }

        /// <summary>
        /// The first element of the list, normally the starting segment, is not computed directly.
        /// It copies the slope and offset of the first segment that gives a result and spreads out
        /// to MinXValue, or to MaxXValue when not toward the probe. A later segment with no result,
        /// such as the last one, copies the previous segment's line and range edge.
        /// </summary>
        private void SetSlopeAndOffset(IList<LinearizationSegment> linearSegmentList, Transducer transducer, bool isToward, float rangeOffset)
        {
            bool isFirst = true;
            LinearizationSegment redundentSegment = null;
            LinearizationSegment lastSegment = null;

            foreach (LinearizationSegment segment in linearSegmentList)
            {
                if (isFirst)
                {
                    redundentSegment = segment;
                    isFirst = false;
                }
                else
                {
                    var slopeOffsetTuple = this.CalculateSlopeAndOffset(segment, transducer, isToward, rangeOffset);
                    if (slopeOffsetTuple != null)
                    {
                        segment.Slope = slopeOffsetTuple.Item1;
                        segment.Offset = slopeOffsetTuple.Item2;
                        if (redundentSegment != null)
                        {
                            // Toward the probe, the starting segment covers MinXValue up to the
                            // first real range. Away from it, the axis is mirrored, so it covers
                            // from that range's top up to MaxXValue.
                            redundentSegment.LowerFirmwareRange = isToward ? LinearizationSegment.MinXValue : segment.UpperFirmwareRange;
                            redundentSegment.UpperFirmwareRange = isToward ? segment.LowerFirmwareRange : LinearizationSegment.MaxXValue;
                            redundentSegment.Slope = segment.Slope;
                            redundentSegment.Offset = segment.Offset;
                            // Clearing the reference means only the first successful segment is
                            // copied into the starting segment.
                            redundentSegment = null;
                        }
                    }
                    else if (lastSegment != null)
                    {
                        // The last segment's range runs from the previous segment's edge out to
                        // the open bound on its side of the axis.
                        segment.LowerFirmwareRange = isToward ? lastSegment.UpperFirmwareRange : LinearizationSegment.MinXValue;
                        segment.UpperFirmwareRange = isToward ? LinearizationSegment.MaxXValue : lastSegment.LowerFirmwareRange;
                        segment.Slope = lastSegment.Slope;
                        segment.Offset = lastSegment.Offset;
                    }

                    lastSegment = segment;
                }
            }
        }

        /// <summary>
        /// Links each segment to the next one by copying the next XValue and YValue into
        /// UpperXUserValue and UpperYUserValue. Example: points at X 0, 5, 10 give a starting
        /// segment [MinXValue, 0], then 0→5, 5→10 and 10→MaxXValue. An empty list is returned when
        /// the store or channel is null.
        /// </summary>
        private static IList<LinearizationSegment> SetUpperXValues(IStore store, IList<LinearizationSegment> linearSegmentList, Channel channel)
        {
            IList<LinearizationSegment> orderedGroupWithUpperXValues = new List<LinearizationSegment>();
            LinearizationSegment lastSegment = null;
            bool isFirst = true;

            // There is a lot of potential for data anomalies here, so as usual, guard against it as thoroughly
            // as we can.
            if (store.IsNotNull() && channel.IsNotNull())
            {
                foreach (LinearizationSegment segment in linearSegmentList)
                {
                    // The starting segment is added only when the first point does not already sit
                    // at MinXValue. Its upper values are the first point, and its Y starts at the
                    // MinXValue sentinel.
                    if (isFirst && segment.XValue != MinXValue)
                    {
                        // Create redundent starting segment.
                        LinearizationSegment redundentSegment = new LinearizationSegment()
                        {
                            Id = Guid.NewGuid(),
                            ChannelId = channel.Id,
                            XValue = LinearizationSegment.MinXValue,
                            YValue = LinearizationSegment.MinXValue,
                            UpperXUserValue = segment.XValue,
                            UpperYUserValue = segment.YValue,
                            UpperFirmwareRange = LinearizationSegment.MaxXValue,
                            LowerFirmwareRange = LinearizationSegment.MinXValue,
                        };

                        // The new segment is written to the store right away, before the caller's
                        // transaction runs.
                        store.Add<LinearizationSegment>(redundentSegment);

                        orderedGroupWithUpperXValues.Add(redundentSegment);
                    }
                    else
                    {
                        // When a starting segment was created, this branch is skipped for the
                        // first real point; the point's upper values are then filled in when the
                        // next point arrives.
                        if (lastSegment != null)
                        {
                            lastSegment.UpperXUserValue = segment.XValue;
                            lastSegment.UpperYUserValue = segment.YValue;
                        }

                        // MaxXValue placeholders stay only on the final segment; every earlier one
                        // is overwritten on the next pass through the loop.
                        segment.UpperXUserValue = LinearizationSegment.MaxXValue;
                        segment.UpperYUserValue = LinearizationSegment.MaxXValue;
                    }

                    isFirst = false;
                    orderedGroupWithUpperXValues.Add(segment);
                    lastSegment = segment;
                }
            }

            return orderedGroupWithUpperXValues;
        }

        public Record GetParent()
        {
            // Returns null when no channel with this ChannelId exists.
            return this.Store.All<Channel>(new Channel()).FirstOrDefault(c => c.Id == this.ChannelId);
        }

        /// <summary>
        /// Another name for ChannelId: it reads and writes the same field, but is not serialized or
        /// stored as its own column.
        /// </summary>
        [IgnoreDataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        [Parent(typeof(Record))]
        public Guid ParentId
        {
            get
            {
                return this.channelId;
            }

            set
            {
                this.Set(ref this.channelId, value, "ParentId");
            }
        }
    }
}
