// Stand-in for the TPM's WMI provider (root\CIMV2\Security\MicrosoftTpm:Win32_Tpm): one instance
// when a TPM is present, its methods working on the TPM stand-in's state (SecurityStubs.TpmState).
// Physical-presence requests stay pending until TpmState.Boot (the next start) carries them out.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SecurityStubs;

namespace Wmi
{
    [WmiClass(@"root\CIMV2\Security\MicrosoftTpm", "Win32_Tpm")]
    class Win32_Tpm : WmiClass
    {
        const uint E_INVALIDARG = 0x80070057, TPM_E_CLEAR_DISABLED = 0x80280005, TBS_E_OWNERAUTH_NOT_FOUND = 0x80284015;

        public override IEnumerable<IDictionary<string, object>> Instances()
        {
            TpmState s = TpmState.Load();
            if (s.Present)
                yield return new Dictionary<string, object> { { "PhysicalPresenceVersionInfo", s.PhysicalPresenceVersionInfo } };
        }

        protected override IDictionary<string, string[]> Methods => new Dictionary<string, string[]>
        {
            { "SetPhysicalPresenceRequest", new[] { "Request" } },
            { "GetPhysicalPresenceResponse", new string[0] },
            { "GetPhysicalPresenceTransition", new string[0] },
            { "GetOwnerAuth", new string[0] },
            { "ConvertToOwnerAuth", new[] { "OwnerPassPhrase" } },
            { "ChangeOwnerAuth", new[] { "OldOwnerAuth", "NewOwnerAuth" } },
            { "Clear", new[] { "OwnerAuth" } },
            { "DisableAutoProvisioning", new[] { "OnlyForNextBoot" } },
            { "IsAutoProvisioningEnabled", new string[0] },
            { "IsOwnerClearDisabled", new string[0] },
        };

        protected override IDictionary<string, object> Run(IDictionary<string, object> instance, string method, IDictionary<string, object> inParams)
        {
            var result = new Dictionary<string, object> { { "ReturnValue", 0u } };
            try
            {
                TpmState.Update(s =>
                {
                    switch (method)
                    {
                        case "SetPhysicalPresenceRequest":
                            uint request = System.Convert.ToUInt32(inParams["Request"]);
                            if (request > 22) result["ReturnValue"] = E_INVALIDARG;
                            else s.PendingRequest = (int)request;
                            break;
                        case "GetPhysicalPresenceResponse":
                            result["Request"] = (uint)s.LastRequest;
                            result["Response"] = (uint)s.LastResponse;
                            break;
                        case "GetPhysicalPresenceTransition":
                            result["Transition"] = s.PendingRequest != 0 ? 2u : 0u;
                            break;
                        case "GetOwnerAuth":
                            if (s.Owned && s.OwnedByOs) result["OwnerAuth"] = s.OwnerAuth;
                            else result["ReturnValue"] = TBS_E_OWNERAUTH_NOT_FOUND;
                            break;
                        case "ConvertToOwnerAuth":
                            result["OwnerAuth"] = TpmState.AuthOf((string)inParams["OwnerPassPhrase"]);
                            break;
                        case "ChangeOwnerAuth":
                            s.CheckOwnerAuth((string)inParams["OldOwnerAuth"]);
                            s.OwnerAuth = (string)inParams["NewOwnerAuth"];
                            break;
                        case "Clear":
                            if (s.OwnerClearDisabled) { result["ReturnValue"] = TPM_E_CLEAR_DISABLED; break; }
                            s.CheckOwnerAuth((string)inParams["OwnerAuth"]);
                            s.Clear();
                            s.Enabled = s.Activated = false;
                            break;
                        case "DisableAutoProvisioning":
                            if (!System.Convert.ToBoolean(inParams["OnlyForNextBoot"])) s.AutoProvisioning = false;
                            break;
                        case "IsAutoProvisioningEnabled":
                            result["IsAutoProvisioningEnabled"] = s.AutoProvisioning;
                            break;
                        case "IsOwnerClearDisabled":
                            result["IsOwnerClearDisabled"] = s.OwnerClearDisabled;
                            break;
                    }
                });
            }
            catch (COMException e)
            {
                result["ReturnValue"] = (uint)e.ErrorCode;
            }
            return result;
        }
    }
}
