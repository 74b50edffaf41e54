/*
 * Installs COM+ applications described by an XML catalog file into the local COM+ catalog through
 * the COMAdmin interop API. OpenXMLDocument checks the Catalog root element. InstallApplication
 * then handles each selected Application element in a fixed order: it replaces any app with the
 * same name, adds and saves the new app, and adds its roles and their users. Next it installs DLLs
 * and event classes, drops components the XML does not list, and configures the remaining
 * components with their roles, interfaces, methods and subscriptions. Last, it registers the app
 * as an auto-start service running as LocalSystem. Errors surface as exceptions, and the static
 * bPatchMode flag changes how missing XML sections and new catalog objects are handled.
 */
using System;
using System.Xml;
using COMAdmin;
using System.Windows.Forms;
using System.Diagnostics;

namespace AuthManager
{
	///////////////////////////////////////////////////////////////////////////////
	// Summary of ComPlusSetupUtil.cs
	// 
	// Installs COM+ applications described by an XML catalog file:
	// application properties, roles, users, DLLs, event classes,
	// components, interfaces, methods and subscriptions.
	//

	public class ComPlusSetupUtil
	{
		/// <summary>
		/// Compared exactly as a string against the Catalog element's XMLVersion attribute, so a
		/// value such as "1.0 " or "1" is rejected.
		/// </summary>
		const string XML_VERSION = "1.0";
		const string CATALOG_TYPE = "COM+";
		/// <summary>
		/// While set, GetChildNodeByName returns null instead of throwing, and FindOrAddObject
		/// looks up an existing object by name instead of adding a new one. It starts as false, so
		/// by default every section read through GetChildNodeByName is required.
		/// </summary>
		static bool bPatchMode = false;

		public static bool InstallFromXmlFile(string xmlFileName)
		{
			// Installs every Application in the file, replacing any existing apps with the same
			// names.
			return InstallFromXmlFile( xmlFileName, "", "", true, true);
		}

		public static bool InstallFromXmlFile(string xmlFileName, string appName, string dllPath)
		{
			return InstallFromXmlFile( xmlFileName, appName, dllPath, true, true);
		}

		//Installs just the application with the AppName, or all of them when it is empty
		public static bool InstallFromXmlFile(string xmlFileName, string appName, string dllPath ,
			bool bInstall, bool bReplace)
		{
			// The document is opened and validated even when bInstall is false, so a bad file
			// still throws.
			XmlNode rootNode = OpenXMLDocument(xmlFileName);
			bool bRtn = true;
			if(bInstall)
				foreach(XmlNode node in rootNode.ChildNodes)
				{
					if(node.Name == "Application")
					{
						// Every Application element must carry a Name attribute, even when appName
						// is empty; without it the indexer returns null and this line throws
						// NullReferenceException.
						string name = node.Attributes["Name"].Value;
						// If two Application elements share a name, both are installed, and with
						// bReplace set the second one removes the first.
						if(appName.Length == 0 || appName == name)
							bRtn = bRtn && InstallApplication(node, bReplace, 
								dllPath, "Interactive User", "");
					}
				}
			return bRtn;
		}

		public static bool RemoveApplication(string appName)
		{
			COMAdminCatalog adminCat = new COMAdminCatalog();
			COMAdminCatalogCollection adminColl = adminCat.GetCollection("Applications") as COMAdminCatalogCollection;
			// Returns false when no application has that name; no exception is raised for a
			// missing app.
			return RemoveExistingApp(adminColl, appName);
		}

		static void FatalError(string fmt, params object[] args)
		{

			// Writes the formatted message to the trace before throwing, so the text survives even
			// when a caller catches the exception and replaces it.
			string strError = String.Format(fmt, args);
			Trace.Write(strError);
			throw new Exception(strError);
		}

