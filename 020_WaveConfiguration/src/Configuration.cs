/*
 * Shared types for the configuration layer: the places a setting can live, naming constants, and
 * the COM-identified contracts for policies and settings. PolicyManager implements IPolicyManager
 * and reads each value through ISettingsManager by name and System.TypeCode.
 */
using System;
using System.Runtime.InteropServices;
using System.Configuration;

namespace Wave.Configuration
{
	public enum Type
	{
		SystemPolicyRegistry = 0,
		SystemRegistry = 1,
		AppStartupConfigFile = 2,
		UserPolicyRegistry = 3,
		UserRegistry=4,
		AppDataConfigFile = 5,
		Unknown = 6
	}

	struct Names
	{
		public const string Company = "Wave Systems Corp";
		public const string KTM = "KTM";
		public const string KTM_FullName = "Key Transfer Manager";
	}

	[Guid("4520D6E1-45DD-41c0-880C-C37A581B4A14")]
	public interface ISimplePolicyManager
	{
		object GetValue(string application, string key);
		void SetValue(string application, string key, object v);
		bool IsOverridden(string application, string key);
	}

	[Guid("5A720BEF-7379-4ab1-8606-8D13BFD2544D")]
	public interface IPolicyManager
	{
		PolicyCollection GetPolicyCollection(string application, PolicyManager.Scope scope);
	}

	public interface ISettingsManager
	{
		/// <summary>
		/// PolicyManager casts the returned object directly to the type the TypeCode names, so a
		/// value of another type makes that cast throw.
		/// </summary>
		object GetValue(string v, System.TypeCode type);
		void SetValue(string v, System.TypeCode type, object tvalue);
		bool IsMutable(string v, System.TypeCode type);
	}
}
