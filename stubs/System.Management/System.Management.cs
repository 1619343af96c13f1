// Stand-in for System.Management (WMI), which mono does not implement: only the types and members
// the project calls. It answers the WQL the code sends from this machine's own data (/proc, /sys,
// /etc/passwd, DriveInfo, NetworkInterface, the process list), honouring simple WHERE clauses
// (=, !=, LIKE 'x%' joined by AND). A class this machine has nothing for answers no rows.
// SetDNSServerSearchOrder is kept in wmi-dns.json in the temp folder, so later queries agree with
// it; this machine's resolver is never changed.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class PropertyData
    {
        public PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly ManagementBaseObject _owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { _owner = owner; }
        public PropertyData this[string name] => new PropertyData(name, _owner[name]);
        public IEnumerator<PropertyData> GetEnumerator() => _owner.Values.Select(p => new PropertyData(p.Key, p.Value)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal string ClassName;

        internal ManagementBaseObject(string className, Dictionary<string, object> values)
        {
            ClassName = className;
            foreach (var pair in values)
                Values[pair.Key] = pair.Value;
        }

        public object this[string propertyName]
        {
            // A property the row lacks reads as null here; System.Management throws a
            // ManagementException instead.
            get => Values.TryGetValue(propertyName, out object value) ? value : null;
            set => Values[propertyName] = value;
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];
        public PropertyDataCollection Properties => new PropertyDataCollection(this);
        public void Dispose() { }
    }

    public class InvokeMethodOptions { }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className, Dictionary<string, object> values) : base(className, values) { }

        /// <summary>Reads the instance a WMI object path names, e.g. Win32_Account.Domain="x",Name="y".</summary>
        public ManagementObject(string path) : base(null, new Dictionary<string, object>())
        {
            // The instance is looked up now and the constructor throws if none matches, whereas
            // the library binds lazily and fails only on first access.
            var match = Regex.Match(path ?? "", @"(\w+)\.(.*)$");
            if (!match.Success)
                throw new ManagementException("Invalid object path");
            ClassName = match.Groups[1].Value;
            var keys = Regex.Matches(match.Groups[2].Value, "(\\w+)=\"?([^\",]*)\"?").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            var row = Machine.Rows(ClassName).FirstOrDefault(r => keys.All(k => string.Equals(Convert.ToString(r.TryGetValue(k.Key, out var v) ? v : null, CultureInfo.InvariantCulture), k.Value, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ManagementException("Not found");
            foreach (var pair in row)
                Values[pair.Key] = pair.Value;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return methodName == "SetDNSServerSearchOrder" && ClassName == "Win32_NetworkAdapterConfiguration"
                ? new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object> { ["DNSServerSearchOrder"] = null })
                : null;
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (GetMethodParameters(methodName) == null)
                throw new ManagementException("Method not found: " + methodName);
            // The options argument is ignored and ReturnValue is always 0.
            Machine.SetDnsServers(Convert.ToInt32(this["Index"]), inParameters["DNSServerSearchOrder"] as string[] ?? new string[0]);
            return new ManagementBaseObject("__PARAMETERS", new Dictionary<string, object> { ["ReturnValue"] = 0u });
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _items;
        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }
        public int Count => _items.Count;
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_items.GetEnumerator());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly IEnumerator<ManagementObject> _inner;
            internal ManagementObjectEnumerator(IEnumerator<ManagementObject> inner) { _inner = inner; }
            public ManagementBaseObject Current => _inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() => _inner.Reset();
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString) : base(queryString) { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }
        /// <summary>
        /// The scope is ignored, so a namespace such as root\SecurityCenter2 is answered from the
        /// same table, unlike the library, which queries the named namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) { _query = queryString; }
        public ManagementObjectSearcher(ObjectQuery query) { _query = query.QueryString; }

        public ManagementObjectCollection Get()
        {
            // The SELECT list is ignored and every property of each row is returned, while WMI
            // returns only the selected ones.
            var match = Regex.Match(_query, @"FROM\s+(\w+)(?:\s+WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            string className = match.Groups[1].Value;
            return new ManagementObjectCollection(Machine.Rows(className)
                .Where(row => Machine.Matches(row, match.Groups[2].Value))
                .Select(row => new ManagementObject(className, row)).ToList());
        }

        public void Dispose() { }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Process start (Win32_ProcessStartTrace) and end (__InstanceDeletionEvent of Win32_Process)
    /// events, found by comparing the process list once a second.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private readonly string _query;
        private Timer _timer;
        private Dictionary<int, Dictionary<string, object>> _known;

        public ManagementEventWatcher(WqlEventQuery query) { _query = query.QueryString; }
        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            _known = Machine.Rows("Win32_Process").ToDictionary(r => (int)r["ProcessId"]);
            _timer = new Timer(_ => Poll(), null, 1000, 1000);
        }

        private void Poll()
        {
            var now = Machine.Rows("Win32_Process").ToDictionary(r => (int)r["ProcessId"]);
            string where = Regex.Match(_query, @"WHERE\s+(.*)$", RegexOptions.IgnoreCase).Groups[1].Value;
            bool deletion = _query.IndexOf("__InstanceDeletionEvent", StringComparison.OrdinalIgnoreCase) >= 0;
            // Only processes present at one poll and absent at the next (or the reverse) are seen,
            // so one that starts and exits within a second raises no event, unlike
            // Win32_ProcessStartTrace, which WMI raises for every start.
            var changed = deletion ? _known.Where(p => !now.ContainsKey(p.Key)) : now.Where(p => !_known.ContainsKey(p.Key));
            foreach (var process in changed.Select(p => p.Value).ToList())
            {
                var row = deletion
                    ? new Dictionary<string, object> { ["TargetInstance"] = new ManagementBaseObject("Win32_Process", process) }
                    : new Dictionary<string, object> { ["ProcessName"] = process["Name"], ["ProcessID"] = process["ProcessId"] };
                if (Machine.Matches(row, where))
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(deletion ? "__InstanceDeletionEvent" : "Win32_ProcessStartTrace", row)));
            }
            _known = now;
        }

        public void Stop() { _timer?.Dispose(); _timer = null; }
        public void Dispose() => Stop();
    }

    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>A DMTF interval, "ddddddddHHMMSS.mmmmmm:000", as a time span.</summary>
        public static TimeSpan ToTimeSpan(string dmtfTimespan)
        {
            return new TimeSpan(int.Parse(dmtfTimespan.Substring(0, 8), CultureInfo.InvariantCulture), int.Parse(dmtfTimespan.Substring(8, 2), CultureInfo.InvariantCulture),
                int.Parse(dmtfTimespan.Substring(10, 2), CultureInfo.InvariantCulture), int.Parse(dmtfTimespan.Substring(12, 2), CultureInfo.InvariantCulture))
                + TimeSpan.FromTicks(long.Parse(dmtfTimespan.Substring(15, 6), CultureInfo.InvariantCulture) * 10);
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            var offset = TimeZoneInfo.Local.GetUtcOffset(date);
            return date.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < TimeSpan.Zero ? "-" : "+") + ((int)Math.Abs(offset.TotalMinutes)).ToString("000");
        }
    }
}
