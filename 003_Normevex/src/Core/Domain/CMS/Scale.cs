/*
 * Holds a scale record that points to a ScaleType by id and may override that type's minimum and
 * maximum. Minimum and Maximum fall back to the resolved ScaleType's limits when no override
 * applies. ScaleType is looked up in the Preferences store by TypeId, and ScaleType.Empty takes
 * the place of a null lookup result. Equality and hashing use Id, TypeId and both overrides, while
 * IsEquivalent compares only TypeId. Update and Clone carry over the type id and both overrides.
 */
namespace Normevex.Core.Domain.CMS
{
    using System;

    using Model.Meta;
    using ProtoBuf;
    using System.Runtime.Serialization;

    using Client.Helpers;
    using Extensions;
    using Model;
    using Normevex.Core.Interfaces;

    [ProtoContract]
    public class Scale : Record, IEquatable<Scale>, ITyped
    {
        private Guid typeId = Guid.Empty;
        private float? maximumOverride;
        private float? minimumOverride;

        public static Scale CreateFromScaleType(ScaleType scaleType)
        {
            // A null scaleType gives a bare Scale that gets no new Id and keeps TypeId at
            // Guid.Empty.
            if (scaleType == null)
            {
                return new Scale();
            }

            return new Scale
            {
                Id = Guid.NewGuid(),
                TypeId = scaleType.Id,
                ScaleType = scaleType
            };
        }

        protected override Interfaces.IQueryableRecord GetQuery()
        {
            return new RecordQuery<Scale>(this);
        }

        /// <summary>
        /// The ID of the underlying <see cref="ScaleType"/>
        /// </summary>
        [DataMember]
        [ProtoMember(1)]
        public Guid TypeId
        {
            get { return typeId; }
            set
            {
                // Set returns true only when the id actually changes. ScaleType is resolved from
                // TypeId, so a new id also signals a change for ScaleType.
                if (Set(ref typeId, value))
                {
                    Change(nameof(ScaleType));
                }
            }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public ScaleType ScaleType
        {
            get
            {
                // The Preferences store is queried for the ScaleType whose id is TypeId. A null
                // result becomes ScaleType.Empty, so Minimum and Maximum always have a type to
                // fall back on.
                return Resolve(() => All.AllStores[Interfaces.Stores.Preferences].Single<ScaleType>(TypeId)) ?? ScaleType.Empty;
            }
            set
            {
                Cache(value);
            }
        }

        [DataMember]
        [ProtoMember(2)]
        public float? MaximumOverride
        {
            get { return maximumOverride; }
            set { Set(ref maximumOverride, value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public float Maximum
        {
            get
            {
                // The override applies only when it has a value and the two overrides are not both
                // zero. Max 0 with min 0 falls back to ScaleType.Maximum, while max 0 with min
                // null or min 5 returns 0, because the lifted null != 0 comparison is true.
                return maximumOverride.HasValue &&
                        (maximumOverride != 0D || minimumOverride != 0D) ? maximumOverride.Value : this.ScaleType.Maximum;
            }

            set
            {
                // Negative maxima are rejected with a translated message. Because the setter
                // writes the override field, assigning Maximum turns the ScaleType fallback into
                // an explicit override.
                if(value < 0)
                {
                    throw new Exception("MustBePositiveError".Translate());
                }

                // Set raises MaximumOverride; Maximum is then notified too, since both read the
                // same field.
                if (Set(ref maximumOverride, value, nameof(MaximumOverride)))
                {
                    Notify(nameof(Maximum));
                }
            }
        }

        [DataMember]
        [ProtoMember(3)]
        public float? MinimumOverride
        {
            get { return minimumOverride; }
            set { Set(ref minimumOverride, value); }
        }

        [IgnoreDataMember]
        [ProtoIgnore]
        public float Minimum
        {
            get
            {
                // Unlike Maximum, any minimum override, zero included, takes precedence over the
                // ScaleType value.
                return MinimumOverride ?? this.ScaleType.Minimum;
            }
            set
            {
                if (Set(ref minimumOverride, value, nameof(MinimumOverride)))
                {
                    Notify(nameof(Minimum));
                }
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var scale = obj as Scale;
            return scale != null && Equals(scale);
        }

        public bool Equals(Scale other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Id.Equals(other.Id) &&
                   typeId.Equals(other.typeId) &&
                   maximumOverride.Equals(other.maximumOverride) &&
                   minimumOverride.Equals(other.minimumOverride);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same four fields as Equals with a multiply-by-397-and-xor pattern,
                // so equal scales hash alike. The unchecked block lets the multiplication wrap
                // instead of throwing on overflow.
                int result = Id.GetHashCode();
                result = (result * 397) ^ typeId.GetHashCode();
                result = (result * 397) ^ maximumOverride.GetHashCode();
                result = (result * 397) ^ minimumOverride.GetHashCode();

                return result;
            }
        }

        public bool IsEquivalent(Scale other)
        {
            // Only TypeId is compared, so scales with different Ids or overrides still count as
            // equivalent.
            return other != null && other.TypeId == this.TypeId;
        }

        public bool Update(Scale updatedScale)
        {
            // Returns false without copying anything when updatedScale is this same scale. Any
            // other argument returns true after the copy, even if every field already matched.
            if(this == updatedScale)
            {
                return false;
            }

            this.TypeId = updatedScale.TypeId;
            this.ScaleType = updatedScale.ScaleType;
            // The backing fields of updatedScale are read directly, so its raw overrides are
            // copied rather than the Minimum and Maximum fallbacks.
            this.MaximumOverride = updatedScale.maximumOverride;
            this.MinimumOverride = updatedScale.minimumOverride;

            return true;
        }

        public override T Clone<T>()
        {
            // Backing fields are set directly, so the clone runs no change notification and caches
            // no ScaleType; its ScaleType getter goes through the store lookup. If T is neither
            // Scale nor one of its base types, the as cast yields null.
            return new Scale
            {
                Id = Id,
                typeId = typeId,
                maximumOverride = maximumOverride,
                minimumOverride = minimumOverride
            } as T;
        }
    }
}
