/*
 * Starts the program by creating a FlexLMNET wrapper and calling LM_LicenseInitiateSettings on it,
 * then exits.
 */
using System;

namespace AddACLEntry {
    public class LicenseInitializer {
        [STAThread]
        static void Main(string[] args) {
            FlexLMNET.FlexLMNETWrapper flexCli;
            flexCli = new FlexLMNET.FlexLMNETWrapper();
            flexCli.LM_LicenseInitiateSettings();
        }
    }
}