		//Open the XML file and return its Catalog root node
		static XmlNode OpenXMLDocument(string xmlFileName)
		{
			XmlDocument xmlDoc;
			try
			{
				xmlDoc = new XmlDocument();
				// With no resolver, the document cannot pull in external DTDs or entities while
				// loading.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(xmlFileName);
				// Only direct children of the document are searched, so Catalog must be the root
				// element.
				XmlNode catalogNode = GetOptionalChildNodeByName(xmlDoc, "Catalog");
				if(catalogNode == null)
					FatalError("Load XML file: no Catalog root element");

				XmlNode xmlVersionAttr = catalogNode.Attributes["XMLVersion"];
				if(xmlVersionAttr == null)
					FatalError("Load XML file: not XMLVersion");
				DbgTrace.Write("XMLVersion: {0}", xmlVersionAttr.Value);
				if(xmlVersionAttr.Value != XML_VERSION)
					FatalError("Load XML file: invalid XMLVersion: <{0}>", xmlVersionAttr.Value);

				XmlNode catalogTypeAttr = catalogNode.Attributes["Type"];
				if(catalogTypeAttr == null)
					FatalError("Load XML file: no catalog type");
				if(catalogTypeAttr.Value != CATALOG_TYPE)
					FatalError("Load XML file: invalid catalog type: <{0}>", catalogTypeAttr.Value);	
				
				return catalogNode;
			}
			catch
			{
				FatalError("Cannot load XML file: {0}", xmlFileName);
				// FatalError always throws, so this return is never reached; it exists only to
				// satisfy the method's return type.
				return null;
			}
		}

		// This installs one Application and all of its Interfaces, Methods etc
		static bool InstallApplication(
			XmlNode appNode, 
			bool bReplace,
			string dllPath,
			string identity, 
			string password)
		{
			Trace.Enter("CPSU.InstallApplication()");
			try
			{
				bool bRtn = true;
				if(appNode.Name != "Application")
					FatalError("InstallApplication: not application");

				COMAdminCatalog adminCat = new COMAdminCatalog();
				COMAdminCatalogCollection adminColl = adminCat.GetCollection
					("Applications") as COMAdminCatalogCollection;
				// Look to see if existing app is in way . . .
				adminColl.Populate();

				string appName = appNode.Attributes["Name"].Value;
				COMAdminCatalogObject adminApp =
					GetOptionalCatalogObjectByName(adminColl, appName);
				if(adminApp != null)
				{  //Remove the old app of this name
					if(bReplace)
						bRtn = RemoveExistingApp(adminColl, appName);
					else
						FatalError("InstallApplication: application " +
							"has already been installed");
				}	
				// Add the App to the collection 
				DbgTrace.Write("Creating COM+ application: {0}...", appName);
				// The new app has no name yet; its Name and other settings must come from the
				// Property elements applied by ConfigureProperties.
				adminApp = adminColl.Add() as COMAdminCatalogObject;
				
				bRtn = ConfigureProperties(adminApp, appNode);
				if (!bRtn)
					throw new Exception("Cannot configure (application) properties");

				// The public entry points pass "Interactive User" as the identity and an empty
				// password, so the password line is skipped on those paths. A SetProperty false
				// result here is overwritten later and never checked.
				if(identity.Length > 0)
					bRtn = SetProperty(adminApp, "Identity", identity);
				if(password.Length > 0)
					bRtn = SetProperty(adminApp, "Password", password);

				// Save the changes to the app.  Note that we need to save
				// the app itself before we configure the roles, or they
				// will be overridden
				adminColl.SaveChanges();

				//Now, add "Roles" info to the app
				bRtn = ConfigureApplicationRoles(adminApp.Key, adminColl, appNode);
				if (!bRtn)
					throw new Exception("Cannot configure application roles");

				// The ID is read only after the first SaveChanges, and the installer calls below
				// take it to target this app.
				string appId = adminApp.get_Value("ID").ToString();

				// DLLs must be installed before the component steps, because ConfigureComponents,
				// ConfigureInterface and ConfigureMethods find their objects with
				// GetCatalogObjectByName, which throws when a listed component, interface or
				// method is not already in the catalog.
				bRtn = ConfigureDll(adminCat, appId, adminApp.Key, adminColl, appNode,
					dllPath);
				if (!bRtn)
					throw new Exception("Cannot configure DLL");
				// Configure the event classes
				bRtn = ConfigureEventClasses(adminCat, appId, adminApp.Key, 
					adminColl, appNode, dllPath);
				if (!bRtn)
					throw new Exception("Cannot configure event classes");

				// Before configuring the others, let's remove unrequired . . .
				bRtn = RemoveUnrequiredComponents(adminApp.Key, adminColl, appNode);
				if (!bRtn)
					throw new Exception("Cannot remove unrequired components");
				// Collection of components - 
				bRtn = ConfigureComponents(adminApp.Key, adminColl, appNode);
				if (!bRtn)
					throw new Exception("Cannot configure components");

				// Save the changes made
				adminColl.SaveChanges();
				// Run the application as a service
				adminCat.CreateServiceForApplication(
					appId,
					appName,
					"SERVICE_AUTO_START",
					"SERVICE_ERROR_NORMAL",
					"",
					"LocalSystem",
					"",
					false);
			}
			catch(Exception e)
			{
				DbgTrace.Write("Exception while installing application: {0}",
					e.Message);
				// A bare throw rethrows the same exception with its stack trace; Trace.Exit below
				// is reached only on success.
				throw;
			}

			Trace.Exit("CPSU.InstallApplication()");

			return true;
		}

