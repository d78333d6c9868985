/*
 * A stored record that places a child, referenced by ChildId, at an X/Y position. X, Y and ChildId
 * are the persisted fields, as protobuf members 1 to 3 and data members; Child and Location are
 * runtime-only and never saved.
 */
using System;
using System.Runtime.Serialization;
using System.Windows;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using ProtoBuf;

namespace Normevex.Core.Client
{
    [ProtoContract]
    public class ObjectContainer : Record, ILocatable
    {
        private Guid childId = Guid.Empty;
        private double x;
        private double y;
        private Point location;

        protected override IQueryableRecord GetQuery()
        {
            return new RecordQuery<ObjectContainer>(this);
        }

        [ProtoIgnore] 
        [IgnoreDataMember]
        public object Child { get; set; }

        /// <summary>
        /// Protobuf member numbers identify fields in stored data, so they must not be renumbered.
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public double X
        {
            get
            {
                return x;
            }

            set
            {
                Set(ref x, value, nameof(X));
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public double Y
        {
            get
            {
                return y;
            }

            set
            {
                Set(ref y, value, nameof(Y));
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public Guid ChildId
        {
            get
            {
                return childId;
            }

            set
            {
                Set(ref childId, value, nameof(ChildId));
            }
        }

        [ProtoIgnore]
        [IgnoreDataMember]
        public Point Location
        {
            // Rebuilt from X and Y on each read; Point is a struct, so callers get a copy, and
            // changing it does not move the container.
            get
            {
                location.X = X;
                location.Y = Y;

                return location;
            }

            // Writes through X and Y so each raises its own change; no change is raised for
            // Location itself.
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }
    }
}
