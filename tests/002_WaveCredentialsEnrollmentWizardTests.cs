using System;
using System.IO;
using System.Linq;
using BraneFen;
using Wave.CredentialsEnrollmentWizard;
using Xunit;

namespace Security.Tests
{
    public class WaveCredentialsEnrollmentWizardTests
    {
        private readonly IEnroller enroller = new BralazoManager();

        public WaveCredentialsEnrollmentWizardTests()
        {
            string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", home);
        }

        private void Enrolled(string passphrase)
        {
            Assert.True(enroller.BeginTransaction());
            Assert.True(enroller.EnrollUser("Alice", "CORP", passphrase));
            Assert.True(enroller.CommitTransaction());
        }

        [Fact]
        public void EnrollUserStoresLowerCasedUserAndKeepsStatus()
        {
            Enrolled("open sesame");
            Assert.Equal(EnrollStatus.ENROLL_STATUS_SUCCESS, enroller.GetEnrollStatus());
            Assert.True(new BralazoManager().IsUserEnrolled("alice", "corp"));
            Assert.False(enroller.EnrollUser("ALICE", "corp", "other"));
            Assert.Equal(EnrollStatus.ENROLL_STATUS_USER_EXISTS, enroller.GetEnrollStatus());
        }

        [Fact]
        public void VerifyPassphraseAcceptsOnlyTheEnrolledOne()
        {
            Enrolled("open sesame");
            bool matchedFP;
            Assert.True(enroller.VerifyPassphrase("alice", "CORP", "open sesame", out matchedFP));
            Assert.False(matchedFP);
            Assert.False(enroller.VerifyPassphrase("alice", "CORP", "Open sesame"));
        }

        [Fact]
        public void GetPassphraseReturnsTheKeyOfThePassphrase()
        {
            Enrolled("open sesame");
            byte[] key = new byte[16];
            Assert.True(enroller.GetPassphrase("Alice", "Corp", key));
            Assert.Equal(Utils.CreateKeyByte_16("open sesame"), key);
        }

        [Fact]
        public void ChangePassphraseReplacesTheOldOne()
        {
            Enrolled("open sesame");
            Assert.True(enroller.ChangePassphrase("Alice", "CORP", "new words"));
            Assert.True(enroller.VerifyPassphrase("Alice", "CORP", "new words"));
            Assert.False(enroller.VerifyPassphrase("Alice", "CORP", "open sesame"));
        }

        [Fact]
        public void DeleteUserRemovesTheEnrollment()
        {
            Enrolled("open sesame");
            Assert.True(enroller.DeleteUser("Alice", "CORP"));
            Assert.False(enroller.IsUserEnrolled("Alice", "CORP"));
            Assert.False(enroller.DeleteUser("Alice", "CORP"));
        }

        [Fact]
        public void AbortTransactionDropsTheEnrollment()
        {
            Assert.True(enroller.BeginTransaction());
            Assert.True(enroller.EnrollUser("Alice", "CORP", "open sesame"));
            Assert.True(enroller.IsUserEnrolled("Alice", "CORP"));
            Assert.True(enroller.AbortTransaction());
            Assert.False(new BralazoManager().IsUserEnrolled("Alice", "CORP"));
            Assert.False(enroller.CommitTransaction());
        }

        [Fact]
        public void MissingSensorEndsInSensorNotFound()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME"), "branefen")).FullName;
            File.Create(Path.Combine(dir, "absent")).Dispose();
            Assert.False(enroller.IsSensorWorking());
            Assert.Throws<SensorNotFoundException>(() => enroller.EnrollUser("Alice", "CORP", "open sesame"));
            Assert.Throws<SensorNotFoundException>(() => enroller.BeginTransaction());
        }

        [Fact]
        public void GeneratedPassphrasesHaveNoZeroKeyBytes()
        {
            string phrase = Utils.GenPPhraseString();
            Assert.Equal(20, phrase.Length);
            Assert.True(phrase.All(c => c >= 'A' && c <= 'Z'));
            Assert.DoesNotContain((byte)0, Utils.CreateKeyByte_16(phrase));
            byte[] key = Utils.GenPPhraseKeyByte_16();
            Assert.Equal(16, key.Length);
            Assert.True(Utils.CheckNoNullVals(key));
            Assert.False(Utils.CheckNoNullVals("secret words"));
        }
    }
}
