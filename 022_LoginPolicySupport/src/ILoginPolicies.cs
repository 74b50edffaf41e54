using System.Runtime.InteropServices;

namespace LoginPolicySupport
{
  //GUID is required to QI the object - generate a new GUID for each release
  //To generate a new GUID - run 'guidgen.exe' from the .NET SDK
  //A TypeInfo class needs to be created from .NET as well -
  //	regasm usage /tlb <FileName>
  //
  //at this point - the TypeLib has been registered - the COM object is now ready to install
  //DispId lets the COM know what order the functions appear in.
  [GuidAttribute("931257D0-3B95-4434-A6BA-A77B51306148")]
      public interface ILoginPolicies
  {
    /// <summary>
    /// Callers that bind late depend on these DispIds; renumbering or reusing one breaks existing
    /// clients.
    /// </summary>
    [DispId(1)]
    void PreserveCAD();

	[DispId(2)]
		void RestoreCAD();
    [DispId(3)]
      bool SecureLoginEnabled();
    /// <summary>
    /// Writes under HKLM, so it needs rights to create or write the Common key.
    /// </summary>
    [DispId(4)]
      void EnableSecureLogin();

	[DispId(5)]
		void SetLogonAuthPolicy();
  }
}
