// Stand-in for Microsoft's System.Management (the WMI client), which Mono ships without an
// implementation. Placed in a program's folder, Mono loads it in place of its own. It holds only the
// members that TelriLin.Common's WMIConnection, WQLCommand and ServiceUtility call, and answers WQL
// queries on this machine from wmi-data.xml beside it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// WMI status codes; the values are those of WMI, which callers compiled against the real
    /// library hold as constants.
    /// </summary>
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        AccessDenied = unchecked((int)0x80041003),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
        LocalCredentials = unchecked((int)0x80041064),
    }

    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public class ManagementNamedValueCollection
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Add(string name, object value) => _values[name] = value;
    }

    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
        public ManagementNamedValueCollection Context { get; set; }
    }

    public class ConnectionOptions : ManagementOptions
    {
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { set; internal get; }
    }

    public class InvokeMethodOptions : ManagementOptions
    {
    }

    public class EnumerationOptions : ManagementOptions
    {
        public bool ReturnImmediately { get; set; }
    }

    public class ManagementPath
    {
        public string Server { get; set; }
        public string NamespacePath { get; set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    /// <summary>
    /// A connection to one namespace of this machine. Giving it a new path, or changing the
    /// namespace of its path, ends the connection.
    /// </summary>
    public class ManagementScope
    {
        private string _connectedNamespace;

        public ConnectionOptions Options { get; set; } = new ConnectionOptions();
        public ManagementPath Path { get; set; } = new ManagementPath();

        public bool IsConnected =>
            _connectedNamespace != null && string.Equals(_connectedNamespace, Path?.NamespacePath, StringComparison.OrdinalIgnoreCase);

        public void Connect()
        {
            // As WMI does, a local connection refuses explicit credentials.
            if (!string.IsNullOrEmpty(Options?.Username))
                throw new ManagementException(ManagementStatus.LocalCredentials, "User credentials cannot be used for local connections");
            Namespace = WmiData.FindNamespace(Path?.NamespacePath)
                ?? throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            _connectedNamespace = Path.NamespacePath;
        }

        internal XElement Namespace { get; private set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public EnumerationOptions Options { get; set; } = new EnumerationOptions();

        public ManagementObjectCollection Get()
        {
            if (!_scope.IsConnected)
                _scope.Connect();
            return new ManagementObjectCollection(WqlQuery.Parse(_query.QueryString).Run(_scope.Namespace));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : ICollection, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => this;

        public void CopyTo(Array array, int index) => ((ICollection)_objects).CopyTo(array, index);
        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_objects.GetEnumerator());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementObject>.Enumerator _inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner)
            {
                _inner = inner;
            }

            public ManagementBaseObject Current => _inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() => throw new NotSupportedException();
            public void Dispose() => _inner.Dispose();
        }
    }

    /// <summary>
    /// A bag of named properties (names compare without case, as in WMI).
    /// </summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName]
        {
            get => Properties.TryGetValue(propertyName, out var value)
                ? value
                : throw new ManagementException(ManagementStatus.NotFound, "Not found");
            set => Properties[propertyName] = value;
        }

        public void Dispose() { }
    }

    /// <summary>
    /// An instance read from the data file. Its methods change that file.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>Win32_Service start modes: the name ChangeStartMode takes, the value StartMode shows.</summary>
        private static readonly Dictionary<string, string> StartModes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Boot", "Boot" }, { "System", "System" }, { "Automatic", "Auto" }, { "Manual", "Manual" }, { "Disabled", "Disabled" }
        };

        private readonly XElement _source;

        internal ManagementObject(XElement source, IEnumerable<string> selected)
        {
            _source = source;
            foreach (var attribute in source.Attributes().Where(a => selected == null || selected.Contains(a.Name.LocalName, StringComparer.OrdinalIgnoreCase)))
                Properties[attribute.Name.LocalName] = attribute.Value;
        }

        private string ClassName => _source.Parent.Attribute("name").Value;

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            CheckMethod(methodName);
            return new ManagementBaseObject();
        }

        /// <summary>
        /// Win32_Service.ChangeStartMode: writes the new StartMode into the data file; returns
        /// ReturnValue 0, or 21 (invalid parameter) for an unknown mode. StartService and
        /// StopService write State (Running, Stopped); starting a disabled service returns 14.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            CheckMethod(methodName);
            var output = new ManagementBaseObject();
            if (!string.Equals(methodName, "ChangeStartMode", StringComparison.OrdinalIgnoreCase))
            {
                bool start = string.Equals(methodName, "StartService", StringComparison.OrdinalIgnoreCase);
                if (start && (string)_source.Attribute("StartMode") == "Disabled")
                {
                    output["ReturnValue"] = 14u;
                    return output;
                }
                _source.SetAttributeValue("State", start ? "Running" : "Stopped");
                Properties["State"] = start ? "Running" : "Stopped";
                _source.Document.Save(WmiData.FilePath);
                output["ReturnValue"] = 0u;
                return output;
            }
            object mode = null;
            inParameters?.Properties.TryGetValue("StartMode", out mode);
            if (!StartModes.TryGetValue(mode as string ?? "", out var startMode))
            {
                output["ReturnValue"] = 21u;
                return output;
            }
            _source.SetAttributeValue("StartMode", startMode);
            Properties["StartMode"] = startMode;
            _source.Document.Save(WmiData.FilePath);
            output["ReturnValue"] = 0u;
            return output;
        }

        private void CheckMethod(string methodName)
        {
            if (!string.Equals(ClassName, "Win32_Service", StringComparison.OrdinalIgnoreCase)
                || !new[] { "ChangeStartMode", "StartService", "StopService" }.Contains(methodName, StringComparer.OrdinalIgnoreCase))
                throw new ManagementException(ManagementStatus.InvalidMethod, "Invalid method");
        }
    }

    /// <summary>
    /// wmi-data.xml in the program's folder, read anew on each connection.
    /// </summary>
    internal static class WmiData
    {
        internal static string FilePath => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi-data.xml");

        internal static XElement FindNamespace(string name) =>
            XDocument.Load(FilePath).Root.Elements("namespace")
                .FirstOrDefault(n => string.Equals((string)n.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
    }
}