		static bool RemoveExistingApp(COMAdminCatalogCollection adminColl,
			string appName)
		{
			Trace.Enter("CPSU.RemoveExistingApp()");
			adminColl.Populate();
			bool bRtn = false;
			// Walks backwards so that Remove(i) cannot shift an entry not yet visited. Because of
			// the break, only the highest-index app with the name is removed.
			for(int i = adminColl.Count - 1; i >= 0; i--)
			{
				COMAdminCatalogObject adminApp = adminColl[i] as COMAdminCatalogObject;
				if(((string)adminApp.Name) == appName)
				{
					DbgTrace.Write("Removing COM+ application {0} ...", appName);
					adminColl.Remove(i);
					// Saved at once, so the removal is committed even if the later install steps
					// fail.
					adminColl.SaveChanges();
					bRtn = true;
					break;
				}
			}
			Trace.Exit("CPSU.RemoveExistingApp()");
			return bRtn;
		}


		///////////////////////////////////////////////////////////////////////////////
		// Utility methods follow . . . 

		static string GetValue(XmlNode node)
		{
			// The attribute lookup is exact and case-sensitive; a missing Value yields "" rather
			// than null.
			XmlAttribute valueAttr = node.Attributes["Value"];
			if(valueAttr != null) // Value maybe omitted for resource files
				return valueAttr.Value;
			return "";
		}

		static bool SetProperty(COMAdminCatalogObject adminApp,
			string name, string val)
		{
			// A read-only property is skipped and reported as false instead of throwing from
			// set_Value.
			if(adminApp.IsPropertyReadOnly(name))
			{
				DbgTrace.Write("  *** property is ready only: {0}", name);
				return false;
			}
			// The name is compared case-insensitively, so "password" and "PASSWORD" are masked in
			// the log too.
			string logVal = String.Compare(name, "Password", true) == 0 ? "****" : val;
			DbgTrace.Write("  property: <{0}> = <{1}>", name, logVal);
			adminApp.set_Value(name, val);
			
			return true;
		}

