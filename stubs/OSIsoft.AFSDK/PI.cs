// Stand-in for the PI AF SDK PI namespace (OSIsoft.AF.PI): PI servers, PI points with their
// attributes and archives, point queries, the PI data pipe and PI exceptions.
// Only the members this project calls. Written from its callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using OSIsoft.AF.Asset;
using OSIsoft.AF.Data;
using OSIsoft.AF.Search;
using OSIsoft.AF.Time;
using OSIsoft.AF.UnitsOfMeasure;

namespace OSIsoft.AF.PI
{
    public enum PIServerFeature
    {
        DeleteRange = 1,
        UpdateValuesIdentity = 2,
        SourceTag = 3,
        PIPointTableProperties = 4,
        QueryByInstrumentTag = 5,
        Future = 6,
    }

    public enum PIAuthenticationOption
    {
        Default = 0,
        WindowsAuthentication = 1,
        PIUserAuthentication = 2,
    }

    /// <summary>Connection details of a PI server.</summary>
    public class PIConnectionInfo
    {
        internal PIConnectionInfo(string host)
        {
            Host = host;
        }

        public string Host { get; }

        public int Port => 5450;

        public bool IsConnected { get; internal set; }

        public TimeSpan ConnectionTimeOut { get; set; } = TimeSpan.FromSeconds(10);

        public TimeSpan OperationTimeOut { get; set; } = TimeSpan.FromSeconds(60);
    }

    /// <summary>An identity the current user holds on a PI server.</summary>
    public class PIIdentity
    {
        internal PIIdentity(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    /// <summary>A database security table entry, such as PIPOINT or PIUSER.</summary>
    public class PIDatabaseSecurity
    {
        internal PIDatabaseSecurity(string name, string securityString)
        {
            Name = name;
            SecurityString = securityString;
        }

        public string Name { get; }

        public string SecurityString { get; set; }

        /// <summary>Reads "identity: A(r,w) | other: A(r)" into rights by identity.</summary>
        public static IDictionary<string, AFSecurityRights> GetSecurityRights(string securityString)
        {
            var result = new Dictionary<string, AFSecurityRights>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in (securityString ?? string.Empty).Split('|'))
            {
                var colon = entry.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }

                var identity = entry.Substring(0, colon).Trim();
                var access = entry.Substring(colon + 1).Trim();
                var open = access.IndexOf('(');
                var close = access.IndexOf(')');
                var rights = AFSecurityRights.None;
                if (open >= 0 && close > open)
                {
                    foreach (var flag in access.Substring(open + 1, close - open - 1).Split(','))
                    {
                        switch (flag.Trim().ToLowerInvariant())
                        {
                            case "r": rights |= AFSecurityRights.Read; break;
                            case "w": rights |= AFSecurityRights.Write; break;
                        }
                    }
                }

                if (identity.Length > 0)
                {
                    result[identity] = rights;
                }
            }

            return result;
        }
    }

    /// <summary>One in-memory PI data archive server.</summary>
    public class PIServer : AFObject
    {
        internal const string DefaultSecurity = "piadmins: A(r,w) | PIWorld: A(r,w)";

        private readonly Dictionary<string, PIPoint> points = new Dictionary<string, PIPoint>(StringComparer.OrdinalIgnoreCase);

        internal PIServer(string name)
            : base(name)
        {
            ConnectionInfo = new PIConnectionInfo(name);
            DatabaseSecurities = new List<PIDatabaseSecurity>
            {
                new PIDatabaseSecurity("PIPOINT", DefaultSecurity),
                new PIDatabaseSecurity("PIUSER", DefaultSecurity),
                new PIDatabaseSecurity("PIARCADMIN", DefaultSecurity),
            };
        }

        internal override PISystem GetSystem() => null;

        public override AFDatabase Database => null;

        internal override AFObject PathParent => null;

        internal IEnumerable<PIPoint> Points
        {
            get
            {
                lock (InMemoryServer.Lock)
                {
                    return points.Values.ToList();
                }
            }
        }

        public PIConnectionInfo ConnectionInfo { get; }

        public IList<PIDatabaseSecurity> DatabaseSecurities { get; }

