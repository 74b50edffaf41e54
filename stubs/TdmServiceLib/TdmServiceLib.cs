// Stand-in for the self-encrypting-drive service's COM server (interop namespace TdmServiceLib):
// the trusted drives of this machine, kept in $SECURITY_STUBS_HOME/tdm.xml, e.g.
//   <TdmState><Drives><TrustedDriveInfo DeviceId="0" /></Drives></TdmState>
using System.Collections.Generic;
using System.Xml.Serialization;
using SecurityStubs;

namespace TdmServiceLib
{
    public class TrustedDriveInfo
    {
        [XmlAttribute] public string DeviceId;
    }

    public class TdmState
    {
        public const string File = "tdm.xml";
        public List<TrustedDriveInfo> Drives = new List<TrustedDriveInfo>();
    }

    public interface ITrustedDriveCollection
    {
        int Count { get; }
    }

    public interface ITrustedDriveManager
    {
        ITrustedDriveCollection TrustedDriveCollection { get; }
    }

    public interface TrustedDriveManager : ITrustedDriveManager
    {
    }

    class TrustedDriveCollectionClass : ITrustedDriveCollection
    {
        readonly List<TrustedDriveInfo> drives;
        public TrustedDriveCollectionClass(List<TrustedDriveInfo> drives) { this.drives = drives; }
        public int Count => drives.Count;
    }

    public class TrustedDriveManagerClass : TrustedDriveManager
    {
        public ITrustedDriveCollection TrustedDriveCollection => new TrustedDriveCollectionClass(StubStore.Load<TdmState>(TdmState.File).Drives);
    }
}
