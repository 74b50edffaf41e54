// Stand-in for the WMI service: finds the provider of a namespace and class and runs WQL
// "select ... from Class [where Prop = value [and ...]]" queries on its instances.
// A WMI class is added with one file: a subclass of WmiClass marked [WmiClass(namespace, class)].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Wmi
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WmiClassAttribute : Attribute
    {
        public WmiClassAttribute(string nameSpace, string className) { Namespace = nameSpace; ClassName = className; }
        public string Namespace { get; }
        public string ClassName { get; }
    }

    public abstract class WmiClass
    {
        /// <summary>The instances, read afresh at each query: property name → value (all properties, null when unset).</summary>
        public abstract IEnumerable<IDictionary<string, object>> Instances();

        /// <summary>Method name → names of its in-parameters, in order.</summary>
        protected virtual IDictionary<string, string[]> Methods => new Dictionary<string, string[]>();

        /// <summary>Runs a method on one instance (its properties); returns the out-parameters, ReturnValue included.</summary>
        protected virtual IDictionary<string, object> Run(IDictionary<string, object> instance, string method, IDictionary<string, object> inParams)
        {
            throw new ManagementException(ManagementStatus.InvalidMethod, method);
        }

        internal string[] InParameters(string method)
        {
            string[] names;
            if (Methods.TryGetValue(method, out names)) return names;
            throw new ManagementException(ManagementStatus.InvalidMethod, method);
        }

        internal IDictionary<string, object> Invoke(IDictionary<string, object> instance, string method, IDictionary<string, object> inParams)
        {
            InParameters(method);
            return Run(instance, method, inParams);
        }

        /// <summary>The stand-ins' state folder: $SECURITY_STUBS_HOME, default ~/.security-stubs.</summary>
        protected static string Home => SecurityStubs.StubsHome.Path;

        /// <summary>The root element's children of $SECURITY_STUBS_HOME/wmi/NAME, or null when the file is absent.</summary>
        protected static XElement[] DataFile(string name)
        {
            string path = Path.Combine(Path.Combine(Home, "wmi"), name);
            return File.Exists(path) ? XDocument.Load(path).Root.Elements().ToArray() : null;
        }

        static readonly Regex Select = new Regex(@"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Condition = new Regex(@"^\s*(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)""|(\S+))\s*$", RegexOptions.Singleline);

        /// <summary>Normalises a namespace path: drops a \\server\ or \ prefix; none means root\cimv2.</summary>
        static string NamespaceOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return @"root\cimv2";
            path = path.Replace('/', '\\');
            if (path.StartsWith(@"\\")) path = path.Substring(path.IndexOf('\\', 2) + 1);
            return path.TrimStart('\\');
        }

        internal static ManagementObjectCollection Query(string nameSpace, string query)
        {
            Match m = Select.Match(query);
            if (!m.Success) throw new ManagementException(ManagementStatus.InvalidQuery, query);
            string ns = NamespaceOf(nameSpace);
            var classes = typeof(WmiClass).Assembly.GetTypes()
                .Select(t => new { Type = t, Attr = (WmiClassAttribute)Attribute.GetCustomAttribute(t, typeof(WmiClassAttribute)) })
                .Where(c => c.Attr != null && string.Equals(c.Attr.Namespace, ns, StringComparison.OrdinalIgnoreCase)).ToList();
            if (classes.Count == 0) throw new ManagementException(ManagementStatus.InvalidNamespace, ns);
            var cls = classes.FirstOrDefault(c => string.Equals(c.Attr.ClassName, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            if (cls == null) throw new ManagementException(ManagementStatus.InvalidClass, m.Groups[1].Value);

            var conditions = new List<Match>();
            if (m.Groups[2].Success)
                foreach (string part in Regex.Split(m.Groups[2].Value, @"\s+and\s+", RegexOptions.IgnoreCase))
                {
                    Match c = Condition.Match(part);
                    if (!c.Success) throw new ManagementException(ManagementStatus.InvalidQuery, query);
                    conditions.Add(c);
                }

            var provider = (WmiClass)Activator.CreateInstance(cls.Type);
            var found = new List<ManagementObject>();
            foreach (IDictionary<string, object> instance in provider.Instances())
            {
                var mo = new ManagementObject(provider, instance);
                if (conditions.All(c => Matches(mo, c))) found.Add(mo);
            }
            return new ManagementObjectCollection(found);
        }

        static bool Matches(ManagementObject mo, Match condition)
        {
            object value = mo[condition.Groups[1].Value];
            if (value == null) return false;
            string literal = condition.Groups[4].Success ? condition.Groups[4].Value
                : Regex.Unescape(condition.Groups[2].Success ? condition.Groups[2].Value : condition.Groups[3].Value);
            return string.Equals(Convert.ToString(value), literal, StringComparison.OrdinalIgnoreCase);
        }
    }
}
