// Stand-in for the fingerprint enrolment wizard's COM server (interop namespace WizardLauncherCOMLib):
// the sensors present and the fingers enrolled on each sensor type, kept in
// $SECURITY_STUBS_HOME/wizard.xml, e.g.
//   <WizardState><Sensors>66</Sensors><Fingers><SensorFingers Sensor="64" Mask="5" /></Fingers></WizardState>
// (sensors present as a SENSOR_TYPE bit mask; finger n enrolled = bit n of Mask).
using System.Collections.Generic;
using System.Xml.Serialization;
using SecurityStubs;

namespace WizardLauncherCOMLib
{
    public enum SENSOR_TYPE : uint
    {
        SENSOR_TYPE_BRALAZO_SECURITY_MODULE = 0x01,
        SENSOR_TYPE_AUTHENTEC_AET_AEF_COS = 0x02,
        SENSOR_TYPE_AUTHENTEC_ABL = 0x04,
        SENSOR_TYPE_LSC_AES_1610 = 0x08,
        SENSOR_TYPE_ELAN_CSA_650 = 0x10,
        SENSOR_TYPE_SYNAPTICS = 0x20,
        SENSOR_TYPE_WBF_DLL = 0x40,
        SENSOR_TYPE_WBF_SERVICE = 0x80,
    }

    public class SensorFingers
    {
        [XmlAttribute] public uint Sensor;
        [XmlAttribute] public uint Mask;
    }

    public class WizardState
    {
        public const string File = "wizard.xml";
        public uint Sensors;
        public List<SensorFingers> Fingers = new List<SensorFingers>();
        public bool LiveIdUser;
        public bool LiveIdUserPresent;
        public int ContactlessCards;

        public uint MaskOf(uint sensor)
        {
            SensorFingers f = Fingers.Find(x => x.Sensor == sensor);
            return f == null ? 0 : f.Mask;
        }
    }

    public class StartWizardClass
    {
        public bool IsCurrentUserALiveIDUser() => StubStore.Load<WizardState>(WizardState.File).LiveIdUser;
        public bool IsLiveIDUserPresent() => StubStore.Load<WizardState>(WizardState.File).LiveIdUserPresent;
        public uint WhichSensorsArePresent() => StubStore.Load<WizardState>(WizardState.File).Sensors;

        /// <summary>The mask of enrolled fingers on the sensor type; count = the number of them.</summary>
        public uint GetEnrolledFingerprintsForSensorType(uint sensorType, out uint count)
        {
            uint mask = StubStore.Load<WizardState>(WizardState.File).MaskOf(sensorType);
            count = 0;
            for (uint m = mask; m != 0; m >>= 1) count += m & 1;
            return mask;
        }

        public void DeleteEnrolledFingerprintsForSensorType(uint sensorType)
        {
            StubStore.Update<WizardState, int>(WizardState.File, s => s.Fingers.RemoveAll(f => f.Sensor == sensorType));
        }

        /// <summary>Empties the Windows Biometric Framework's template database (the WBF sensor types).</summary>
        public void ClearWBFDatabase()
        {
            const uint wbf = (uint)(SENSOR_TYPE.SENSOR_TYPE_WBF_DLL | SENSOR_TYPE.SENSOR_TYPE_WBF_SERVICE);
            StubStore.Update<WizardState, int>(WizardState.File, s => s.Fingers.RemoveAll(f => (f.Sensor & wbf) != 0));
        }

        public bool AnyFingerPrintsEnrolled() => StubStore.Load<WizardState>(WizardState.File).Fingers.Exists(f => f.Mask != 0);
        public bool AnyCLSCsEnrolled() => StubStore.Load<WizardState>(WizardState.File).ContactlessCards > 0;
    }
}