		//This configures the properties listed under the node
		static bool ConfigureProperties(COMAdminCatalogObject adminApp, XmlNode appNode)
		{
			Trace.Enter("CPSU.ConfigureProperties()");
			// Because this uses GetChildNodeByName, a missing Properties section throws unless
			// bPatchMode is set; the null check below only matters in patch mode.
			XmlNode propertiesNode = GetChildNodeByName(appNode, "Properties");
			if(propertiesNode == null) // Not mandatory
			{
				Trace.Exit("CPSU.ConfigureProperties()");
				return true;
			}

			foreach(XmlNode node in propertiesNode.ChildNodes)
			{
				// Skips anything that is not a Property element, such as whitespace or comment
				// nodes.
				if(node.Name != "Property")
					continue;
				string name = node.Attributes["Name"].Value;
				string val = GetValue(node);
				string logVal = String.Compare(name, "Password", true) == 0 ? "****" : val;
				DbgTrace.Write("property: <{0}> = <{1}>", name , logVal);

				// Only a property named User (any case) is localized. For example, Value="@@X" has
				// the two-character prefix stripped, and LocalizeAccountName("X") supplies the
				// stored value.
				if(String.Compare(name, "User", true) == 0)      
				{
					Trace.Write("============ name is User");
					if(val.StartsWith("@@"))
					{
						Trace.Write("============ value start with @@");
						val = AMInstallUtil.LocalizeAccountName(val.Substring(2));
						Trace.Write("============ Localize account name: {0}", val);
					}
				}

				// Read-only properties are logged and skipped. Unlike SetProperty, this does not
				// change the result, so the method returns true whenever it does not throw.
				if(adminApp.IsPropertyReadOnly(name))
				{
					DbgTrace.Write("  *** property is ready only: {0}", name);
					continue;
				}
				adminApp.set_Value(name, val);
			}

			Trace.Exit("CPSU.ConfigureProperties()");
			return true;
		}

		static bool ConfigureApplicationRoles(object appKey, 
			COMAdminCatalogCollection adminColl, XmlNode appNode)
		{
			//Get the role collection for adminColl
			COMAdminCatalogCollection roleColl = adminColl.GetCollection("Roles", appKey) 
				as COMAdminCatalogCollection;
			// Populate runs before the XML is checked, so the catalog is read even when the Roles
			// section is absent in patch mode.
			roleColl.Populate();

			//Goes down the application's node for a role
			XmlNode rolesNode = GetChildNodeByName(appNode, "Roles");

			if(rolesNode == null) // Not mandatory
				return true;

			//children are ROLES
			foreach(XmlNode node in rolesNode.ChildNodes)
			{
				// The container and each role inside it are both named Roles; only the inner Roles
				// elements are treated as roles.
				if(node.Name != "Roles")
					continue;
				// Find the name in the XML file
				string name = node.Attributes["Name"].Value;
				DbgTrace.Write("Config role - {0}", name);
				COMAdminCatalogObject srcRole = FindOrAddObject(roleColl, name);
				ConfigureProperties(srcRole, node);
				// The role is saved before its UsersInRole collection is opened by the role's key,
				// so that the new role exists in the catalog first.
				roleColl.SaveChanges();

				ConfigureUsersInRole(srcRole.Key, roleColl, node);
			}

			return true;
		}

		static bool ConfigureUsersInRole(object roleKey, 
			COMAdminCatalogCollection adminColl, XmlNode rolesNode)
		{
			COMAdminCatalogCollection usersColl = 
				adminColl.GetCollection("UsersInRole", roleKey) 
				as COMAdminCatalogCollection;
			usersColl.Populate();
			
			XmlNode usersNode = GetChildNodeByName(rolesNode, "UsersInRole");

			if(usersNode == null) // Not mandatory
				return true;

			foreach(XmlNode node in usersNode.ChildNodes)
			{
				// As with roles, the item elements share the container's name, UsersInRole.
				if(node.Name != "UsersInRole")
					continue;
				string name = node.Attributes["Name"].Value;
				DbgTrace.Write("Config user - {0}", name);
				COMAdminCatalogObject srcUser = FindOrAddObject(usersColl, name);
				// A user's account name is typically set through a User property, which gets the
				// "@@" localization in ConfigureProperties.
				ConfigureProperties(srcUser, node);
			}
			// All users in the role are committed in a single save after the loop.
			usersColl.SaveChanges();
			return true;
		}

