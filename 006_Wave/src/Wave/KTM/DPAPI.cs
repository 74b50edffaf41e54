using System;
using System.Security.Cryptography;
using System.Text;

namespace Wave.KTM
{
	/// <summary>
	/// Protects a text for the current user (Data Protection API), as Base64.
	/// </summary>
	public class DPAPI
	{
		public static string Encrypt(string data)
		{
			return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser));
		}

		public static string Decrypt(string data)
		{
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser));
		}
	}
}
