/*
 * Builds typed policy collections for an application from policy definitions that are loaded once,
 * at construction, and keyed by application name per scope. A request picks that scope's
 * definition, creates a settings manager for the scope, and turns the value name of the definition
 * and of each part into a Boolean, integer or string policy. For the combined scope, machine
 * policies come first; a user policy is added when no machine policy shares its key, or replaces
 * one whose Value is null.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Wave.Configuration.Admin;
using System.Windows.Forms;

namespace Wave.Configuration
{
    [Guid("265EE2EB-6169-4081-9F37-3A59E9611460")]
        public class PolicyManager : IPolicyManager
    {
        Hashtable _machine_hash;
        Hashtable _user_hash;

        /// <summary>
        /// Definition tables keyed by ApplicationName; the constructor fills them, and the methods
        /// here only read from them.
        /// </summary>
        Hashtable _user_policy_definitions;
        Hashtable _machine_policy_definitions;

        public enum Scope { USER, MACHINE, BOTH }
            public enum TypeCode { BOOLEAN, STRING, INTEGER }

        public PolicyManager()
        {
            _machine_hash = new Hashtable();
            _user_hash = new Hashtable();

            _user_policy_definitions = new Hashtable();
            _machine_policy_definitions = new Hashtable();
            // Any failure while loading is written to the event log with ID 201 and swallowed,
            // leaving the tables with whatever was added before it; Hashtable.Add also throws on a
            // repeated application name, which ends loading at that point.
            try
            {
                PolicyAdministrator pa = new PolicyAdministrator();
                PolicyDefinitionCollection[] user_policy_defs = pa.GetUserPolicyDefinitionCollections();
                for (int i = 0; i < user_policy_defs.Length; i++)
                    _user_policy_definitions.Add(user_policy_defs[i].ApplicationName, user_policy_defs[i]);

                PolicyDefinitionCollection[] machine_policy_defs = pa.GetMachinePolicyDefinitionCollections();
                for (int i = 0; i < machine_policy_defs.Length; i++)
                    _machine_policy_definitions.Add(machine_policy_defs[i].ApplicationName, machine_policy_defs[i]);
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("Wave TCG Client Services", "Failed processing policies, error message: " + ex.Message, System.Diagnostics.EventLogEntryType.Error, 201);
            }
        }
        /// <summary>
        /// An application with no user definition gives a null def, so reading its names throws;
        /// the combined scope catches this only for the user side.
        /// </summary>
        private PolicyCollection GetUserPolicyCollection(string application)
        {
            PolicyDefinitionCollection def = _user_policy_definitions[application] as PolicyDefinitionCollection;
            ISettingsManager manager = new ComboSettingsManager(Names.Company, def.ApplicationName, def.ExecutableName, Scope.USER);

            PolicyCollection collection = new PolicyCollection();
            foreach (PolicyDefinition definition in def)
            {
                Policy[] policies = CreatePoliciesFromPolicyDefinition(definition, manager);
                for (int i = 0; i < policies.Length; i++)
                    collection.Add(policies[i]);
            }
            return collection;
        }
        private PolicyCollection GetMachinePolicyCollection(string application)
        {
            PolicyDefinitionCollection def = _machine_policy_definitions[application] as PolicyDefinitionCollection;
            ISettingsManager manager = new ComboSettingsManager(Names.Company, def.ApplicationName, def.ExecutableName, Scope.MACHINE);

            PolicyCollection collection = new PolicyCollection();
            foreach (PolicyDefinition definition in def)
            {
                Policy[] policies = CreatePoliciesFromPolicyDefinition(definition, manager);
                for (int i = 0; i < policies.Length; i++)
                    collection.Add(policies[i]);
            }
            return collection;
        }
        /// <summary>
        /// Adds the policy's own value name first, if present, then one entry per part in
        /// declaration order; a type string CreatePolicy does not recognise adds a null entry.
        /// </summary>
        private Policy[] CreatePoliciesFromPolicyDefinition(PolicyDefinition definition, ISettingsManager manager)
        {
            ArrayList list = new ArrayList();

            if (definition.POLICY.VALUENAME != null)
                list.Add(CreatePolicy(manager, definition.POLICY.VALUENAME.TYPE, definition.POLICY.WAVETYPE));

            if (definition.POLICY.PART != null)
                foreach (PART part in definition.POLICY.PART)
                    list.Add(CreatePolicy(manager, part.VALUENAME.TYPE, part.WAVETYPE));

            Policy[] array = new Policy[list.Count];
            for (int i = 0; i < list.Count; i++)
                array[i] = list[i] as Policy;
            return array;
        }
        /// <summary>
        /// Reads the stored value with the matching System.TypeCode and casts it; if the read or
        /// the cast throws, the name-only constructor is used instead. Matching is case-sensitive,
        /// so "boolean" falls through and returns null.
        /// </summary>
        private Policy CreatePolicy(ISettingsManager manager, string name, string type)
        {
            Policy p = null;
            switch (type)
            {
                case "BOOLEAN":
                    try { p = new BooleanPolicy(manager, (bool)manager.GetValue(name, System.TypeCode.Boolean), name); }
                    catch { p = new BooleanPolicy(manager, name); }
                    break;
                case "INTEGER":
                    try { p = new IntegerPolicy(manager, (int)manager.GetValue(name, System.TypeCode.Int32), name); }
                    catch { p = new IntegerPolicy(manager, name); }
                    break;
                case "STRING":
                    try { p = new StringPolicy(manager, (string)manager.GetValue(name, System.TypeCode.String), name); }
                    catch { p = new StringPolicy(manager, name); }
                    break;
            }
            return p;
        }
        /// <summary>
        /// USER and MACHINE return that scope alone; any other value, BOTH, merges the two.
        /// </summary>
        public PolicyCollection GetPolicyCollection(string application, Scope scope)
        {
            if (scope == Scope.USER)
                return GetUserPolicyCollection(application);
            else
                if (scope == Scope.MACHINE)
                    return GetMachinePolicyCollection(application);
                else
                {
                    PolicyCollection user_coll = null;
                    // A missing or failing user side is skipped, but an exception from the machine
                    // side still propagates.
                    try
                    {
                        user_coll = GetUserPolicyCollection(application);
                    }
                    catch { }
                    PolicyCollection machine_coll = GetMachinePolicyCollection(application);

                    PolicyCollection collection = new PolicyCollection();
                    foreach (Policy pol in machine_coll)
                        collection.Add(pol);

                    // Example: machine [A=1, B=null], user [B=5, C]. User B replaces the null
                    // machine B, then C is added, giving [A, B=5, C]; if machine B had held a
                    // value, user B would be dropped.
                    if (user_coll != null)
                        foreach (Policy pol in user_coll)
                        {
                            Policy p = null;
                            foreach (Policy m in collection)
                                if (m.Key == pol.Key) { p = m; break; }
                            if (p == null)
                                collection.Add(pol);
                            else
                                if (p.Value == null)
                                {
                                    // Removing and re-adding moves the replaced key to the end of
                                    // the collection.
                                    collection.Remove(p);
                                    collection.Add(pol);
                                }
                        }
                    return collection;
                }
        }

    }

}
