using TdmUserCredentialsLib;

namespace Helper
{
    /// <summary>Credential objects for the drive service, made through the credential library.</summary>
    public static class DriveHelper
    {
        public static TdmServiceLib.IDriveUserCredential CreateUserCredential(string domain, string user, string password)
        {
            TdmUserCredentialsLib.IDriveUserCredential cred = new DriveUserCredentialFactoryClass().CreateDriveUserCredentialByLogonId(domain, user);
            PasswordAuthenticationFactor factor = new PasswordAuthenticationFactorClass();
            factor.Password = password;
            cred.AuthenticationFactors.Append(factor);
            return (TdmServiceLib.IDriveUserCredential)cred;
        }

        public static TdmServiceLib.IDriveUserCredential CreateUserWithoutCredential(string domain, string user)
        {
            return (TdmServiceLib.IDriveUserCredential)new DriveUserCredentialFactoryClass().CreateDriveUserCredentialByLogonId(domain, user);
        }

        public static TdmServiceLib.IAuthenticationFactorCollection CreatePasswordAuthenticationFactor(string password)
        {
            AuthenticationFactorCollection factors = new AuthenticationFactorCollectionClass();
            PasswordAuthenticationFactor factor = new PasswordAuthenticationFactorClass();
            factor.Password = password;
            factors.Append(factor);
            return (TdmServiceLib.IAuthenticationFactorCollection)factors;
        }
    }
}