        public IList<PIIdentity> CurrentUserIdentities => new List<PIIdentity>
        {
            new PIIdentity("PIWorld"),
            new PIIdentity("piadmins"),
            new PIIdentity(CurrentUserName),
        };

        public string CurrentUserName => Environment.UserDomainName + "\\" + Environment.UserName;

        public string CurrentUserIdentityString => string.Join(" | ", CurrentUserIdentities.Select(i => i.Name));

        public string ServerVersion => "3.4.430.460";

        public bool IsConnected => ConnectionInfo.IsConnected;

        public void Connect()
        {
            ConnectionInfo.IsConnected = true;
        }

        public void Connect(bool autoPrompt)
        {
            Connect();
        }

        public void Connect(System.Net.NetworkCredential credential)
        {
            Connect();
        }

        public void ConnectWithPrompt()
        {
            Connect();
        }

        public void Disconnect()
        {
            ConnectionInfo.IsConnected = false;
        }

        public bool Supports(PIServerFeature feature)
        {
            return true;
        }

        public static PIServer FindPIServer(string name)
        {
            return string.IsNullOrEmpty(name) ? null : InMemoryServer.GetServer(name);
        }

        public static PIServer FindPIServer(PISystem system, string name)
        {
            return FindPIServer(name);
        }

        internal PIPoint Find(string name)
        {
            lock (InMemoryServer.Lock)
            {
                return points.TryGetValue(name ?? string.Empty, out var point) ? point : null;
            }
        }

        internal PIPoint CreatePIPoint(string name, IDictionary<string, object> attributes)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A PI point needs a name.", nameof(name));
            }

