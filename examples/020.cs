// 020 Wave.Configuration: plays the COM client of SimplePolicyManager / PolicyManager, the
// installer that runs ConfigurationInstaller, and the callers of the settings stores.
using System;
using System.Collections;
using Wave.Configuration;

namespace Examples
{
    public static partial class Commands
    {
        /// <summary>PolicyGet APP KEY: the effective value (machine wins over user).</summary>
        public static int PolicyGet(string[] args)
        {
            object v = new SimplePolicyManager().GetValue(args[0], args[1]);
            Console.WriteLine("{0}: {1} = {2}", args[0], args[1], PolicyText(v));
            return 0;
        }

        /// <summary>PolicySet APP KEY VALUE: writes the user's value, boxed as the policy's type.</summary>
        public static int PolicySet(string[] args)
        {
            Policy p = new PolicyManager().GetPolicyCollection(args[0], PolicyManager.Scope.USER)[args[1]];
            object v = p.Type == PolicyManager.TypeCode.BOOLEAN ? (object)bool.Parse(args[2])
                : p.Type == PolicyManager.TypeCode.INTEGER ? (object)int.Parse(args[2]) : args[2];
            new SimplePolicyManager().SetValue(args[0], args[1], v);
            Console.WriteLine("{0}: user value of {1} set to {2}", args[0], args[1], PolicyText(v));
            return 0;
        }

        /// <summary>PolicyIsOverridden APP KEY: whether the machine fixes the value.</summary>
        public static int PolicyIsOverridden(string[] args)
        {
            bool fixedByMachine = new SimplePolicyManager().IsOverridden(args[0], args[1]);
            Console.WriteLine("{0}: {1} is {2}", args[0], args[1], fixedByMachine ? "fixed by the machine" : "not fixed by the machine");
            return fixedByMachine ? 0 : 1;
        }

        /// <summary>PolicyList APP [USER|MACHINE|BOTH]: every policy with value, type, scope and mutability.</summary>
        public static int PolicyList(string[] args)
        {
            PolicyManager.Scope scope = args.Length > 1 ? (PolicyManager.Scope)Enum.Parse(typeof(PolicyManager.Scope), args[1], true) : PolicyManager.Scope.BOTH;
            PolicyCollection c = new PolicyManager().GetPolicyCollection(args[0], scope);
            Console.WriteLine("{0} ({1}): {2} policies", args[0], scope, c.Count);
            foreach (Policy p in c)
                Console.WriteLine("  {0} = {1}  type {2}, scope {3}, {4}", p.Key, PolicyText(p.Value), p.Type, p.Scope, p.Mutable ? "mutable" : "not mutable");
            return 0;
        }

        /// <summary>PolicyRemove APP KEY [USER|MACHINE]: removes the policy's value from that scope's store.</summary>
        public static int PolicyRemove(string[] args)
        {
            PolicyManager.Scope scope = args.Length > 2 ? (PolicyManager.Scope)Enum.Parse(typeof(PolicyManager.Scope), args[2], true) : PolicyManager.Scope.USER;
            new PolicyManager().GetPolicyCollection(args[0], scope)[args[1]].Remove();
            Console.WriteLine("{0}: {1} removed from the {2} store", args[0], args[1], scope);
            return 0;
        }

        /// <summary>ComboSetting APP EXE USER|MACHINE|BOTH get|mutable|set KEY TYPECODE [VALUE]: 006's layered store.</summary>
        public static int ComboSetting(string[] args)
        {
            PolicyManager.Scope scope = (PolicyManager.Scope)Enum.Parse(typeof(PolicyManager.Scope), args[2], true);
            ComboSettingsManager m = new ComboSettingsManager("Wave Systems Corp", args[0], args[1], scope);
            TypeCode type = (TypeCode)Enum.Parse(typeof(TypeCode), args[5], true);
            Wave.Configuration.Type source;
            switch (args[3].ToLowerInvariant())
            {
                case "get":
                    object v = m.GetValue(args[4], type, out source);
                    Console.WriteLine("{0} = {1} (from {2})", args[4], PolicyText(v), source);
                    return 0;
                case "mutable":
                    Console.WriteLine("{0} is {1}", args[4], m.IsMutable(args[4], type) ? "mutable" : "not mutable");
                    return 0;
                case "set":
                    m.SetValue(args[4], type, args[6], out source);
                    Console.WriteLine("{0} set to {1} (in {2})", args[4], args[6], source);
                    return 0;
            }
            return 2;
        }

        /// <summary>XmlSetting FILE get|values|exists|set|add|replace|remove|removevalue KEY [VALUE [NEWVALUE]]: the appSettings file store.</summary>
        public static int XmlSetting(string[] args)
        {
            XmlSettingsManager m = new XmlSettingsManager(args[0], true);
            string key = args[2];
            switch (args[1].ToLowerInvariant())
            {
                case "get": Console.WriteLine("{0} = {1}", key, PolicyText(m.GetValue(key))); return 0;
                case "values":
                    object[] values = m.GetValues(key, typeof(string));
                    Console.WriteLine("{0} = [{1}]", key, values == null ? "" : string.Join("|", Array.ConvertAll(values, o => (string)o)));
                    return 0;
                case "exists":
                    bool found = args.Length > 3 ? m.ValueExists(key, args[3]) : m.KeyExists(key);
                    Console.WriteLine("{0}{1} {2}", key, args.Length > 3 ? " holds " + args[3] + ":" : ":", found ? "yes" : "no");
                    return found ? 0 : 1;
                case "set": m.SetValue(key, args[3]); break;
                case "add": m.AddValues(key, args[3].Split(',')); break;
                case "replace": m.Replace(key, args[3], args[4]); break;
                case "remove": m.Remove(key); break;
                case "removevalue": m.RemoveValue(key, args[3]); break;
                default: return 2;
            }
            m.Save();
            Console.WriteLine("{0} {1}: {2} = {3}", args[0], args[1], key, PolicyText(m.GetValue(key)));
            return 0;
        }

        /// <summary>AppSetting KEY [TYPECODE]: the running program's machine settings file.</summary>
        public static int AppSetting(string[] args)
        {
            AppSettingsManager m = AppSettingsManager.GetManager();
            if (m == null)
            {
                Console.WriteLine("no machine settings file for this program");
                return 1;
            }
            TypeCode type = args.Length > 1 ? (TypeCode)Enum.Parse(typeof(TypeCode), args[1], true) : TypeCode.String;
            Console.WriteLine("{0} = {1}", args[0], PolicyText(m.GetValue(args[0], type)));
            return 0;
        }

        /// <summary>ConfigurationInstall: the installer runs ConfigurationInstaller (Install, then Commit).</summary>
        public static int ConfigurationInstall(string[] args)
        {
            ConfigurationInstaller installer = new ConfigurationInstaller();
            Hashtable state = new Hashtable();
            installer.Install(state);
            try
            {
                installer.Commit(state);
            }
            catch (Exception e)
            {
                Console.WriteLine("Commit failed: {0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
            Console.WriteLine("Commit: Wave.Configuration registered for COM");
            return 0;
        }

        static string PolicyText(object v)
        {
            return v == null ? "(null)" : v.GetType().Name + " " + v;
        }
    }
}
