// Stand-in for the drive service's credential library (interop namespace TdmUserCredentialsLib):
// a drive user's credential (domain, user name and its authentication factors: a password or the
// response of a challenge/response recovery), usable wherever the drive service takes one.
using System.Collections.Generic;

namespace TdmUserCredentialsLib
{
    public interface IAuthenticationFactorCollection
    {
        void Append(object factor);
    }

    public interface AuthenticationFactorCollection : IAuthenticationFactorCollection
    {
    }

    public class AuthenticationFactorCollectionClass : AuthenticationFactorCollection, TdmServiceLib.IAuthenticationFactorCollection
    {
        readonly List<object> factors = new List<object>();
        public void Append(object factor) => factors.Add(factor);
        public int Count => factors.Count;
        public object this[int index] => factors[index];
    }

    public interface IDriveUserCredential
    {
        string DomainName { get; }
        string UserName { get; }
        IAuthenticationFactorCollection AuthenticationFactors { get; }
    }

    public class DriveUserCredentialClass : IDriveUserCredential, TdmServiceLib.IDriveUserCredential
    {
        readonly AuthenticationFactorCollectionClass factors = new AuthenticationFactorCollectionClass();

        internal DriveUserCredentialClass(string domain, string user)
        {
            DomainName = domain;
            UserName = user;
        }

        public string DomainName { get; }
        public string UserName { get; }
        public IAuthenticationFactorCollection AuthenticationFactors => factors;
        TdmServiceLib.IAuthenticationFactorCollection TdmServiceLib.IDriveUserCredential.AuthenticationFactors => factors;
    }

    public interface IDriveUserCredentialFactory
    {
        IDriveUserCredential CreateDriveUserCredentialByLogonId(string domain, string user);
    }

    public interface DriveUserCredentialFactory : IDriveUserCredentialFactory
    {
    }

    /// <summary>Makes a credential for domain\user with no factor yet.</summary>
    public class DriveUserCredentialFactoryClass : DriveUserCredentialFactory
    {
        public IDriveUserCredential CreateDriveUserCredentialByLogonId(string domain, string user) => new DriveUserCredentialClass(domain, user);
    }

    public interface PasswordAuthenticationFactor : TdmServiceLib.IPasswordAuthenticationFactor
    {
    }

    public class PasswordAuthenticationFactorClass : PasswordAuthenticationFactor
    {
        public string Password { get; set; }
    }

    public interface RecoveryAuthenticationFactor : TdmServiceLib.IRecoveryAuthenticationFactor
    {
    }

    public class RecoveryAuthenticationFactorClass : RecoveryAuthenticationFactor
    {
        public string Response { get; set; }
    }
}
