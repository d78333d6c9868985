// Stand-in for the PI AF SDK event frame namespace (OSIsoft.AF.EventFrame): event frames kept in
// the in-memory database and found by time. Only the members this project calls.
// Written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Time;

namespace OSIsoft.AF.EventFrame
{
    public enum AFEventFrameSearchMode
    {
        None = 0,
        BackwardFromStartTime = 1,
        ForwardFromStartTime = 2,
        BackwardFromEndTime = 3,
        ForwardFromEndTime = 4,
        BackwardInProgress = 5,
        ForwardInProgress = 6,
    }

    public enum AFSearchMode
    {
        None = 0,
        Overlapped = 1,
        Inclusive = 2,
        EntirelyInRange = 3,
        StartInclusive = 4,
        EndInclusive = 5,
        InProgress = 6,
    }

    /// <summary>An event with a start and (once closed) an end time.</summary>
    public class AFEventFrame : AFBaseElement
    {
        private AFElement primary;

        public AFEventFrame(AFDatabase database, string name, AFElementTemplate template)
            : base(name)
        {
            Database = database ?? throw new ArgumentNullException(nameof(database));
            EventFrames = new ChildFrameList(this);
            ReferencedElements = new AFElementList(this);
            IsNew = true;
            lock (InMemoryServer.Lock)
            {
                database.AllEventFrames.Add(this);
                Template = template;
            }
        }

        public AFTime StartTime { get; set; }

        public AFTime EndTime { get; set; }

        public TimeSpan Duration => EndTime.IsEmpty ? AFTime.Now - StartTime : EndTime - StartTime;

        public AFEventFrame Parent { get; internal set; }

        /// <summary>The frames this one is a child of.</summary>
        public IList<AFEventFrame> Parents => Parent == null ? new List<AFEventFrame>() : new List<AFEventFrame> { Parent };

        public IList<AFEventFrame> EventFrames { get; }

        public AFElementList ReferencedElements { get; }

        public AFElement PrimaryReferencedElement
        {
            get { return primary; }
            set
            {
                lock (InMemoryServer.Lock)
                {
                    if (primary != null)
                    {
                        ReferencedElements.Remove(primary);
                    }

                    primary = value;
                    if (value != null && !ReferencedElements.Contains(value))
                    {
                        ReferencedElements.Insert(0, value);
                    }

                    IsDirty = true;
                }
            }
        }

        public bool IsInProgress => EndTime.IsEmpty || EndTime >= AFTime.MaxValue;

        internal override AFObject PathParent => (AFObject)Parent ?? Database;

        public void SetStartTime(object time)
        {
            StartTime = new AFTime(time);
            IsDirty = true;
        }

        public void SetEndTime(object time)
        {
            EndTime = new AFTime(time);
            IsDirty = true;
        }

        public override void Delete()
        {
            lock (InMemoryServer.Lock)
            {
                Database?.AllEventFrames.Remove(this);
                base.Delete();
            }
        }

        /// <summary>
        /// Frames found from a time: backward from it, newest start first (BackwardFromStartTime),
        /// or forward from it, oldest start first.
        /// </summary>
        public static AFNamedCollectionList<AFEventFrame> FindEventFrames(AFDatabase database, AFElement searchRoot, AFTime startTime, int startIndex, int maxCount, AFEventFrameSearchMode searchMode, string nameFilter, string referencedElementNameFilter, AFCategory eventFrameCategory, AFElementTemplate eventFrameTemplate, bool searchFullHierarchy)
        {
            lock (InMemoryServer.Lock)
            {
                IEnumerable<AFEventFrame> frames = Filter(database, searchRoot, nameFilter, referencedElementNameFilter, eventFrameCategory, eventFrameTemplate);
                switch (searchMode)
                {
                    case AFEventFrameSearchMode.BackwardFromStartTime:
                        frames = frames.Where(f => f.StartTime <= startTime).OrderByDescending(f => f.StartTime);
                        break;
                    case AFEventFrameSearchMode.BackwardFromEndTime:
                        frames = frames.Where(f => !f.EndTime.IsEmpty && f.EndTime <= startTime).OrderByDescending(f => f.EndTime);
                        break;
                    case AFEventFrameSearchMode.ForwardFromEndTime:
                        frames = frames.Where(f => f.EndTime.IsEmpty || f.EndTime >= startTime).OrderBy(f => f.EndTime);
                        break;
                    case AFEventFrameSearchMode.BackwardInProgress:
                        frames = frames.Where(f => f.IsInProgress && f.StartTime <= startTime).OrderByDescending(f => f.StartTime);
                        break;
                    case AFEventFrameSearchMode.ForwardInProgress:
                        frames = frames.Where(f => f.IsInProgress && f.StartTime >= startTime).OrderBy(f => f.StartTime);
                        break;
                    default:
                        frames = frames.Where(f => f.StartTime >= startTime).OrderBy(f => f.StartTime);
                        break;
                }

                frames = frames.Skip(Math.Max(0, startIndex));
                if (maxCount > 0)
                {
                    frames = frames.Take(maxCount);
                }

                return new AFNamedCollectionList<AFEventFrame>(frames.ToList());
            }
        }

