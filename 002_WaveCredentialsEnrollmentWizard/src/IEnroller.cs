using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Security.Tests")]

namespace Wave.CredentialsEnrollmentWizard
{
    /// <summary>
    /// What the wizard asks of a credentials enroller (implemented by BralazoManager).
    /// </summary>
    internal interface IEnroller
    {
        BraneFen.EnrollStatus GetEnrollStatus();
        bool EnrollUser(string username, string domain, string passphrase);
        bool EnrollUser(string username, string domain, byte[] hash);
        bool DeleteUser(string username, string domain);
        bool IsUserEnrolled(string username, string domain);
        bool VerifyPassphrase(string username, string domain, string passphrase);
        bool VerifyPassphrase(string username, string domain, string passphrase, out bool bMatchedFP);
        bool GetPassphrase(string username, string domain, byte[] passphrase);
        bool ChangePassphrase(string username, string domain, string newPassphrase);
        bool BeginTransaction();
        bool CommitTransaction();
        bool AbortTransaction();
        bool IsSensorWorking();
    }
}