		// This installs the DLL, done at the Application level
		static bool ConfigureDll(
			COMAdminCatalog adminCat,
			string appId,
			object appKey,
			COMAdminCatalogCollection adminColl,
			XmlNode appNode,
			string dllPath)
		{
			// Unlike most sections, DLLs is looked up with the optional helper, so its absence is
			// never fatal.
			XmlNode dllsNode = GetOptionalChildNodeByName(appNode, "DLLs");
			if(dllsNode == null) // Not mandatory
				return true;
			// Normalizes the folder. For example, "" becomes ".\\", "C:\\App" becomes "C:\\App\\",
			// and "C:\\App\\" stays as it is. This changes only the local copy, not the dllPath
			// that InstallApplication later passes to ConfigureEventClasses.
			if(dllPath.Length == 0)
				dllPath = ".\\";
			else if(!dllPath.EndsWith("\\"))
				dllPath += "\\";
			DbgTrace.Write("Installing DLLs... (dll path: {0}", dllPath );
			// Every child node is read for a Name attribute without filtering by element name.
			foreach(XmlNode node in dllsNode.ChildNodes)
			{
				string dllName = node.Attributes["Name"].Value;
				DbgTrace.Write( "{0} from {1}", dllName, dllPath );
				try 
				{
					// Each DLL is installed into the app by its ID; the two empty strings leave
					// the optional type library and proxy/stub file arguments blank.
					adminCat.InstallComponent(
						appId, dllPath+dllName, "", "" );
				}
				catch( Exception e )
				{
					DbgTrace.Write( "Unable to configure DLL: {0}, exception: {1}", 
						dllPath+dllName, e.Message );
					// Stops at the first failing DLL. Those already installed stay in the app, and
					// InstallApplication turns the false result into an exception.
					return false;
					
				}
			}
			return true;
		}

// This installs the event classes, done at the Application level
		static bool ConfigureEventClasses(
			COMAdminCatalog adminCat,
			string appId,
			object appKey,
			COMAdminCatalogCollection adminColl,
			XmlNode appNode,
			string dllPath)
		{
			// Optional like DLLs, so an app without event classes skips this step.
			XmlNode ecsNode = GetOptionalChildNodeByName(appNode, "EventClasses");

			if(ecsNode == null) // Not mandatory
				return true;
			DbgTrace.Write("Installing Event Classes...");
			foreach(XmlNode node in ecsNode.ChildNodes)
			{
				string dllName = node.Attributes["Name"].Value;
				DbgTrace.Write( "{0} from {1}", dllName, dllPath );
				try 
				{
					// As in ConfigureDll, an empty path becomes ".\\" and any other path gets
					// exactly one trailing backslash.
					string ecPath = dllPath.Length == 0 ? ".\\" :
						(dllPath.EndsWith("\\") ? dllPath : dllPath + "\\");
					// Registers the DLL as an event class in the app; the empty strings leave the
					// type library and proxy/stub arguments blank.
					adminCat.InstallEventClass( appId, ecPath + dllName, "", "" );
				}
				catch(Exception e)
				{
					DbgTrace.Write("Unable to configure Event Classes: {0}", e.Message);
					// The first failure ends the loop and returns false, which InstallApplication
					// turns into an exception.
					return false;
				}
			}
			return true;
		}