            lock (InMemoryServer.Lock)
            {
                if (points.ContainsKey(name))
                {
                    throw new PIException(this, "Tag already exists in Table: " + name, -10550);
                }

                var point = new PIPoint(this, name);
                if (attributes != null)
                {
                    foreach (var pair in attributes)
                    {
                        point.SetAttribute(pair.Key, pair.Value);
                    }

                    point.SaveAttributes();
                }

                points[name] = point;
                return point;
            }
        }

        public AFListResults<string, PIPoint> CreatePIPoints(IDictionary<string, IDictionary<string, object>> pointDefinitions)
        {
            var result = new AFListResults<string, PIPoint>();
            foreach (var pair in pointDefinitions)
            {
                try
                {
                    result.Results.Add(CreatePIPoint(pair.Key, pair.Value));
                }
                catch (Exception exception)
                {
                    result.Errors[pair.Key] = exception;
                }
            }

            return result;
        }

        /// <summary>Each value goes to its PIPoint (or its attribute's point).</summary>
        public AFErrors<AFValue> UpdateValues(IList<AFValue> values, AFUpdateOption updateOption)
        {
            return DataAccess.Write(v => (v.PIPoint ?? v.Attribute?.PIPoint)?.Store, values, updateOption);
        }

        public override void Refresh()
        {
        }
    }

    /// <summary>The PI servers known to this process.</summary>
    public class PIServers : IEnumerable<PIServer>
    {
        public PIServers()
        {
        }

        public static PIServers GetPIServers() => new PIServers();

        public static IEnumerable<PIAuthenticationOption> AuthenticationOptions => new[] { PIAuthenticationOption.WindowsAuthentication, PIAuthenticationOption.PIUserAuthentication };

        public static PIServers GetPIServers(PISystem system) => new PIServers();

        public PIServer DefaultPIServer
        {
            get { return InMemoryServer.GetServer(InMemoryServer.DefaultName); }
            set { }
        }

        public PIServer this[string name] => PIServer.FindPIServer(name);

        public int Count
        {
            get
            {
                EnsureDefault();
                lock (InMemoryServer.Lock)
                {
                    return InMemoryServer.Servers.Count;
                }
            }
        }

        public void Add(PIServer server)
        {
            if (server == null)
            {
                return;
            }

            lock (InMemoryServer.Lock)
            {
                InMemoryServer.Servers[server.Name] = server;
            }
        }

        public void Refresh()
        {
        }

        private static void EnsureDefault() => InMemoryServer.GetServer(InMemoryServer.DefaultName);

        public IEnumerator<PIServer> GetEnumerator()
        {
            EnsureDefault();
            lock (InMemoryServer.Lock)
            {
                return InMemoryServer.Servers.Values.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One condition on a point attribute, for example pointsource = SETPOINT; '*' and '?' are wildcards.</summary>
    public class PIPointQuery
    {
        public PIPointQuery(string attributeName, AFSearchOperator op, object value)
        {
            AttributeName = attributeName;
            Operator = op;
            AttributeValue = value;
        }

        public string AttributeName { get; set; }

        public AFSearchOperator Operator { get; set; }

        public object AttributeValue { get; set; }

        internal bool Matches(PIPoint point)
        {
            var actual = string.Equals(AttributeName, "tag", StringComparison.OrdinalIgnoreCase) || string.Equals(AttributeName, "name", StringComparison.OrdinalIgnoreCase)
                ? point.Name
                : point.GetAttribute(AttributeName);
            var wanted = Convert.ToString(AttributeValue, CultureInfo.InvariantCulture) ?? string.Empty;
            var text = Convert.ToString(actual, CultureInfo.InvariantCulture) ?? string.Empty;
            double a, b;
            var numeric = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out b);
            var compare = numeric
                ? a.CompareTo(double.Parse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture))
                : string.Compare(text, wanted, StringComparison.OrdinalIgnoreCase);
            switch (Operator)
            {
                case AFSearchOperator.NotEqual:
                    return !InMemoryServer.Like(text, wanted);
                case AFSearchOperator.LessThan:
                    return compare < 0;
                case AFSearchOperator.LessThanOrEqual:
                    return compare <= 0;
                case AFSearchOperator.GreaterThan:
                    return compare > 0;
                case AFSearchOperator.GreaterThanOrEqual:
                    return compare >= 0;
                case AFSearchOperator.In:
                    return wanted.Split(';').Any(w => InMemoryServer.Like(text, w.Trim()));
                default:
                    return InMemoryServer.Like(text, wanted);
            }
        }
    }

    /// <summary>A PI point: its attributes (pointtype, step, engunits...) and its archive of values.</summary>
    public class PIPoint : IEquatable<PIPoint>
    {
        /// <summary>Saved attributes.</summary>
        private readonly Dictionary<string, object> attributes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Attributes set but not yet saved.</summary>
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal PIPoint(PIServer server, string name)
        {
            Server = server;
            Name = name;
            ID = server.Points.Count() + 1;
            attributes["tag"] = name;
            attributes["pointtype"] = "float32";
            attributes["pointsource"] = "L";
            attributes["step"] = 0;
            attributes["compressing"] = 1;
            attributes["archiving"] = 1;
            attributes["compdev"] = 0;
            attributes["excdev"] = 0;
            attributes["compmax"] = 28800;
            attributes["excmax"] = 600;
            attributes["excmin"] = 0;
            attributes["zero"] = 0;
            attributes["span"] = 100;
            attributes["engunits"] = string.Empty;
            attributes["descriptor"] = string.Empty;
            attributes["instrumenttag"] = string.Empty;
            attributes["ptsecurity"] = PIServer.DefaultSecurity;
            attributes["datasecurity"] = PIServer.DefaultSecurity;
            attributes["creationdate"] = DateTime.UtcNow;
        }

        public string Name { get; private set; }

        public int ID { get; }

        public PIServer Server { get; }

        internal ValueStore Store { get; } = new ValueStore();

        public bool Step
        {
            get
            {
                var step = GetAttribute("step");
                return step is bool b ? b : Convert.ToString(step, CultureInfo.InvariantCulture) == "1";
            }
        }

        /// <summary>Every attribute is in memory already: nothing to load.</summary>
        public void LoadAttributes(params string[] names)
        {
        }

        public bool IsAttributeLoaded(string name)
        {
            return GetAttribute(name) != null;
        }

        /// <summary>The attribute's value (unsaved changes first), or null when it has none.</summary>
        public object GetAttribute(string name)
        {
            lock (InMemoryServer.Lock)
            {
                if (name == null)
                {
                    return null;
                }

                if (pending.TryGetValue(name, out var value) || attributes.TryGetValue(name, out value))
                {
                    return value;
                }

                return null;
            }
        }

        public IDictionary<string, object> GetAttributes(params string[] names)
        {
            return GetAttributes((IEnumerable<string>)names);
        }

        public IDictionary<string, object> GetAttributes(IEnumerable<string> names)
        {
            lock (InMemoryServer.Lock)
            {
                var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                var wanted = names == null || !names.Any() ? attributes.Keys.ToList() : names.ToList();
                foreach (var name in wanted)
                {
                    var value = GetAttribute(name);
                    if (value != null)
                    {
                        result[name] = value;
                    }
                }

                return result;
            }
        }

        public void SetAttribute(string name, object value)
        {
            lock (InMemoryServer.Lock)
            {
                pending[name] = value;
            }
        }

        /// <summary>Saves the named pending attributes (all of them when none are named).</summary>
        public AFErrors<string> SaveAttributes(params string[] names)
        {
            lock (InMemoryServer.Lock)
            {
                var keys = names == null || names.Length == 0 ? pending.Keys.ToList() : names.Where(n => pending.ContainsKey(n)).ToList();
                foreach (var key in keys)
                {
                    attributes[key] = pending[key];
                    pending.Remove(key);
                }

                Store.Step = Step;
                return null;
            }
        }

        public static PIPoint FindPIPoint(PIServer server, string name)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            var point = server.Find(name);
            if (point == null)
            {
                throw new PIPointInvalidException(name);
            }

            return point;
        }

        public static bool TryFindPIPoint(PIServer server, string name, out PIPoint point)
        {
            point = server?.Find(name);
            return point != null;
        }

        public static IEnumerable<PIPoint> FindPIPoints(PIServer server, string nameFilter, string sourceFilter)
        {
            return FindPIPoints(server, nameFilter, sourceFilter, null);
        }

        public static IEnumerable<PIPoint> FindPIPoints(PIServer server, string nameFilter, string sourceFilter, IEnumerable<string> attributeNames)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            return server.Points
                .Where(p => InMemoryServer.Like(p.Name, nameFilter)
                    && (string.IsNullOrEmpty(sourceFilter) || InMemoryServer.Like(Convert.ToString(p.GetAttribute("pointsource"), CultureInfo.InvariantCulture), sourceFilter)))
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Points meeting every condition.</summary>
        public static IEnumerable<PIPoint> FindPIPoints(PIServer server, IEnumerable<PIPointQuery> queries, IEnumerable<string> attributeNames)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            var all = queries?.ToList() ?? new List<PIPointQuery>();
            return server.Points.Where(p => all.All(q => q.Matches(p))).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Points meeting every condition of any one of the lists.</summary>
        public static IEnumerable<PIPoint> FindPIPoints(PIServer server, IEnumerable<IEnumerable<PIPointQuery>> queries, IEnumerable<string> attributeNames)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            var lists = queries?.Select(q => q.ToList()).ToList() ?? new List<List<PIPointQuery>>();
            return server.Points.Where(p => lists.Any(l => l.All(q => q.Matches(p)))).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private AFValues Tag(IEnumerable<AFValue> values) => DataAccess.Tag(values, null, this);

        private AFValue Tag(AFValue value) => DataAccess.Tag(value, null, this);

        /// <summary>The newest value, or "No Data" when nothing was written.</summary>
        public AFValue CurrentValue()
        {
            return Tag(Store.Snapshot() ?? AFValue.NoData(AFTime.Now));
        }

        public AFValue RecordedValue(AFTime time, AFRetrievalMode mode)
        {
            return Tag(Store.Recorded(time, mode) ?? AFValue.NoData(time));
        }

        public AFValues RecordedValues(AFTimeRange timeRange, AFBoundaryType boundaryType, string filterExpression, bool includeFilteredValues, int maxCount = 0)
        {
            return Tag(Store.Recorded(timeRange, boundaryType, filterExpression, maxCount));
        }

        public AFValues RecordedValuesByCount(AFTime startTime, int count, bool forward, AFBoundaryType boundaryType, string filterExpression, bool includeFilteredValues)
        {
            return Tag(Store.RecordedByCount(startTime, count, forward, boundaryType, filterExpression));
        }

        public AFValue InterpolatedValue(AFTime time)
        {
            return Tag(Store.Interpolate(time));
        }

        public AFValues InterpolatedValues(AFTimeRange timeRange, AFTimeSpan interval, string filterExpression, bool includeFilteredValues)
        {
            return Tag(Store.Interpolated(timeRange, interval, filterExpression));
        }

        public AFValues PlotValues(AFTimeRange timeRange, int intervals)
        {
            return Tag(Store.Plot(timeRange, intervals));
        }

        public IDictionary<AFSummaryTypes, AFValue> Summary(AFTimeRange timeRange, AFSummaryTypes summaryType, AFCalculationBasis calculationBasis, AFTimestampCalculation timeType)
        {
            return Store.Summary(timeRange, summaryType, calculationBasis, timeType, null).ToDictionary(p => p.Key, p => Tag(p.Value));
        }

        public IDictionary<AFSummaryTypes, AFValues> FilteredSummaries(AFTimeRange timeRange, AFTimeSpan summaryDuration, string filterExpression, AFSummaryTypes summaryType, AFCalculationBasis calcBasis, AFSampleType sampleType, AFTimeSpan sampleInterval, AFTimestampCalculation timeType)
        {
            return Store.Summaries(timeRange, summaryDuration, summaryType, calcBasis, timeType, filterExpression).ToDictionary(p => p.Key, p => Tag(p.Value));
        }

        public void UpdateValue(AFValue value, AFUpdateOption option)
        {
            Store.Write(value, option);
        }

        public AFErrors<AFValue> UpdateValues(IList<AFValue> values, AFUpdateOption option)
        {
            return DataAccess.Write(v => Store, values, option);
        }

        /// <summary>Deletes what the range holds, then writes the new values.</summary>
        public AFErrors<AFValue> ReplaceValues(AFTimeRange timeRange, IList<AFValue> values)
        {
            lock (InMemoryServer.Lock)
            {
                Store.RemoveRange(timeRange.StartTime, timeRange.EndTime);
                return DataAccess.Write(v => Store, values, AFUpdateOption.Insert);
            }
        }

        public bool Equals(PIPoint other) => ReferenceEquals(this, other);

        public override string ToString() => Name;
    }

    /// <summary>A data pipe over PI points: snapshot (newest values) or archive (every value).</summary>
    public class PIDataPipe : DataPipeBase<PIPoint>
    {
        public PIDataPipe(AFDataPipeType pipeType)
            : base(pipeType)
        {
        }

        internal override ValueStore StoreOf(PIPoint key) => key.Store;

        internal override AFValue Tag(PIPoint key, AFValue value) => DataAccess.Tag(value, null, key);

        public AFListResults<PIPoint, PIPoint> AddSignups(IList<PIPoint> points) => AddKeys(points);

        public AFListResults<PIPoint, PIPoint> RemoveSignups(IList<PIPoint> points) => RemoveKeys(points);

        public IList<PIPoint> ListSignUpsByServer(PIServer server)
        {
            return SignedUp.Where(p => p.Server == server).ToList();
        }

        public AFListResults<PIPoint, AFDataPipeEvent> GetUpdateEvents(int maxEventCountPerServer)
        {
            var result = new AFListResults<PIPoint, AFDataPipeEvent>();
            foreach (var e in Dequeue(maxEventCountPerServer))
            {
                result.Results.Add(e);
            }

            return result;
        }
    }

    /// <summary>An error reported by a PI server, with its status code.</summary>
    [Serializable]
    public class PIException : Exception
    {
        public PIException()
        {
        }

        public PIException(string message)
            : base(message)
        {
        }

        public PIException(PIServer server, string message, int statusCode)
            : this(server, message, statusCode, null)
        {
        }

        public PIException(PIServer server, string message, int statusCode, Exception innerException)
            : base(message, innerException)
        {
            Server = server;
            StatusCode = statusCode;
        }

        protected PIException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public PIServer Server { get; }

        public int StatusCode { get; }
    }

    /// <summary>The server could not be reached.</summary>
    [Serializable]
    public class PIConnectionException : PIException
    {
        public PIConnectionException(PIServer server, string message, int statusCode, Exception innerException)
            : base(server, message, statusCode, innerException)
        {
        }

        protected PIConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>The named point does not exist.</summary>
    [Serializable]
    public class PIPointInvalidException : PIException
    {
        public PIPointInvalidException(string pointName)
            : base(null, "PI Point not found '" + pointName + "'.", -12010, null)
        {
        }

        protected PIPointInvalidException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