        /// <summary>Frames relating to a time range as the search mode says, sorted as asked.</summary>
        public static AFNamedCollectionList<AFEventFrame> FindEventFrames(AFDatabase database, AFElement searchRoot, AFSearchMode searchMode, AFTime startTime, AFTime endTime, string nameFilter, string referencedElementNameFilter, AFCategory eventFrameCategory, AFElementTemplate eventFrameTemplate, AFElementTemplate referencedElementTemplate, bool searchFullHierarchy, AFSortField sortField, AFSortOrder sortOrder, int startIndex, int maxCount)
        {
            lock (InMemoryServer.Lock)
            {
                var frames = Filter(database, searchRoot, nameFilter, referencedElementNameFilter, eventFrameCategory, eventFrameTemplate)
                    .Where(f => referencedElementTemplate == null || f.ReferencedElements.Any(e => e.Template == referencedElementTemplate))
                    .Where(f =>
                    {
                        var end = f.EndTime.IsEmpty ? AFTime.MaxValue : f.EndTime;
                        switch (searchMode)
                        {
                            case AFSearchMode.StartInclusive:
                                return f.StartTime >= startTime && f.StartTime <= endTime;
                            case AFSearchMode.EndInclusive:
                                return end >= startTime && end <= endTime;
                            case AFSearchMode.Inclusive:
                            case AFSearchMode.EntirelyInRange:
                                return f.StartTime >= startTime && end <= endTime;
                            case AFSearchMode.InProgress:
                                return f.IsInProgress && f.StartTime <= endTime;
                            default:
                                return f.StartTime <= endTime && end >= startTime;
                        }
                    });
                var sorted = Finder.Sort(frames, sortField, sortOrder, 0).Skip(Math.Max(0, startIndex));
                if (maxCount > 0)
                {
                    sorted = sorted.Take(maxCount);
                }

                return new AFNamedCollectionList<AFEventFrame>(sorted.ToList());
            }
        }

        private static IEnumerable<AFEventFrame> Filter(AFDatabase database, AFElement searchRoot, string nameFilter, string referencedElementNameFilter, AFCategory category, AFElementTemplate template)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }

            return database.EventFrames.Where(f =>
                InMemoryServer.Like(f.Name, nameFilter)
                && (searchRoot == null || f.ReferencedElements.Contains(searchRoot))
                && (string.IsNullOrEmpty(referencedElementNameFilter) || f.ReferencedElements.Any(e => InMemoryServer.Like(e.Name, referencedElementNameFilter)))
                && (category == null || f.Categories.Contains(category.Name))
                && (template == null || (f.Template != null && f.Template.DerivesFrom(template))));
        }

        /// <summary>Everything is in memory already: nothing to load.</summary>
        public static void LoadEventFrames(IList<AFEventFrame> eventFrames)
        {
        }
    }

    /// <summary>The child frames of an event frame: a frame added here has the owner as its Parent.</summary>
    public class ChildFrameList : System.Collections.ObjectModel.Collection<AFEventFrame>
    {
        private readonly AFEventFrame owner;

        internal ChildFrameList(AFEventFrame owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, AFEventFrame item)
        {
            base.InsertItem(index, item);
            item.Parent = owner;
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }
    }

    /// <summary>The elements an event frame refers to.</summary>
    public class AFElementList : List<AFElement>
    {
        private readonly AFEventFrame owner;

        internal AFElementList(AFEventFrame owner)
        {
            this.owner = owner;
        }
    }
}