		//Attempts to remove all things that we don't need before we overrite
		// Like Components 
		static bool RemoveUnrequiredComponents(object appKey,
			COMAdminCatalogCollection adminColl, XmlNode appNode)
		{

			DbgTrace.Write("Removing unrequired components");
			COMAdminCatalogCollection srcComps = 
				adminColl.GetCollection("Components", appKey) 
				as COMAdminCatalogCollection;
			srcComps.Populate();
			// Walks backwards so that removing index i does not shift entries still to be visited.
			for(int i = srcComps.Count - 1; i >= 0; i--)
			{
				//pulls out component object by index
				COMAdminCatalogObject srcComp =
					srcComps[i] as COMAdminCatalogObject;
				//Keep the component if the XML file still lists it
				if(IsComponentRequired(appNode, (string)srcComp.Name))
					DbgTrace.Write("Keeping - {0}", srcComp.Name);
				else
				{
					DbgTrace.Write("Removing - {0}", srcComp.Name);
					srcComps.Remove(i);
				}
				// The save runs on every pass, so each removal is committed before the next
				// component is checked.
				srcComps.SaveChanges();
			}
			return true;
		}

		static bool ConfigureComponents( object appKey,
			COMAdminCatalogCollection adminColl, XmlNode appNode)
		{
			COMAdminCatalogCollection srcComps = 
				adminColl.GetCollection( "Components", appKey ) as COMAdminCatalogCollection;
			srcComps.Populate();

			// Required outside patch mode, even when the app has no components to configure.
			XmlNode compsNode = GetChildNodeByName(appNode, "Components");

			if( compsNode == null ) // Not mandatory
				return true;

			foreach(XmlNode srcCompNode in compsNode.ChildNodes)
			{//navigating w/ in the app node
				if(srcCompNode.Name != "Components")
					continue;
				string compName = srcCompNode.Attributes["Name"].Value;
				DbgTrace.Write("Config component - {0}", compName);
				// The component must already exist, registered by a DLL installed earlier; this
				// lookup throws otherwise. The match is an exact, case-sensitive comparison of the
				// Name attribute.
				COMAdminCatalogObject destComp = GetCatalogObjectByName(srcComps, compName);
				//Goes thru the properties of the component
				ConfigureProperties(destComp, srcCompNode);
				// The component's properties are saved before its related collections are opened
				// by its key.
				srcComps.SaveChanges();
				ConfigureComponentRoles("RolesForComponent", 
					destComp, srcComps, srcCompNode);
				// The component key is cast to string; interfaces and subscriptions are reached
				// through keyed child collections of the Components collection.
				ConfigureInterface( (string)destComp.Key, srcComps, srcCompNode);	
				ConfigureSubscriptions( (string)destComp.Key, srcComps, srcCompNode);	
				srcComps.SaveChanges();
			}
			return true;
		}

		/// <summary>
		/// One routine serves RolesForComponent, RolesForInterface and RolesForMethod. Each time,
		/// the XML container and its items carry the roleType name, and the catalog collection is
		/// opened by that same name under the parent's key.
		/// </summary>
		static bool ConfigureComponentRoles(string roleType,
			COMAdminCatalogObject destComp, 
			COMAdminCatalogCollection adminColl, XmlNode srcCompNode)
		{
			COMAdminCatalogCollection roleColl = 
				adminColl.GetCollection( roleType, destComp.Key) as COMAdminCatalogCollection;
			roleColl.Populate();
			// Outside patch mode every component, interface and method element must carry its
			// roles container, even when it lists no roles.
			XmlNode rolesNode = GetChildNodeByName(srcCompNode, roleType);

			if(rolesNode == null) // Not mandatory
				return true;

			foreach(XmlNode srcRoleNode in rolesNode.ChildNodes)
			{
				if(srcRoleNode.Name != roleType)
					continue;
				string roleName = srcRoleNode.Attributes["Name"].Value;
				DbgTrace.Write("Config component role - {0}", roleName);
				// Outside patch mode a new role object is added, and its name comes from the
				// role's Property list.
				COMAdminCatalogObject destRole = FindOrAddObject(roleColl, roleName);
				ConfigureProperties(destRole, srcRoleNode);
				roleColl.SaveChanges();
			}
			return true;
		}

