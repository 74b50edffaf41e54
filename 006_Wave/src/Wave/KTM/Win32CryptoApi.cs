using System;
using System.Runtime.InteropServices;

namespace Wave.KTM
{
	/// <summary>
	/// The CryptoAPI functions of advapi32 that the TCG CSP is used through.
	/// </summary>
	internal static class Win32CryptoApi
	{
		[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

		[DllImport("advapi32.dll", EntryPoint = "CryptAcquireContextW", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern bool CryptAcquireContext(out IntPtr phProv, IntPtr pszContainer, string pszProvider, int dwProvType, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGetProvParam(IntPtr hProv, int dwParam, IntPtr pbData, out int pdwDataLen, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGetProvParam(IntPtr hProv, int dwParam, ref RSA_KEY_PARAMS pbData, ref int pdwDataLen, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptSetProvParam(IntPtr hProv, int dwParam, ref RSA_KEY_PARAMS pbData, int dwFlags);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptGenKey(IntPtr hProv, int Algid, int dwFlags, out IntPtr phKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptDestroyKey(IntPtr hKey);

		[DllImport("advapi32.dll", SetLastError = true)]
		internal static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);
	}
}
