// Stand-in for the licence manager's .NET assembly FlexLMNET (FlexLMNET.FlexLMNETWrapper), which
// 012 calls directly, 014 calls for its lite-feature check and 014's Wave.SecurityCenter.FlexLMNETWrapper
// reaches by reflection ("FlexLMNET, Version=1.0.0.*"). No licence server or vendor key exists here,
// so it grants nothing: every check returns an error code, no demo licence is installed, and the
// settings that LM_LicenseInitiateSettings records under $SECURITY_STUBS_HOME/FlexLMNET are never
// taken as a licence.
using System;
using System.IO;
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]

namespace FlexLMNET
{
    public class FlexLMNETWrapper
    {
        // Error codes as the licence manager reports them (0 would be success; nothing returns it).
        private const long LM_NOCONFFILE = -1;
        private const long LM_NOFEATURE = -5;
        private const long LM_BADCODE = -8;
        private const long LM_CANTCONNECT = -15;
        private const long LM_NODEMO = -30;

        private string productName = "";

        private static string Home
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
                if (string.IsNullOrEmpty(home))
                    home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".security-stubs");
                return Path.Combine(home, "FlexLMNET");
            }
        }

        private static string SettingsFile { get { return Path.Combine(Home, "settings.txt"); } }

        // Licence files the manager would search: <home>/FlexLMNET/licenses/<feature>.lic
        private static string LicenseFile(string feature)
        {
            return Path.Combine(Path.Combine(Home, "licenses"), feature + ".lic");
        }

        public bool isInitialized { get { return File.Exists(SettingsFile); } }

        public string ProductName { set { productName = value ?? ""; } }

        // Records the licence search settings (folder and time); they hold no licence.
        public long LM_LicenseInitiateSettings()
        {
            Directory.CreateDirectory(Path.Combine(Home, "licenses"));
            File.WriteAllText(SettingsFile, "LicenseFolder=" + Path.Combine(Home, "licenses") + Environment.NewLine
                + "Initiated=" + DateTime.UtcNow.ToString("o") + Environment.NewLine);
            return 0;
        }

        // Looks up the feature's licence file. One that is found cannot be verified (no vendor key
        // here), so every answer is an error code.
        public long LM_LicenseIsExist(string regFeatureName, string regPath)
        {
            if (!isInitialized)
                return LM_NOCONFFILE;
            return File.Exists(LicenseFile(regFeatureName)) ? LM_BADCODE : LM_NOFEATURE;
        }

        public long LM_LicenseIsExistAndValid(string regFeatureName, string regPath)
        {
            return LM_LicenseIsExist(regFeatureName, regPath);
        }

        // Online activation: there is no licence server to reach.
        public long LM_LicenseFlow(string regFeatureName, string regPath, string GTLURL)
        {
            long rc = LM_LicenseIsExistAndValid(regFeatureName, regPath);
            return rc == LM_NOCONFFILE ? rc : LM_CANTCONNECT;
        }

        public long LM_InstallDemoLicense(string regFeatureName, string regPath)
        {
            return LM_NODEMO;
        }

        public void LM_MapErrToString(long rc, out string errString)
        {
            switch (rc)
            {
                case LM_NOCONFFILE: errString = "Cannot find license settings (not initiated)"; break;
                case LM_NOFEATURE: errString = "No such feature exists"; break;
                case LM_BADCODE: errString = "Invalid license key (cannot be verified)"; break;
                case LM_CANTCONNECT: errString = "Cannot connect to license server"; break;
                case LM_NODEMO: errString = "No demo license available" + (productName.Length > 0 ? " for " + productName : ""); break;
                default: errString = "License error " + rc; break;
            }
        }
    }
}