		static bool ConfigureInterface( string componentKey,
			COMAdminCatalogCollection adminColl, XmlNode componentNode )
		{
			COMAdminCatalogCollection srcIfaces = 
				adminColl.GetCollection(
				"InterfacesForComponent", componentKey) as COMAdminCatalogCollection;
			srcIfaces.Populate();
			// Required outside patch mode, and each interface it lists must already exist in the
			// catalog.
			XmlNode interfacesNode = GetChildNodeByName(componentNode, "InterfacesForComponent");

			if(interfacesNode == null) // Not mandatory
				return true;

			foreach(XmlNode ifaceNode in interfacesNode.ChildNodes)
			{
				if(ifaceNode.Name != "InterfacesForComponent")
					continue;
				string ifaceName = ifaceNode.Attributes["Name"].Value;
				DbgTrace.Write("Config interface - <{0}>", ifaceName);
				// Interfaces are never added here; a name that is not in the component's catalog
				// interfaces throws.
				COMAdminCatalogObject destIface = GetCatalogObjectByName(srcIfaces, ifaceName);
				ConfigureProperties(destIface, ifaceNode);
				srcIfaces.SaveChanges();
				ConfigureComponentRoles("RolesForInterface", 
					destIface, srcIfaces, ifaceNode);
				// Methods are configured after the interface's properties and roles are saved.
				ConfigureMethods( (string)destIface.Key, srcIfaces, ifaceNode);	
			}
			return true;
		}

		static bool ConfigureMethods( string interfaceKey,
			COMAdminCatalogCollection adminColl, XmlNode interfaceNode )
		{
			COMAdminCatalogCollection srcMethods = 
				adminColl.GetCollection(
				"MethodsForInterface", interfaceKey) as COMAdminCatalogCollection;
			srcMethods.Populate();
			XmlNode methodsNode = GetChildNodeByName(interfaceNode, "MethodsForInterface");

			if(methodsNode == null) // Not mandatory
				return true;

			foreach(XmlNode srcMethodNode in methodsNode.ChildNodes)
			{
				if(srcMethodNode.Name != "MethodsForInterface")
					continue;
				string methodName = srcMethodNode.Attributes["Name"].Value;
				DbgTrace.Write("Config method - <{0}>", methodName);
				// Like interfaces, a method must already exist in the catalog, or this lookup
				// throws.
				COMAdminCatalogObject destMethod = 
					GetCatalogObjectByName(srcMethods, methodName);
				ConfigureProperties(destMethod, srcMethodNode);
				srcMethods.SaveChanges();
				ConfigureComponentRoles("RolesForMethod", 
					destMethod,	srcMethods, srcMethodNode);
			}
			return true;
		}

		static bool ConfigureSubscriptions( string componentKey,
			COMAdminCatalogCollection adminColl, XmlNode componentNode )
		{
			COMAdminCatalogCollection srcSubs = 
				adminColl.GetCollection("SubscriptionsForComponent", 
				componentKey) as COMAdminCatalogCollection;
			srcSubs.Populate();
			XmlNode subsNode = GetChildNodeByName(componentNode, "SubscriptionsForComponent");

			if(subsNode == null) // Not mandatory
				return true;

			foreach(XmlNode srcSubNode in subsNode.ChildNodes)
			{
				if(srcSubNode.Name != "SubscriptionsForComponent")
					continue;
				string subName = srcSubNode.Attributes["Name"].Value;
				DbgTrace.Write("Config subscription - <{0}>", subName);
				// Unlike interfaces and methods, subscriptions are created here. Outside patch
				// mode each pass adds a new one named by its properties.
				COMAdminCatalogObject destSub = FindOrAddObject(srcSubs, subName);
				ConfigureProperties(destSub, srcSubNode);
				srcSubs.SaveChanges();

				// Both the PublisherProperties and SubscriberProperties sections are read through
				// GetChildNodeByName, so each subscription element needs both containers outside
				// patch mode.
				ConfigurePubSubProperties("PublisherProperties", 
					(string)destSub.Key, srcSubs, srcSubNode);
				ConfigurePubSubProperties("SubscriberProperties", 
					(string)destSub.Key, srcSubs, srcSubNode);
			}
			return true;
		}
		/// <summary>
		/// Adds one catalog entry per XML item named propertyType, fills it from that item's
		/// Property list, and saves after each entry.
		/// </summary>
		static bool ConfigurePubSubProperties( string propertyType,
			string subscriptionKey,
			COMAdminCatalogCollection adminColl, XmlNode subNode )
		{
			COMAdminCatalogCollection srcProps = 
				adminColl.GetCollection(propertyType, 
				subscriptionKey) as COMAdminCatalogCollection;
			srcProps.Populate();
			XmlNode propsNode = GetChildNodeByName(subNode, propertyType);

			if(propsNode == null) // Not mandatory
				return true;

			foreach(XmlNode srcPropNode in propsNode.ChildNodes)
			{
				if(srcPropNode.Name != propertyType)
					continue;
				string propName = srcPropNode.Attributes["Name"].Value;
				DbgTrace.Write("Config PubSub property - <{0}>", propName);
				COMAdminCatalogObject destSub = FindOrAddObject(srcProps, propName);
				ConfigureProperties(destSub, srcPropNode);
				srcProps.SaveChanges();
			}
			return true;
		}

