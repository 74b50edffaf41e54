using System;
using System.IO;
using System.Linq;
using System.Xml;
using AuthManager;
using COMAdmin;
using Xunit;

namespace Security.Tests
{
    public class AuthManagerTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string CatalogXml = Path.Combine(Dir, "..", "examples", "data", "001_catalog.xml");

        public AuthManagerTests()
        {
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", home);
        }

        static COMAdminCatalogCollection Apps()
        {
            var apps = (COMAdminCatalogCollection)new COMAdminCatalog().GetCollection("Applications");
            apps.Populate();
            return apps;
        }

        static COMAdminCatalogCollection Children(COMAdminCatalogCollection coll, COMAdminCatalogObject obj, string name)
        {
            var children = (COMAdminCatalogCollection)coll.GetCollection(name, obj.Key);
            children.Populate();
            return children;
        }

        static COMAdminCatalogObject Named(COMAdminCatalogCollection coll, string name)
        {
            return coll.Cast<COMAdminCatalogObject>().Single(o => (string)o.Name == name);
        }

        // The shipped catalog less the element at xpath, in a temporary file.
        static string CatalogWithout(string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(CatalogXml);
            XmlNode node = doc.SelectSingleNode(xpath);
            node.ParentNode.RemoveChild(node);
            string path = Path.Combine(Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME"), "catalog.xml");
            doc.Save(path);
            return path;
        }

        [Fact]
        public void InstallsTheApplicationsOfACatalog()
        {
            Assert.True(ComPlusSetupUtil.InstallFromXmlFile(CatalogXml, "", Dir));

            var apps = Apps();
            var app = Named(apps, "ArchiveSupport");
            Assert.Equal("Interactive User", app.get_Value("Identity"));
            var roles = Children(apps, app, "Roles");
            Assert.Equal(@"BUILTIN\Administrators", ((COMAdminCatalogObject)Children(roles, Named(roles, "Archivers"), "UsersInRole")[0]).Name);
            var comps = Children(apps, app, "Components");
            Assert.Equal("True", Named(comps, "acpi_vista.commandTPM").get_Value("IsEventClass"));
            var comp = Named(comps, "Wave.ArchiveSupport.XMLFormatter");
            Assert.Equal("Package file to XML", comp.get_Value("Description"));
            var ifaces = Children(comps, comp, "InterfacesForComponent");
            var methods = Children(ifaces, Named(ifaces, "IXMLFormatter"), "MethodsForInterface");
            Assert.Equal("File to XML", Named(methods, "ConvertToXML").get_Value("Description"));
            var subs = Children(comps, comp, "SubscriptionsForComponent");
            Assert.Equal("Archive", Named(Children(subs, Named(subs, "TpmCommands"), "SubscriberProperties"), "Target").get_Value("Value"));
        }

        [Fact]
        public void ADllWithClassesWithoutGuidInstalls()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME"), "022.xml");
            File.WriteAllText(path, "<Catalog XMLVersion='1.0' Type='COM+'><Application Name='LoginPolicy'><Properties>" +
                "<Property Name='Name' Value='LoginPolicy' /></Properties>" +
                "<Roles /><DLLs><DLL Name='LoginPolicySupport.dll' /></DLLs><Components /></Application></Catalog>");

            Assert.True(ComPlusSetupUtil.InstallFromXmlFile(path, "", Dir));
        }

        [Fact]
        public void RemovesAnApplication()
        {
            ComPlusSetupUtil.InstallFromXmlFile(CatalogXml, "", Dir);

            Assert.True(ComPlusSetupUtil.RemoveApplication("ArchiveSupport"));
            Assert.Equal(0, Apps().Count);
            Assert.False(ComPlusSetupUtil.RemoveApplication("ArchiveSupport"));
        }

        [Fact]
        public void ABadCatalogFileIsRefused()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME"), "bad.xml");
            File.WriteAllText(path, "<Catalog XMLVersion=\"2.0\" Type=\"COM+\" />");

            var e = Assert.Throws<Exception>(() => ComPlusSetupUtil.InstallFromXmlFile(path));
            Assert.Equal("Cannot load XML file: " + path, e.Message);
        }

        [Fact]
        public void AMissingMandatorySectionIsFatal()
        {
            string path = CatalogWithout("//MethodsForInterface/MethodsForInterface/RolesForMethod");

            var e = Assert.Throws<Exception>(() => ComPlusSetupUtil.InstallFromXmlFile(path, "", Dir));
            Assert.Equal("GetChildNodeByName: not child named: RolesForMethod", e.Message);
        }

        [Fact]
        public void AnEventClassNotListedUnderComponentsIsRemoved()
        {
            string path = CatalogWithout("//Components/Components[@Name='acpi_vista.commandTPM']");

            ComPlusSetupUtil.InstallFromXmlFile(path, "", Dir);
            var apps = Apps();
            var comps = Children(apps, Named(apps, "ArchiveSupport"), "Components");
            Assert.Equal("Wave.ArchiveSupport.XMLFormatter", Assert.Single(comps.Cast<COMAdminCatalogObject>()).Name);
        }

        [Fact]
        public void AnInstalledApplicationIsReplacedUnlessReplacingIsOff()
        {
            ComPlusSetupUtil.InstallFromXmlFile(CatalogXml, "", Dir);
            ComPlusSetupUtil.InstallFromXmlFile(CatalogXml, "", Dir);
            Assert.Equal(1, Apps().Count);

            var e = Assert.Throws<Exception>(() => ComPlusSetupUtil.InstallFromXmlFile(CatalogXml, "", Dir, true, false));
            Assert.Equal("InstallApplication: application has already been installed", e.Message);
        }
    }
}
