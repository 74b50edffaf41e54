using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Security.Tests
{
    public class AddACLEntryTests
    {
        [Fact]
        public void StartInitiatesSettingsAndLicenceStillRefused()
        {
            string home = Path.Combine(Path.GetTempPath(), "t012-" + Guid.NewGuid().ToString("N"));
            string old = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", home);
            try
            {
                typeof(AddACLEntry.LicenseInitializer).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });

                FlexLMNET.FlexLMNETWrapper flex = new FlexLMNET.FlexLMNETWrapper();
                Assert.True(flex.isInitialized);
                Assert.NotEqual(0L, flex.LM_LicenseIsExistAndValid("ESCLite7", @"SOFTWARE\Wave Systems Corp.\Common\License"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", old);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}