		/// <summary>
		/// Returns true when any Components item's Name attribute matches componentName exactly,
		/// including case.
		/// </summary>
		static bool IsComponentRequired(XmlNode appNode, string componentName)
		{
			XmlNode compsNode = GetChildNodeByName(appNode, "Components");
			foreach(XmlNode srcCompNode in compsNode.ChildNodes)
			{
				if(srcCompNode.Name != "Components")
					continue;
				if(srcCompNode.Attributes["Name"].Value == componentName)
					return true;
			}
			return false;
		}

		static COMAdminCatalogObject GetOptionalCatalogObjectByName(
			COMAdminCatalogCollection adminColl, string name)
		{
			// Scans the collection in order and returns the first object whose Name matches
			// exactly, or null if none does. The caller must have populated the collection, or the
			// scan sees nothing.
			foreach(COMAdminCatalogObject obj in adminColl)
			{
				if((string)obj.Name == name)
					return obj;
			}
			return null;
		}

		static COMAdminCatalogObject GetCatalogObjectByName(
			COMAdminCatalogCollection adminColl, string name)
		{
			COMAdminCatalogObject obj = GetOptionalCatalogObjectByName(adminColl, name);
			// Turns a missing object into a thrown exception, so callers never receive null from
			// this method.
			if(obj == null)
				FatalError("GetCatalogObjectByName: no such catalog: <{0}>", name);
			return obj;
		}

		// If not patching, just add regardless
		static COMAdminCatalogObject FindOrAddObject(
			COMAdminCatalogCollection adminColl, string name)
		{
			// In patch mode the existing object is returned, or null when no object has that name.
			if(bPatchMode)
				return GetOptionalCatalogObjectByName(adminColl, name);
			// A new blank object is added and its name is ignored here, so calling this twice with
			// the same name creates two objects.
			return adminColl.Add() as COMAdminCatalogObject;
		}

		static XmlNode GetOptionalChildNodeByName(XmlNode parent, string childNodeName)
		{
			// Only direct children are searched, and the first exact, case-sensitive match wins.
			foreach(XmlNode childNode in parent.ChildNodes)
			{
				if(childNode.Name == childNodeName)
					return childNode;
			}
			return null;
		}

		static XmlNode GetChildNodeByName(XmlNode parent, string childNodeName)
		{
			XmlNode childNode = GetOptionalChildNodeByName(parent, childNodeName);

			// Throws for a missing child unless bPatchMode is set, in which case it returns null;
			// that null is why callers still check the result.
			if(childNode == null && !bPatchMode)
				FatalError("GetChildNodeByName: not child named: {0}",
					childNodeName);

			return childNode;
		}

	}
}
