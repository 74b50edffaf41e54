/*
 * Wraps a PolicyManager in a small interface keyed by application and key. Reads use both scopes,
 * writes go to user scope, and only the machine scope decides whether a setting is overridden.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.Configuration
{
  [Guid("2C784EF8-8317-4fd1-A7E2-CBA35EFBCED5")]
  public class SimplePolicyManager: ISimplePolicyManager
  {
    private PolicyManager manager;

    public SimplePolicyManager()
    {
      manager = new PolicyManager();
    }
    
    public object GetValue(string application, string key)
    {
      PolicyCollection collection = 
        manager.GetPolicyCollection(application, PolicyManager.Scope.BOTH);

      Policy policy = collection[key];
      return policy.Value;
    }
    
   
    public void SetValue(string application, string key, object v)
    {
      PolicyCollection collection =
        manager.GetPolicyCollection(application, PolicyManager.Scope.USER);  

      Policy policy = collection[key];
      // The policy's type code picks the cast, so v must match it or the unboxing cast throws; any
      // type code other than boolean or integer is treated as a string.
      if (policy.Type == PolicyManager.TypeCode.BOOLEAN)
      {
        ((BooleanPolicy)policy).Value = (bool)v;
      }
      else if (policy.Type == PolicyManager.TypeCode.INTEGER)
      {
        ((IntegerPolicy)policy).Value = (int)v;
      }
      else
      {
        ((StringPolicy)policy).Value = (string)v;
      } 
    } 

    public bool IsOverridden(string application, string key)
    {
      PolicyCollection collection =
        manager.GetPolicyCollection(application, PolicyManager.Scope.MACHINE);  

       Policy policy = collection[key];
       // A non-null machine-scope value counts as an override.
       return (policy.Value != null) ? true : false;
    }
  }   
}
