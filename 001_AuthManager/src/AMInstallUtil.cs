using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace AuthManager
{
	public class AMInstallUtil
	{
		// English names of the well-known accounts and groups and their SIDs.
		static readonly Dictionary<string, WellKnownSidType> wellKnownAccounts =
			new Dictionary<string, WellKnownSidType>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Everyone", WellKnownSidType.WorldSid },
			{ "Administrators", WellKnownSidType.BuiltinAdministratorsSid },
			{ "Users", WellKnownSidType.BuiltinUsersSid },
			{ "Guests", WellKnownSidType.BuiltinGuestsSid },
			{ "Power Users", WellKnownSidType.BuiltinPowerUsersSid },
			{ "Authenticated Users", WellKnownSidType.AuthenticatedUserSid },
			{ "Interactive", WellKnownSidType.InteractiveSid },
			{ "Network", WellKnownSidType.NetworkSid },
			{ "SYSTEM", WellKnownSidType.LocalSystemSid },
			{ "LOCAL SERVICE", WellKnownSidType.LocalServiceSid },
			{ "NETWORK SERVICE", WellKnownSidType.NetworkServiceSid },
		};

		// Gives this machine's name of a well-known account or group named in English (through
		// its SID); any other name is returned as it is.
		public static string LocalizeAccountName(string accountName)
		{
			WellKnownSidType sidType;
			if(!wellKnownAccounts.TryGetValue(accountName, out sidType))
				return accountName;
			SecurityIdentifier sid = new SecurityIdentifier(sidType, null);
			return sid.Translate(typeof(NTAccount)).Value;
		}
	}
}
