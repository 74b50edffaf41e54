using System;
using acpi_vista;

namespace Examples
{
    /// <summary>005 acpivista: plays the native COM client of commandTPM (physical-presence requests).</summary>
    public static partial class Commands
    {
        /// <summary>Is a physical-presence-capable TPM present.</summary>
        public static int TpmAvailable(string[] args)
        {
            bool available = new commandTPM().isTPMAvailable();
            Console.WriteLine("isTPMAvailable: " + available);
            return available ? 0 : 1;
        }

        /// <summary>Queues a physical-presence command: TpmRequest CODE (e.g. 10 enable, 4 deactivate, 11 disable, 5 clear).</summary>
        public static int TpmRequest(string[] args)
        {
            long rc = new commandTPM().commandTPMRequest(int.Parse(args[0]));
            Console.WriteLine("commandTPMRequest(" + args[0] + "): 0x" + rc.ToString("X"));
            return rc == 0 ? 0 : 1;
        }

        /// <summary>Reads the last command's result.</summary>
        public static int TpmLastResult(string[] args)
        {
            long command, result;
            long rc = new commandTPM().GetLastCommandResult(out command, out result);
            Console.WriteLine("GetLastCommandResult: 0x" + rc.ToString("X") + ", command " + command + ", result " + result);
            return rc == 0 ? 0 : 1;
        }

        /// <summary>Plays the machine's next start: the firmware carries out the pending request.</summary>
        public static int TpmBoot(string[] args)
        {
            SecurityStubs.TpmState s = SecurityStubs.TpmState.Load();
            s.Boot();
            s.Save();
            Console.WriteLine("TPM after start: enabled " + s.Enabled + ", activated " + s.Activated + ", owned " + s.Owned);
            return 0;
        }
    }
}
