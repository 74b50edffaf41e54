// Stand-in for the framework's System.Management (WMI client), which Mono does not implement:
// the types and members the parts call. The WMI classes themselves are served by the providers
// in this assembly (WmiClass and its subclasses, one file per class).
using System;
using System.Collections;
using System.Collections.Generic;
using Wmi;

namespace System.Management
{
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
    }

    public class ManagementException : SystemException
    {
        public ManagementException(ManagementStatus errorCode, string what)
            : base(errorCode + " " + what)
        {
            ErrorCode = errorCode;
            HResult = (int)errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public class ManagementNamedValueCollection
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Add(string name, object value) => values.Add(name, value);
    }

    public abstract class ManagementOptions
    {
        public ManagementNamedValueCollection Context { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions : ManagementOptions { }
    public class InvokeMethodOptions : ManagementOptions { }
    public class ObjectGetOptions : ManagementOptions { }

    public class ManagementScope
    {
        public ManagementScope(string path) { Path = path; }
        internal string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string query) : base(query) { }
    }

    /// <summary>A property bag: an instance, or a method's in- or out-parameters.</summary>
    public class ManagementBaseObject : IDisposable
    {
        internal readonly IDictionary<string, object> Values;

        internal ManagementBaseObject(IDictionary<string, object> values)
        {
            Values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set
            {
                if (!Values.ContainsKey(propertyName)) throw new ManagementException(ManagementStatus.NotFound, propertyName);
                Values[propertyName] = value;
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!Values.TryGetValue(propertyName, out value)) throw new ManagementException(ManagementStatus.NotFound, propertyName);
            return value;
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal readonly WmiClass Provider;

        internal ManagementObject(WmiClass provider, IDictionary<string, object> values) : base(values)
        {
            Provider = provider;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            var values = new Dictionary<string, object>();
            foreach (string name in Provider.InParameters(methodName)) values[name] = null;
            return new ManagementBaseObject(values);
        }

        /// <summary>The array holds the in-parameters in order; returns the method's ReturnValue.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            ManagementBaseObject inParams = GetMethodParameters(methodName);
            string[] names = Provider.InParameters(methodName);
            for (int i = 0; args != null && i < args.Length && i < names.Length; i++) inParams[names[i]] = args[i];
            return InvokeMethod(methodName, inParams, null)["ReturnValue"];
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var inValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in Provider.InParameters(methodName))
                inValues[name] = inParameters != null && inParameters.Values.ContainsKey(name) ? inParameters.Values[name] : null;
            return new ManagementBaseObject(Provider.Invoke(Values, methodName, inValues));
        }
    }

    public class ManagementClass : ManagementObject
    {
        readonly string nameSpace, className;

        /// <summary>path: [\\server\]namespace:class, or a class of root\cimv2.</summary>
        public ManagementClass(string path) : base(null, new Dictionary<string, object>())
        {
            int colon = path.LastIndexOf(':');
            nameSpace = colon < 0 ? null : path.Substring(0, colon);
            className = path.Substring(colon + 1);
        }

        public ManagementClass(string scope, string path, ObjectGetOptions options) : base(null, new Dictionary<string, object>())
        {
            nameSpace = scope;
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return WmiClass.Query(nameSpace, "select * from " + className);
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string nameSpace, query;

        public ManagementObjectSearcher(string queryString) : this((string)null, queryString) { }
        public ManagementObjectSearcher(string scope, string queryString) { nameSpace = scope; query = queryString; }
        public ManagementObjectSearcher(ObjectQuery query) : this((string)null, query.QueryString) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : this(scope, query) { }

        public ManagementObjectCollection Get() => WmiClass.Query(nameSpace, query);
    }

    public class ManagementObjectCollection : ICollection, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public int Count => items.Count;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }
}
