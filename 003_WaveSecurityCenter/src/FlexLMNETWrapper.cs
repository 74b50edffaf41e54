/*
 * Loads the FlexLMNET assembly, creates one instance of its wrapper type and caches that type's
 * property and method handles, so each public member here forwards to that shared instance by
 * reflection. The constructor has to complete first, because every forwarder invokes through the
 * cached handles and the instance it created.
 */
using System;
using System.Reflection;

namespace Wave.SecurityCenter
{
  public class FlexLMNETWrapper
  {
    private Object obj	 = null;
    private Assembly asm = null;

    private PropertyInfo _isInitialized = null;
    private PropertyInfo _ProductName = null;

    private MethodInfo _LM_LicenseFlow = null;
    private MethodInfo _LM_MapErrToString = null;
    private MethodInfo _LM_InstallDemoLicense = null;
    private MethodInfo _LM_LicenseIsExist = null;

    public bool isInitialized { get { return (bool)_isInitialized.GetValue( obj, null ); } }
    public String ProductName { set { _ProductName.SetValue( obj, value, null ); } }

    private Type type = null;

    public FlexLMNETWrapper()
    {
      asm = Assembly.Load( "FlexLMNET, Version=1.0.0.*, Culture=neutral" );
      type = asm.GetType( "FlexLMNET.FlexLMNETWrapper" );
      obj =  Activator.CreateInstance( type );

      _isInitialized = type.GetProperty( "isInitialized" ); 
      _ProductName = type.GetProperty( "ProductName" );
      _LM_LicenseFlow = type.GetMethod( "LM_LicenseFlow" );
      _LM_MapErrToString = type.GetMethod( "LM_MapErrToString" );
      _LM_InstallDemoLicense = type.GetMethod( "LM_InstallDemoLicense" );
      _LM_LicenseIsExist = type.GetMethod( "LM_LicenseIsExist" );
    }

    public Int64 LM_LicenseFlow( String regFeatureName, String regPath, String GTLURL )
    {
      Object[] param = { regFeatureName, regPath, GTLURL };
      // Invoke returns the result boxed, so the cast succeeds only if the target method returns
      // exactly an Int64.
      return (Int64)this._LM_LicenseFlow.Invoke( obj, param );
    }

    public void LM_MapErrToString( Int64 rc, out String errString )
    {
      String res = "";
      // If the target's second parameter is by-reference, Invoke writes its output back into this
      // array, which is why param[1] is read afterwards instead of res.
      Object[] param = { rc, res };
      this._LM_MapErrToString.Invoke( obj, param );
      errString = param[1] as String;
    }

    public Int64 LM_InstallDemoLicense( String regFeatureName, String regPath )
    {
      Object[] param = { regFeatureName, regPath };
      return (Int64)this._LM_InstallDemoLicense.Invoke( obj, param );
    }
  }
}
