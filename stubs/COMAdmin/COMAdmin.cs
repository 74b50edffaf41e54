// Stand-in for the COM+ admin catalog (COMAdmin: COMAdminCatalog, COMAdminCatalogCollection,
// COMAdminCatalogObject). The catalog is kept in $SECURITY_STUBS_HOME/COMAdmin/catalog.xml:
// applications, roles, users in roles, components with their interfaces and methods (read from
// the COM-visible classes of the managed DLL given to InstallComponent/InstallEventClass),
// subscriptions, publisher/subscriber properties and the services created for applications.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace COMAdmin
{
    public interface ICOMAdminCatalog
    {
        object GetCollection(string bstrCollName);
        void InstallComponent(string bstrApplIdOrName, string bstrDLL, string bstrTLB, string bstrPSDLL);
        void InstallEventClass(string bstrApplIdOrName, string bstrDLL, string bstrTLB, string bstrPSDLL);
        void CreateServiceForApplication(string bstrApplicationIDOrName, string bstrServiceName,
            string bstrStartType, string bstrErrorControl, string bstrDependencies, string bstrRunAs,
            string bstrPassword, bool bDesktopOk);
    }

    [ComImport, Guid("DD662187-DFC2-11D1-A2CF-00805FC79235"), CoClass(typeof(COMAdminCatalogClass))]
    public interface COMAdminCatalog : ICOMAdminCatalog
    {
    }

    public class COMAdminCatalogClass : COMAdminCatalog
    {
        public object GetCollection(string bstrCollName)
        {
            return COMAdminCatalogCollection.Open("", bstrCollName, "");
        }

        public void InstallComponent(string bstrApplIdOrName, string bstrDLL, string bstrTLB, string bstrPSDLL)
        {
            Install(bstrApplIdOrName, bstrDLL, false);
        }

        public void InstallEventClass(string bstrApplIdOrName, string bstrDLL, string bstrTLB, string bstrPSDLL)
        {
            Install(bstrApplIdOrName, bstrDLL, true);
        }

        public void CreateServiceForApplication(string bstrApplicationIDOrName, string bstrServiceName,
            string bstrStartType, string bstrErrorControl, string bstrDependencies, string bstrRunAs,
            string bstrPassword, bool bDesktopOk)
        {
            XDocument doc = Store.Load();
            string appKey = FindApplication(doc, bstrApplicationIDOrName);
            doc.Root.Elements("Service").Where(s => (string)s.Attribute("Application") == appKey).Remove();
            doc.Root.Add(new XElement("Service", new XAttribute("Application", appKey),
                new XAttribute("Name", bstrServiceName), new XAttribute("StartType", bstrStartType),
                new XAttribute("ErrorControl", bstrErrorControl), new XAttribute("Dependencies", bstrDependencies),
                new XAttribute("RunAs", bstrRunAs), new XAttribute("DesktopOk", bDesktopOk)));
            Store.Save(doc);
        }

        static string FindApplication(XDocument doc, string idOrName)
        {
            XElement app = Store.Objects(doc, "Applications", "").FirstOrDefault(o =>
                (string)o.Attribute("Key") == idOrName || Store.Property(o, "Name") == idOrName);
            if (app == null)
                throw new COMException("COM+ application not found: " + idOrName);
            return (string)app.Attribute("Key");
        }

        // Registers every public COM-visible class of the managed DLL as a component of the
        // application, with its COM-visible interfaces and their methods.
        static void Install(string appIdOrName, string dll, bool eventClass)
        {
            XDocument doc = Store.Load();
            string appKey = FindApplication(doc, appIdOrName);
            string path = Path.GetFullPath(dll.Replace('\\', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                throw new FileNotFoundException("DLL not found: " + dll, path);
            Type[] classes = Assembly.LoadFrom(path).GetExportedTypes()
                .Where(t => t.IsClass && !t.IsAbstract && IsComVisible(t)).ToArray();
            if (classes.Length == 0)
                throw new COMException("No COM classes in " + dll);
            foreach (Type t in classes)
            {
                string clsid = ComGuid(t);
                if (Store.AllObjects(doc, "Components").Any(c => Store.Property(c, "CLSID") == clsid))
                    throw new COMException("Component already installed: " + clsid);
                XElement comp = Store.NewObject(doc, "Components", appKey, "CLSID", clsid,
                    "ProgID", Marshal.GenerateProgIdForType(t), "DLL", path, "IsEventClass", eventClass.ToString());
                foreach (Type iface in t.GetInterfaces().Where(i => i.IsPublic && IsComVisible(i)))
                {
                    XElement itf = Store.NewObject(doc, "InterfacesForComponent", (string)comp.Attribute("Key"),
                        "IID", ComGuid(iface), "Name", iface.Name);
                    foreach (MethodInfo m in iface.GetMethods())
                        Store.NewObject(doc, "MethodsForInterface", (string)itf.Attribute("Key"), "Name", m.Name);
                }
            }
            Store.Save(doc);
        }

        // Under Mono a type without [Guid] has an empty GUID; Windows derives a stable one from its
        // names, and so does this from the assembly's and the type's.
        static string ComGuid(Type t)
        {
            Guid g = t.GUID;
            if (g == Guid.Empty)
                using (MD5 md5 = MD5.Create())
                    g = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(t.Assembly.GetName().Name + "," + t.FullName)));
            return g.ToString("B").ToUpperInvariant();
        }

        static bool IsComVisible(Type t)
        {
            ComVisibleAttribute a = (ComVisibleAttribute)Attribute.GetCustomAttribute(t, typeof(ComVisibleAttribute), false)
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(t.Assembly, typeof(ComVisibleAttribute));
            return a == null || a.Value;
        }
    }

    public class COMAdminCatalogCollection : IEnumerable
    {
        // The collections that GetCollection opens from an object of each collection.
        static readonly Dictionary<string, string[]> Related = new Dictionary<string, string[]>
        {
            { "", new[] { "Applications" } },
            { "Applications", new[] { "Roles", "Components" } },
            { "Roles", new[] { "UsersInRole" } },
            { "Components", new[] { "RolesForComponent", "InterfacesForComponent", "SubscriptionsForComponent" } },
            { "InterfacesForComponent", new[] { "RolesForInterface", "MethodsForInterface" } },
            { "MethodsForInterface", new[] { "RolesForMethod" } },
            { "SubscriptionsForComponent", new[] { "PublisherProperties", "SubscriberProperties" } },
        };

        readonly string name;
        readonly string parentKey;
        readonly List<COMAdminCatalogObject> items = new List<COMAdminCatalogObject>();
        readonly List<string> removed = new List<string>();

        internal COMAdminCatalogCollection(string name, string parentKey)
        {
            this.name = name;
            this.parentKey = parentKey;
        }

        public int Count { get { return items.Count; } }

        public object this[int lIndex] { get { return items[lIndex]; } }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Populate()
        {
            items.Clear();
            removed.Clear();
            foreach (XElement o in Store.Objects(Store.Load(), name, parentKey))
                items.Add(new COMAdminCatalogObject(name, (string)o.Attribute("Key"),
                    o.Elements("Property").ToDictionary(p => (string)p.Attribute("Name"), p => (string)p.Attribute("Value"))));
        }

        public object Add()
        {
            string key = Guid.NewGuid().ToString("B").ToUpperInvariant();
            var props = new Dictionary<string, string>();
            if (name == "Applications")
                props["ID"] = key;
            var obj = new COMAdminCatalogObject(name, key, props) { Dirty = true };
            items.Add(obj);
            return obj;
        }

        public void Remove(int lIndex)
        {
            removed.Add((string)items[lIndex].Key);
            items.RemoveAt(lIndex);
        }

        public int SaveChanges()
        {
            XDocument doc = Store.Load();
            foreach (string key in removed)
                Store.Delete(doc, key);
            int changed = removed.Count;
            foreach (COMAdminCatalogObject obj in items.Where(o => o.Dirty))
            {
                if (string.IsNullOrEmpty((string)obj.Name))
                    throw new COMException("An object of " + name + " has no name");
                var saved = new XElement("Object", new XAttribute("Collection", name),
                    new XAttribute("Parent", parentKey), new XAttribute("Key", obj.Key),
                    obj.Properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key), new XAttribute("Value", p.Value))));
                XElement old = Store.Objects(doc, name, parentKey).FirstOrDefault(o => (string)o.Attribute("Key") == (string)obj.Key);
                if (old != null)
                    old.ReplaceWith(saved);
                else
                    doc.Root.Add(saved);
                obj.Dirty = false;
                changed++;
            }
            removed.Clear();
            Store.Save(doc);
            return changed;
        }

        public object GetCollection(string bstrCollName, object varObjectKey)
        {
            if (!items.Any(o => (string)o.Key == (string)varObjectKey))
                throw new COMException("No object with key " + varObjectKey + " in " + name);
            return Open(name, bstrCollName, (string)varObjectKey);
        }

        internal static COMAdminCatalogCollection Open(string parentCollection, string name, string parentKey)
        {
            if (!Related[parentCollection].Contains(name))
                throw new COMException("No collection " + name + " under " + (parentCollection.Length == 0 ? "the catalog" : parentCollection));
            return new COMAdminCatalogCollection(name, parentKey);
        }
    }

    public class COMAdminCatalogObject
    {
        // Properties that InstallComponent/InstallEventClass set from the DLL.
        static readonly Dictionary<string, string[]> ReadOnly = new Dictionary<string, string[]>
        {
            { "Components", new[] { "CLSID", "ProgID", "DLL", "IsEventClass" } },
            { "InterfacesForComponent", new[] { "IID", "Name" } },
            { "MethodsForInterface", new[] { "Name" } },
        };

        readonly string collection;
        readonly string key;
        internal readonly Dictionary<string, string> Properties;
        internal bool Dirty;

        internal COMAdminCatalogObject(string collection, string key, Dictionary<string, string> properties)
        {
            this.collection = collection;
            this.key = key;
            Properties = properties;
        }

        public object Name
        {
            get { return get_Value(collection == "UsersInRole" ? "User" : collection == "Components" ? "ProgID" : "Name"); }
        }

        public object Key { get { return key; } }

        public object get_Value(string bstrPropName)
        {
            Properties.TryGetValue(bstrPropName, out string value);
            return value;
        }

        public void set_Value(string bstrPropName, object val)
        {
            if (IsPropertyReadOnly(bstrPropName))
                throw new COMException("Property is read-only: " + bstrPropName);
            Properties[bstrPropName] = Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
            Dirty = true;
        }

        public bool IsPropertyReadOnly(string bstrPropName)
        {
            return ReadOnly.TryGetValue(collection, out string[] names) && names.Contains(bstrPropName);
        }
    }

    // The catalog file under $SECURITY_STUBS_HOME: <Object Collection Parent Key> elements holding
    // <Property Name Value>, and <Service> elements.
    static class Store
    {
        static string FilePath
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security-stubs");
                return Path.Combine(home, "COMAdmin", "catalog.xml");
            }
        }

        internal static XDocument Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("Catalog"));
        }

        internal static void Save(XDocument doc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            doc.Save(FilePath);
        }

        internal static IEnumerable<XElement> AllObjects(XDocument doc, string collection)
        {
            return doc.Root.Elements("Object").Where(o => (string)o.Attribute("Collection") == collection);
        }

        internal static IEnumerable<XElement> Objects(XDocument doc, string collection, string parentKey)
        {
            return AllObjects(doc, collection).Where(o => (string)o.Attribute("Parent") == parentKey);
        }

        internal static string Property(XElement obj, string name)
        {
            return (string)obj.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == name)?.Attribute("Value");
        }

        internal static XElement NewObject(XDocument doc, string collection, string parentKey, params string[] nameValues)
        {
            var obj = new XElement("Object", new XAttribute("Collection", collection), new XAttribute("Parent", parentKey),
                new XAttribute("Key", Guid.NewGuid().ToString("B").ToUpperInvariant()));
            for (int i = 0; i < nameValues.Length; i += 2)
                obj.Add(new XElement("Property", new XAttribute("Name", nameValues[i]), new XAttribute("Value", nameValues[i + 1])));
            doc.Root.Add(obj);
            return obj;
        }

        // Deletes an object with everything under it and the service created for it.
        internal static void Delete(XDocument doc, string key)
        {
            foreach (XElement child in doc.Root.Elements("Object").Where(o => (string)o.Attribute("Parent") == key).ToList())
                Delete(doc, (string)child.Attribute("Key"));
            doc.Root.Elements().Where(o => (string)o.Attribute("Key") == key || (string)o.Attribute("Application") == key).Remove();
        }
    }
}
