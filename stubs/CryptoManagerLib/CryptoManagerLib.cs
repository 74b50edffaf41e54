// Stand-in for the crypto-manager COM server (interop namespace CryptoManagerLib): deletes a key
// from the TPM key store that the migration-manager stand-in keeps (SecurityStubs.KeyStore).
using System.Runtime.InteropServices;
using SecurityStubs;

namespace CryptoManagerLib
{
    public interface ICryptoMgr
    {
        void DeleteKey(string uuid);
    }

    public class CryptoMgrClass : ICryptoMgr
    {
        public void DeleteKey(string uuid)
        {
            KeyStore store = KeyStore.Load();
            if (store.Keys.RemoveAll(k => string.Equals(k.Uuid, uuid, System.StringComparison.OrdinalIgnoreCase)) == 0)
                throw new COMException("No key " + uuid, unchecked((int)0x80090016));
            store.Save();
        }
    }
}
