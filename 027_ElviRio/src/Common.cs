/*
 * Answers questions about fingerprint enrollment, smart card enrollment, biometric logon policy
 * and attached readers through one process-wide object. It draws on COM components, the Winbio.dll
 * settings API, WMI device queries and the registry. COM helpers are created lazily by private
 * properties and reused, and most public methods catch their own exceptions and return a fallback
 * value instead of throwing. Several answers are cached in paired flag/value fields, and the
 * fingerprint methods share the numberOfFPsEnrolled and maskOfFPsEnrolled fields, so each sensor
 * query overwrites what earlier calls stored. Policy checks flow from the three private winBioGet
 * helpers into IsWinBioPolicyEnabled, then into EnableWinBioPolicies and
 * IsFingerprintEnrollmentUnavailable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using WizardLauncherCOMLib;
using PBMCredentialManager;

using System.Security.Cryptography;

using System.Management;
using System.Reflection;
using Admin;
using UCSManagerLib;


using System.Diagnostics;

using System.Globalization;
using TdmServiceLib;



using Microsoft.Win32;
using System.ComponentModel;

namespace ElviRio
{
    /// <summary>
    /// Sealed with a private constructor, so Instance is the only object. Every cached flag, lazily
    /// created COM helper and the stored credentials handle lives on that one instance for the life
    /// of the process.
    /// </summary>
    public sealed class Common
    {
        private static readonly Common _instance = new Common();

        /// <summary>
        /// Values of the Source out-parameter of the three WinBioGet*Setting imports. The private
        /// helpers act only on DEFAULT, POLICY and LOCAL. INVALID, or any other value, falls
        /// outside their switch and leaves the helper's defaults of enabled and local in place.
        /// </summary>
        public const uint WINBIO_SETTING_SOURCE_INVALID = 0;
        public const uint WINBIO_SETTING_SOURCE_DEFAULT = 1;
        public const uint WINBIO_SETTING_SOURCE_POLICY = 2;
        public const uint WINBIO_SETTING_SOURCE_LOCAL = 3;

        /// <summary>
        /// Compared in IsWin7OrLater with Major + Minor / 10, so version 6.1 passes and 6.0 does
        /// not.
        /// </summary>
        public const double WIN7_VERSION = 6.1;

        private Common()
        {
        }

        /// <summary>
        /// Each Winbio.dll import reports a setting as a byte Value and where it came from as
        /// Source. The helpers treat only Value == 1 as enabled, and they call these imports only
        /// after IsWin7OrLater returns true.
        /// </summary>
        [DllImport("Winbio.dll")]
        public static extern uint WinBioGetLogonSetting(out byte Value, out uint Source);

        [DllImport("Winbio.dll")]
        public static extern uint WinBioGetEnabledSetting(out byte Value, out uint Source);

        [DllImport("Winbio.dll")]
        public static extern uint WinBioGetDomainLogonSetting(out byte Value, out uint Source);

        public static Common Instance { get { return _instance; } }

        /// <summary>
        /// In each cache pair, the *_Cached flag records that the value beside it has been filled.
        /// The flag is set before the query runs, so if the query throws, the fallback written in
        /// the catch is what later calls receive until a refresh is requested.
        /// </summary>
        private bool bHideTDMPlugin_Cached = false;
        private bool bHideTDMPlugin = true;

        private bool bFingerPrintsEnrolled_Cached = false;
        private bool bFingerPrintsEnrolled = false;

        private bool bPreWindowsLoginEnabled_Cached = false;
        private bool bPreWindowsLoginEnabled = false;

        /// <summary>
        /// The count and mask are written by every method that calls
        /// GetEnrolledFingerprintsForSensorType, not only by GetNumberOfFingerPrintsEnrolled, so a
        /// cached read there returns whatever the most recent such call stored. In the mask, bit n
        /// stands for finger n, as DeleteNonWBFFingerprints reads it.
        /// </summary>
        private bool bNumberOfFPsEnrolled_Cached = false;
        private uint numberOfFPsEnrolled = 0;
        private uint maskOfFPsEnrolled = 0;

        private bool bBIOSSupportsPreboot_Cached = false;
        private bool bBIOSSupportsPreboot = false;

        /// <summary>
        /// Holds 0 until SetCredentialsHandle is called.
        /// </summary>
        private ulong _credentialsHandle;

        StartWizardClass _wizardLauncherCOMClass=null;
        /// <summary>
        /// Creates the COM object on first use and reuses it afterwards. If construction throws,
        /// the error is traced and null is returned, and the next access tries again. Callers then
        /// meet the null inside their own try blocks, where the resulting exception is caught and
        /// turned into their fallback value.
        /// </summary>
        private StartWizardClass WizardLauncherCOMClass
        {
            get
            {
                try
                {
                    if (null == _wizardLauncherCOMClass)
                    {
                        _wizardLauncherCOMClass = new StartWizardClass();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _wizardLauncherCOMClass;

            }
        }

        CBiosPasswordsClass _biosPasswordsClass = null;

        /// <summary>
        /// Same lazy, retry-while-null pattern as WizardLauncherCOMClass, returning null when
        /// construction fails.
        /// </summary>
        private CBiosPasswordsClass BiosPasswordsClass
        {
            get
            {
                try
                {
                    if (null == _biosPasswordsClass)
                    {
                        _biosPasswordsClass = new CBiosPasswordsClass();
                    }
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _biosPasswordsClass;
            }
        }


        private Ccredentials2Class _credentials2Class = null;

        /// <summary>
        /// Same lazy pattern. IsAnySmartCardEnrolled also reads this property in its finally block
        /// so it can close the instance.
        /// </summary>
        private Ccredentials2Class Credentials2Class
        {
            get
            {
                try
                {
                    if (null == _credentials2Class)
                    {
                        _credentials2Class = new Ccredentials2Class();
                    }
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _credentials2Class;
            }
        }

        Admin.CcommonClass adminCommon = null;

        /// <summary>
        /// Unlike the other lazy helpers, this getter has no try block, so a construction failure
        /// reaches the caller. GetUPN relies on its own catch for that case.
        /// </summary>
        public Admin.CcommonClass AdminCommon
        {
            get
            {
                if (null == adminCommon)
                {
                    adminCommon = new CcommonClass();
                }
                return adminCommon;
            }
        }

        private UCSManagerClass _UCSManagerClass = null;

        /// <summary>
        /// Same lazy pattern. The UCS archive, restore and backup methods all go through it and
        /// return their initial result when it yields null.
        /// </summary>
        private UCSManagerClass UCSManagerClass

        {
            get
            {
                try
                {
                    if (null == _UCSManagerClass)
                    {
                        _UCSManagerClass = new UCSManagerClass();
                    }
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                }

                return _UCSManagerClass;
            }
        }

        /// <summary>
        /// Returns false both when the COM call reports false and when it throws, including when
        /// WizardLauncherCOMClass is null. The final value is traced either way, so the trace
        /// cannot tell a failure from a genuine false.
        /// </summary>
        public bool IsCurrentUserALiveIDUser
        {
            get
            {
                bool bLiveIDUser = false;
                try
                {
                    bLiveIDUser = WizardLauncherCOMClass.IsCurrentUserALiveIDUser();
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError(e.Message + e.StackTrace);
                }

                Trace.WriteLine("WizardLauncherCOMClass.IsCurrentUserALiveIDUser() returned = " + bLiveIDUser.ToString());
                return bLiveIDUser;
            }
        }

        /// <summary>
        /// Same fallback rule as IsCurrentUserALiveIDUser: a failure reads as false.
        /// </summary>
        public bool IsLiveIDUserPresent
        {
            get
            {
                bool bLiveIDUser = false;
                try
                {
                    bLiveIDUser = WizardLauncherCOMClass.IsLiveIDUserPresent();
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    WLogger.DSMLogError(e.Message + e.StackTrace);
                }

                Trace.WriteLine("WizardLauncherCOMClass.IsLiveIDUserPresent() returned = " + bLiveIDUser.ToString());
                return bLiveIDUser;
            }
        }

        /// <summary>
        /// Reads the cached answer when one exists. Pass true to the other overload to query the
        /// drive manager again.
        /// </summary>
        public bool HideEncryptionTab()
        {
            return HideEncryptionTab(false);
        }

        /// <summary>
        /// Hides the tab unless the trusted drive manager reports at least one drive. Any COM or
        /// other failure also hides it, and that answer is cached just like a successful one.
        /// </summary>
        public bool HideEncryptionTab(bool bRefreshCache)
        {
            if (bHideTDMPlugin_Cached == true && bRefreshCache == false)
            {
                return bHideTDMPlugin;
            }

            bHideTDMPlugin_Cached = true;

            TdmServiceLib.TrustedDriveManager tdm = null;

            try
            {
                tdm = new TrustedDriveManagerClass();
                // A count of 0 hides the tab and any positive count shows it. An exception while
                // reading the collection lands in the catches below, which also hide it.
                if (tdm.TrustedDriveCollection.Count == 0)
                {
                    bHideTDMPlugin = true;
                }
                else
                {
                    bHideTDMPlugin = false;
                }
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                bHideTDMPlugin = true;
                Trace.Write("Common.HideEncryptionTab() : Failure (COM Exception caught): " + e.ErrorCode.ToString("x"));
                WLogger.TDMLogError("Common.HideEncryptionTab() : Failure (COM Exception caught): " + e.ErrorCode.ToString("x"));
            }
            catch (Exception e)
            {
                bHideTDMPlugin = true;
                Trace.Write("Common.HideEncryptionTab() : Failure (Unhandled Exception caught): " + e.Message + e.StackTrace);
                WLogger.TDMLogError("Common.HideEncryptionTab() : Failure (Unhandled Exception caught): " + e.Message + e.StackTrace);
            }

            // Runs after both catch blocks. tdm is null only when construction itself threw, and
            // then there is no COM reference to release.
            if (tdm != null && System.Runtime.InteropServices.Marshal.IsComObject(tdm))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(tdm);

            return bHideTDMPlugin;
        }

        /// <summary>
        /// Tests only the prefix of the current UI culture's IETF tag: "he-IL" and "ar-SA" give
        /// true and "en-US" gives false. Any tag starting with those two letters matches, whatever
        /// follows.
        /// </summary>
        public bool IsRightToLeftLanguage()
        {
            bool bR2L = false;
            string s_CurrentUICulture = System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag;
            if (s_CurrentUICulture.StartsWith("he") || s_CurrentUICulture.StartsWith("ar"))
            {
                bR2L = true;
            }

            return bR2L;
        }

        /// <summary>
        /// This parameterless form always refreshes. The parameterless forms of HideEncryptionTab
        /// and IsPreWindowsLoginEnabled read the cache instead.
        /// </summary>
        public bool IsAnyFingerPrintsEnrolled()
        {
            return IsAnyFingerPrintsEnrolled(true);
        }

        // returns true if atleast 1 finger is enrolled in the software database
        public bool IsAnyFingerPrintsEnrolled(SENSOR_TYPE sensor)
        {
            bool bIsAnyFPEnrolled = false;

            try
            {

                // The enum value is treated as a bit and tested against the present-sensor mask.
                // With a sensor value of 0x04 and a mask of 0x06 the AND is 0x04, so the sensor is
                // queried; with a mask of 0x02 the AND is 0 and the result stays false. An enum
                // value of 0 can never pass this test.
                uint sensorType = (uint)sensor;
                uint SupportedSensors = WizardLauncherCOMClass.WhichSensorsArePresent();

                if ((sensorType & SupportedSensors) != 0)
                {
                    // Overwrites the shared count and mask, which a later cached
                    // GetNumberOfFingerPrintsEnrolled call returns as they stand.
                    maskOfFPsEnrolled = WizardLauncherCOMClass.GetEnrolledFingerprintsForSensorType(sensorType, out numberOfFPsEnrolled);

                    if (numberOfFPsEnrolled > 0)
                    {
                        bIsAnyFPEnrolled = true;
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return bIsAnyFPEnrolled;
        }

        /// <summary>
        /// Returns false when the UCS manager cannot be created or its call throws, so false does
        /// not separate "no backup needed" from a failure.
        /// </summary>
        public bool ShouldBackupUCSForCurrentUser()
        {
            bool bShouldBackup = false;

            try
            {
                bShouldBackup = UCSManagerClass.ShouldBackupUCSForCurrentUser();
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return bShouldBackup;
        }

        /// <summary>
        /// Stores the handle that ArchiveUCSForCurrentUser, RestoreUCSForCurrentUser,
        /// BackupSensorForCurrentUser and RestoreSensorForCurrentUser pass to the UCS manager.
        /// Nothing in this class checks or releases it.
        /// </summary>
        public void SetCredentialsHandle(ulong credentialsHandle)
        {
            _credentialsHandle = credentialsHandle;
        }


        /// <summary>
        /// Deletes enrollments only for sensor types that are enum values and also bits in the
        /// present mask. The value passed to the delete call is the enum value itself, not the AND
        /// result. An exception for one type ends the loop, so later types are left untouched.
        /// </summary>
        public void DeleteEnrolledFingerprints()
        {
            try
            {
                Trace.WriteLine("DeleteEnrolledFingerprints() - Enter");

                uint SupportedSensors = WizardLauncherCOMClass.WhichSensorsArePresent();
                Trace.WriteLine("WizardLauncherCOMClass.WhichSensorsArePresent() returned = " + SupportedSensors.ToString("X"));

                uint[] sensorTypes = (uint[])Enum.GetValues(typeof(WizardLauncherCOMLib.SENSOR_TYPE));

                foreach (uint sensorLoop in sensorTypes)
                {
                    uint res = sensorLoop & SupportedSensors;
                    if (res != 0)
                    {
                        WizardLauncherCOMClass.DeleteEnrolledFingerprintsForSensorType(sensorLoop);
                    }
                }

                Trace.WriteLine("DeleteEnrolledFingerprints() - Exit");
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Passes straight through to the COM object. Failures are traced and logged but not
        /// reported to the caller.
        /// </summary>
        public void ClearWBFDatabase()
        {
            try
            {
                WizardLauncherCOMClass.ClearWBFDatabase();

            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Unlike the enum-driven methods, walks a fixed list of sensor types and queries each one
        /// without checking which sensors are present. It stops at the first type with a nonzero
        /// count, leaving that type's count and mask in the shared fields; when none has fingers,
        /// the fields hold the last type's values. An exception in any query ends the scan with
        /// false.
        /// </summary>
        public bool IsAnyNonWBFFingersEnrolled()
        {
            bool bIsAnyFPEnrolled = false;

            try
            {
                //STREAMING BRALAZO                    - 0x00
                //NON_DEVLIN_VERIFONE_BRALAZO          - 0x01
                //ATMEL                             - 0x02
                // STREAMING SGX                    - 0x04     
                // MOC                              - 0x08     
                // VERIFONE                         - 0x10     
                // MDC                              - 0x20     
                // STREAMING 3M                     - 0x40


                uint[] sensorTypes = { 0x00, 0x01, 0x02, 0x04, 0x08, 0x10, 0x20 };


                foreach (uint sensor in sensorTypes)
                {
                    maskOfFPsEnrolled = WizardLauncherCOMClass.GetEnrolledFingerprintsForSensorType(sensor, out numberOfFPsEnrolled);
                    // The per-type count goes to the error log on every pass, not only when
                    // something fails.
                    WLogger.DSMLogError("GetEnrolledFingerprintsForSensorType( " + sensor.ToString() + ") Returned = " + numberOfFPsEnrolled.ToString());

                    Trace.WriteLine("GetEnrolledFingerprintsForSensorType( " + sensor.ToString() + ") Returned = " + numberOfFPsEnrolled.ToString());

                    if (numberOfFPsEnrolled > 0)
                    {
                        bIsAnyFPEnrolled = true;
                        break;
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            return bIsAnyFPEnrolled;
        }

        /// <summary>
        /// For each type in the same fixed list, reads the enrolled-finger mask, deletes that
        /// type's enrollments through the wizard launcher, and then deletes each finger set in the
        /// mask from the preboot store. The mask is read before the delete call, and the preboot
        /// loop uses that saved mask.
        /// </summary>
        public void DeleteNonWBFFingerprints()
        {

            try
            {
                Trace.WriteLine("DeleteNonWBFFingerprints() - Enter");
                //STREAMING BRALAZO                    - 0x00
                //NON_DEVLIN_VERIFONE_BRALAZO          - 0x01
                //ATMEL                             - 0x02
                // STREAMING SGX                    - 0x04     
                // MOC                              - 0x08     
                // VERIFONE                         - 0x10     
                // MDC                              - 0x20     
                // STREAMING 3M                     - 0x40


                uint[] sensorTypes = { 0x00, 0x01, 0x02, 0x04, 0x08, 0x10, 0x20 };


                int retVal;
                foreach (uint sensor in sensorTypes)
                {
                    maskOfFPsEnrolled = WizardLauncherCOMClass.GetEnrolledFingerprintsForSensorType(sensor, out numberOfFPsEnrolled);

                    Trace.WriteLine
                        (
                                    "GetEnrolledFPsForSensorType " +
                                    sensor.ToString() +
                                    " returned = " +
                                    numberOfFPsEnrolled.ToString() +
                                    " Fingers"
                        );

                    Trace.WriteLine("Calling DeleteFP for sensor = " + sensor.ToString());

                    WizardLauncherCOMClass.DeleteEnrolledFingerprintsForSensorType(sensor);

                    // Walks bits 0 to 9 and passes the bit index as the finger number. A mask of
                    // 0x05 gives preboot deletes for fingers 0 and 2; bits above 9 are ignored.
                    for (int finger = 0; finger < 10; finger++)
                    {
                        int fingerMask = (int)maskOfFPsEnrolled & (1 << finger);

                        if (fingerMask != 0)
                        {
                            int pbmFinger = finger;

                            Trace.WriteLine("Calling Preboot.DeleteFingerPrint - Username = " + Environment.UserName + " DomainName = " + Environment.UserDomainName);

                            // Deletes for the current Windows user name and domain. The result is
                            // only traced, so a failed preboot delete does not stop the remaining
                            // fingers or types.
                            retVal = Preboot.Instance.DeleteFingerPrint(Environment.UserName, Environment.UserDomainName, "", (int)sensor, pbmFinger, 0, 0);

                            Trace.WriteLine
                                (
                                        "Preboot.DeleteFingerPrint( sensor = " +
                                        sensor.ToString() +
                                        " finger = " +
                                        pbmFinger.ToString() +
                                        " ) returned = " +
                                        retVal.ToString()
                                 );
                        }
                    }
                }

                Trace.WriteLine("DeleteNonWBFFingerprints() - Exit");
            }
            catch (System.Exception e)
            {
                // An exception from any COM or preboot call lands here and skips the remaining
                // fingers and sensor types.
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }
        }

        /// <summary>
        /// Deletes enrollments for one fixed sensor type without first checking whether that sensor
        /// is present.
        /// </summary>
        public void DeleteAnyWBFUSHFingerprints()
        {
            try
            {
                Trace.WriteLine("DeleteAnyWBFUSHFingerprints() - Enter");

                // This value is outside the fixed lists used by IsAnyNonWBFFingersEnrolled and
                // DeleteNonWBFFingerprints, so those methods never touch it.
                uint sensorType = 64;

                Trace.WriteLine("Calling DeleteFP for sensor = " + sensorType.ToString());

                WizardLauncherCOMClass.DeleteEnrolledFingerprintsForSensorType(sensorType);

                Trace.WriteLine("DeleteAnyWBFUSHFingerprints() - Exit");
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }
        }

        // GetNumberOfFingerPrintsEnrolled gets returned only for the 1st type of sensor
        // that has non zero fingerprints enrolled

        public int GetNumberOfFingerPrintsEnrolled(ref uint fpMask)
        {
            // Always refreshes, so every call queries the COM object again.
            return GetNumberOfFingerPrintsEnrolled(ref fpMask, true);
        }


        /// <summary>
        /// When refreshing, walks the enum in its declared order, queries each present sensor type
        /// and stops at the first with a nonzero count, so the result is that type's count and mask
        /// rather than a total. For example, if two types are present with 0 and then 3 fingers,
        /// the result is 3 with the second type's mask. Without a refresh, the shared fields are
        /// returned as they stand, and another method may have written them since.
        /// </summary>
        public int GetNumberOfFingerPrintsEnrolled(ref uint fpMask, bool bRefreshCache)
        {
            Trace.WriteLine("GetNumberOfFingerPrintsEnrolled() - Enter");

            if (bNumberOfFPsEnrolled_Cached == false || bRefreshCache == true)
            {

                bNumberOfFPsEnrolled_Cached = true;

                try
                {

                    uint ui_SupportedSensors =
                        WizardLauncherCOMClass.WhichSensorsArePresent();

                    Trace.WriteLine("WizardLauncherCOMClass.WhichSensorsArePresent() returned = " + ui_SupportedSensors.ToString("X"));

                    uint[] sensorTypes = (uint[])Enum.GetValues(typeof(WizardLauncherCOMLib.SENSOR_TYPE));

                    foreach (uint sensorType in sensorTypes)
                    {
                        uint res = sensorType & ui_SupportedSensors;

                        if (res != 0)
                        {
                            maskOfFPsEnrolled = WizardLauncherCOMClass.GetEnrolledFingerprintsForSensorType(sensorType, out numberOfFPsEnrolled);

                            Trace.WriteLine("GetEnrolledFingerprintsForSensorType( " + sensorType.ToString() + ") Returned = " + numberOfFPsEnrolled.ToString());

                            if (0 < numberOfFPsEnrolled)
                                break;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // On failure both shared fields are zeroed, so the caller sees 0 with an empty
                    // mask.
                    numberOfFPsEnrolled = 0;
                    maskOfFPsEnrolled = 0;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }

            // fpMask is written on every path, whether the value came from a fresh query or from
            // the cache.
            fpMask = maskOfFPsEnrolled;

            Trace.WriteLine("GetNumberOfFingerPrintsEnrolled() - Exit");
            return (int)numberOfFPsEnrolled;
        }

        /// <summary>
        /// Counts the enum sensor types whose bit is in the present mask and adds one entry per
        /// present type to SensorInfo, keyed by the enum name, with its enrolled count as a boxed
        /// uint. Hashtable.Add throws on a key already in the table; the catch then returns 0 but
        /// leaves any entries already added. A null table fails the same way. Each query also
        /// overwrites the shared count and mask fields.
        /// </summary>
        public int GetNumberOfFingerPrintSensorsPresent(ref Hashtable SensorInfo)
        {
            int sensorCount = 0;

            try
            {
                uint ui_SupportedSensors =
                        WizardLauncherCOMClass.WhichSensorsArePresent();


                Trace.WriteLine(" WizardLauncherCOMClass.WhichSensorsArePresent() returned = " + ui_SupportedSensors.ToString());

                uint[] sensorTypes =
                    (uint[])Enum.GetValues(typeof(WizardLauncherCOMLib.SENSOR_TYPE));

                foreach (uint sensor in sensorTypes)
                {
                    uint isSensorPresent = sensor & ui_SupportedSensors;

                    Trace.WriteLine("sensor = " + sensor.ToString() + " nSensorMask = " + ui_SupportedSensors.ToString() + " IsSensorPresent (i) = " + isSensorPresent.ToString());
                    if (isSensorPresent != 0)
                    {
                        sensorCount++;

                        maskOfFPsEnrolled = WizardLauncherCOMClass.GetEnrolledFingerprintsForSensorType
                                                   (
                                                           sensor,
                                                           out numberOfFPsEnrolled
                                                   );

                        // The enum name of the value serves as the table key, so the keys follow
                        // SENSOR_TYPE names rather than any name reported by the device.
                        string sensorName = Enum.GetName(typeof(WizardLauncherCOMLib.SENSOR_TYPE), sensor);
                        SensorInfo.Add(sensorName, numberOfFPsEnrolled);


                    }

                }
            }
            catch (System.Exception e)
            {
                sensorCount = 0;
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return sensorCount;
        }

        /// <summary>
        /// Returns 0 when the COM helper is missing or throws, which looks the same as having no
        /// sensors present.
        /// </summary>
        public uint GetWhichFingerPrintSensorsPresent()
        {
            uint ui_SupportedSensors = 0;
            try
            {
                ui_SupportedSensors = WizardLauncherCOMClass.WhichSensorsArePresent();
            }
            catch
            {
            }
            return ui_SupportedSensors;
        }


        // -------------------------------------------------------------------
        // Returns count of USB fingerprint readers connected
        // -------------------------------------------------------------------
        public int GetNumberOfFingerPrintSensorsPresent()
        {
            // Counts Win32_PnPEntity devices whose ClassGuid equals BiometricDeviceClassGuid, or
            // equals UnknownClassGuid with a description containing both "finger" and "print" in
            // any case. A device also needs a Status of "OK" in any case. "USB Fingerprint Reader"
            // matches the description test, while "Finger Sensor" does not. The query and its
            // enumeration run outside the per-device try, so a WMI failure there reaches the
            // caller.
            int sensorCount = 0;

            ManagementObjectSearcher searcher =
               new ManagementObjectSearcher
               ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

            string BiometricDeviceClassGuid = "{53D29EF7-377C-4D14-864B-EB3A85769359}";
            string UnknownClassGuid = "{09E9A11D-CCB2-45ae-9BE8-65C263E60490}";

            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {
                    String d = (String)queryObj["Description"];
                    String classGuid = (String)queryObj["ClassGuid"];

                    // A null ClassGuid or a null Status skips the device without counting it.
                    if (classGuid != null)
                    {

                        if ((string.Compare(classGuid, BiometricDeviceClassGuid, true) == 0 ||
                             (string.Compare(classGuid, UnknownClassGuid, true) == 0 && d != null && d.ToLower().Contains("finger") && d.ToLower().Contains("print"))
                             )
                             )
                        {
                            Trace.WriteLine("Wave.Common GetNumberOfFingerPrintSensorsPresent ClassGUID  = " + classGuid + " Description = " +  d);
                            String st = (String)queryObj["Status"];

                            if (st != null)
                            {
                                Trace.WriteLine("Wave.Common GetNumberOfFingerPrintSensorsPresent status = " + st);
                                if (string.Compare(st, "OK", true) == 0)
                                {
                                    sensorCount++;
                                }
                            }


                        }
                    }

                }
                catch (System.Exception e)
                {
                    sensorCount = 0;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }

            return sensorCount;
        }

        // -------------------------------------------------------------------
        // Returns count of smartcard readers connected
        // -------------------------------------------------------------------
        public int GetNumberOfSmartCardReadersPresent()
        {
            // Same device walk as the fingerprint count, using SmartCardReaderClassGuid and the
            // words "smart" and "card". There is no null check on ClassGuid or Status here;
            // string.Compare ranks null below any string, so a null value simply never matches.
            int rdrCount = 0;

            ManagementObjectSearcher searcher =
               new ManagementObjectSearcher
               ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

            string SmartCardReaderClassGuid = "{50dd5230-ba8a-11d1-bf5d-0000f805f530}";
            string UnknownClassGuid = "{09E9A11D-CCB2-45ae-9BE8-65C263E60490}";

            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {

                    String d = (String)queryObj["Description"];
                    String classGuid = (String)queryObj["ClassGuid"];


                    if (string.Compare(classGuid, SmartCardReaderClassGuid, true) == 0 ||
                        (string.Compare(classGuid, UnknownClassGuid, true) == 0 && d != null && d.ToLower().Contains("smart") && d.ToLower().Contains("card")))
                    {
                        Trace.WriteLine("Wave.Common GetNumberofSCReadersPresent ClassGUID  = " + classGuid + " Description = " + d);
                        String st = (String)queryObj["Status"];
                        Trace.WriteLine("Wave.Common GetNumberofSCReadersPresent status = " + st);

                        if (string.Compare(st, "OK", true) == 0)
                        {
                            rdrCount++;
                        }
                    }

                }
                catch (System.Exception e)
                {
                    rdrCount = 0;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }
            return rdrCount;
        }

        /// <summary>
        /// Builds a single number from the OS version as Major + Minor / 10. For example, 6.1 gives
        /// 6.1 and passes, 6.0 gives 6.0 and fails, and 10.0 gives 10.0 and passes.
        /// </summary>
        private bool IsWin7OrLater() 
        {
            bool bIsWin7OrLater = false;

            double OSVersionMajor = Environment.OSVersion.Version.Major;
            double OSVersionMinor = Environment.OSVersion.Version.Minor;

            double OSVersion = OSVersionMajor + OSVersionMinor / 10;

            Trace.WriteLine("OsVersionMajor = " + OSVersionMajor.ToString() + "  OsVersionMinor = " +
                            OSVersionMinor.ToString() + " OSVersion = " + OSVersion.ToString());

            bIsWin7OrLater = (OSVersion >= WIN7_VERSION) ? true : false;

            Trace.WriteLine("IsWin7OrLater returned = " + bIsWin7OrLater.ToString());
            return bIsWin7OrLater;
        }

        /// <summary>
        /// Returns true only when all three helpers report enabled. One variable receives all three
        /// local flags, so the source information is discarded. There is no Windows 7 check here,
        /// but each helper returns true on older systems, so the result there is true.
        /// </summary>
        public bool IsWinBioPolicyEnabled()
        {
            bool bIsWinBioEnforced  = true;

            Trace.WriteLine("IsWinBioPolicyEnabled - enter");
            try
            {
                bool bTempLogonAllowed = false;

                    bool bIsWinBioEnabled = winBioGetEnabledSetting(out bTempLogonAllowed);
                    bool bIsLogonEnabled = winBioGetLogonSetting(out bTempLogonAllowed);
                    bool bIsDomainLogonEnabled = winBioGetDomainLogonSetting(out bTempLogonAllowed);

                    if (bIsWinBioEnabled && bIsLogonEnabled && bIsDomainLogonEnabled)
                    {
                        bIsWinBioEnforced = true;
                    }
                    else
                    {
                        bIsWinBioEnforced = false;
                    }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            Trace.WriteLine("IsWinBioPolicyEnabled returning = " + bIsWinBioEnforced.ToString());
            return bIsWinBioEnforced;
        }

        /// <summary>
        /// Sets IsLocalSetting to true only when all three helpers report local. A helper reports
        /// non-local only for a disabled setting whose source is DEFAULT or POLICY. For example,
        /// Enabled = 1, Logon = 0 from POLICY and Domain logon = 1 gives false with IsLocalSetting
        /// false, so EnableWinBioPolicies writes nothing. Before Windows 7 the method returns true
        /// with IsLocalSetting true.
        /// </summary>
        public bool IsWinBioPolicyEnabled(out bool IsLocalSetting)
        {
            bool bIsWinBioEnforced = true;
            IsLocalSetting = true;

            bool bIsWinBioEnabled = false;
            bool bIsLogonEnabled = false;
            bool bIsDomainLogonEnabled = false;

            bool bIsWinBioEnabledLocal = false;
            bool bIsLogonEnabledLocal = false;
            bool bIsDomainLogonEnabledLocal = false;

            Trace.WriteLine("IsWinBioPolicyEnabled - enter");
            try
            {
                if (IsWin7OrLater())
                {
                    bIsWinBioEnabled = winBioGetEnabledSetting(out bIsWinBioEnabledLocal);
                    bIsLogonEnabled = winBioGetLogonSetting(out bIsLogonEnabledLocal);
                    bIsDomainLogonEnabled = winBioGetDomainLogonSetting(out bIsDomainLogonEnabledLocal);

                    if (bIsWinBioEnabled && bIsLogonEnabled && bIsDomainLogonEnabled)
                    {
                        bIsWinBioEnforced = true;
                    }
                    else
                    {
                        bIsWinBioEnforced = false;
                    }

                    if (bIsWinBioEnabledLocal && bIsLogonEnabledLocal && bIsDomainLogonEnabledLocal)
                    {
                        IsLocalSetting = true;
                    }
                    else
                    {
                        IsLocalSetting = false;
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            Trace.WriteLine("IsWinBioPolicyEnabled returning = " + bIsWinBioEnforced.ToString());
            return bIsWinBioEnforced;
        }


        /// <summary>
        /// Writes the local WinBio registry values only when the OS is Windows 7 or later, the
        /// policy check fails, and every disabled setting was set locally. Otherwise nothing is
        /// written and true is returned. False means a registry step threw, for example when the
        /// process lacks write access to HKLM.
        /// </summary>
        public bool EnableWinBioPolicies()
        {
            bool bEnableWinBioPoliciesSuccess = true;
            Trace.WriteLine("EnableWinBioPolicies - enter");

            bool bIsLocalSetting = false;
            try
            {
                if (IsWin7OrLater() && !IsWinBioPolicyEnabled(out bIsLocalSetting))
                {
                    if (bIsLocalSetting)
                    {
                        // CreateSubKey opens the key when it exists and creates it otherwise,
                        // either way with write access.
                        Microsoft.Win32.RegistryKey wavePolicy_key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey
                                        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\WinBio");

                        if (wavePolicy_key != null)
                        {
                            wavePolicy_key.SetValue("Enabled", 1, RegistryValueKind.DWord);

                            // Sets Domain Accounts and Enabled under Credential Provider to 1,
                            // alongside the top-level Enabled value written above.
                            Microsoft.Win32.RegistryKey wavePolicy_subKey = wavePolicy_key.CreateSubKey("Credential Provider");
                            if (wavePolicy_subKey != null)
                            {
                                wavePolicy_subKey.SetValue("Domain Accounts", 1, RegistryValueKind.DWord);
                                wavePolicy_subKey.SetValue("Enabled", 1, RegistryValueKind.DWord);

                                wavePolicy_subKey.Close();
                            }

                            wavePolicy_key.Close();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
                bEnableWinBioPoliciesSuccess = false;
            }
            Trace.WriteLine("EnableWinBioPolicies returning = " + bEnableWinBioPoliciesSuccess.ToString());

            return bEnableWinBioPoliciesSuccess;
        }


        /// <summary>
        /// Returns true, with local true, when the OS is older than Windows 7, when Source is
        /// INVALID or unrecognized, or on an exception. Otherwise the result is Value == 1, and
        /// local becomes false only when the setting is off and came from DEFAULT or POLICY. For
        /// example, Value 0 from LOCAL gives false with local true, so EnableWinBioPolicies may
        /// turn the setting on.
        /// </summary>
        private bool winBioGetLogonSetting(out bool bIsLocalSetting)
        {
            bool bLogonAllowed = true;
            bIsLocalSetting = true;

            try
            {
                if (IsWin7OrLater())
                {
                    byte valueWinBioGetLogonSetting = 0;
                    uint sourceWinBioGetLogonSetting = 0;
                    
                    uint ret = WinBioGetLogonSetting(out valueWinBioGetLogonSetting, out sourceWinBioGetLogonSetting);
                    Trace.WriteLine("WinBioGetLogonSetting() returned value = " + valueWinBioGetLogonSetting.ToString() +
                                " source = " + sourceWinBioGetLogonSetting.ToString());

                    switch (sourceWinBioGetLogonSetting)
                    {
                        case WINBIO_SETTING_SOURCE_DEFAULT:
                        case WINBIO_SETTING_SOURCE_POLICY:
                        case WINBIO_SETTING_SOURCE_LOCAL:
                            {
                                Trace.WriteLine("winBioGetLogonSetting() setting bLogonAllowed to = " + valueWinBioGetLogonSetting.ToString());
                                bLogonAllowed = (valueWinBioGetLogonSetting == 1) ? true : false;
                                if (bLogonAllowed == false)
                                {
                                    bIsLocalSetting = (sourceWinBioGetLogonSetting == WINBIO_SETTING_SOURCE_LOCAL) ? true : false;
                                }

                                break;
                            }
                    }
                }

            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            Trace.WriteLine("WinBioGetLogonSetting() returned = " + bLogonAllowed);
            return bLogonAllowed;
        }


        /// <summary>
        /// Same rules as winBioGetLogonSetting, applied to the overall biometric enabled setting.
        /// </summary>
        private bool winBioGetEnabledSetting(out bool bIsLocalSetting)
        {
            bool bIsWinBioEnabled = true;
            bIsLocalSetting = true;

            try
            {
                if (IsWin7OrLater())
                {
                    byte valueWinBioGetEnabledSetting;
                    uint sourceWinBioGetEnabledSetting;
                    uint ret = WinBioGetEnabledSetting(out valueWinBioGetEnabledSetting, out sourceWinBioGetEnabledSetting);

                    switch (sourceWinBioGetEnabledSetting)
                    {
                        case WINBIO_SETTING_SOURCE_DEFAULT:
                        case WINBIO_SETTING_SOURCE_POLICY:
                        case WINBIO_SETTING_SOURCE_LOCAL:
                            {
                                bIsWinBioEnabled = (valueWinBioGetEnabledSetting == 1) ? true : false;
                                if (bIsWinBioEnabled == false)
                                {
                                    bIsLocalSetting = (sourceWinBioGetEnabledSetting == WINBIO_SETTING_SOURCE_LOCAL) ? true : false;
                                }

                                break;
                            }
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            Trace.WriteLine("WinBioGetEnabledSetting() returned = " + bIsWinBioEnabled.ToString());
            return bIsWinBioEnabled;
        }

        /// <summary>
        /// Same rules again, but the setting is read only on a domain-joined machine. On a machine
        /// outside a domain the result is true with local true, so domain logon never blocks the
        /// policy there.
        /// </summary>
        private bool winBioGetDomainLogonSetting(out bool bIsLocalSetting)
        {
            bool bIsDomainLogonSettingTrue = true;
            bIsLocalSetting = true;

            try
            {
                string DomainName;

                if (IsWin7OrLater() && WindowsController.IsMachinePartOfDomain(out DomainName))
                {
                    byte valueWinBioGetDomianLogonSetting;
                    uint sourceWinBioGetDomianLogonSetting;

                    uint ret = WinBioGetDomainLogonSetting(out valueWinBioGetDomianLogonSetting, out sourceWinBioGetDomianLogonSetting);

                    Trace.WriteLine("WinBioGetDomainLogonSetting value = " + valueWinBioGetDomianLogonSetting.ToString() +
                                    "  source = " + sourceWinBioGetDomianLogonSetting.ToString());

                    switch (sourceWinBioGetDomianLogonSetting)
                    {
                        case WINBIO_SETTING_SOURCE_DEFAULT:
                        case WINBIO_SETTING_SOURCE_POLICY:
                        case WINBIO_SETTING_SOURCE_LOCAL:
                            {
                                bIsDomainLogonSettingTrue = (valueWinBioGetDomianLogonSetting == 1) ? true : false;
                                if (bIsDomainLogonSettingTrue == false)
                                {
                                    bIsLocalSetting = (sourceWinBioGetDomianLogonSetting == WINBIO_SETTING_SOURCE_LOCAL) ? true : false;
                                }
                                break;
                            }
                    }
                }

            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            Trace.WriteLine("WinBioGetDomainLogonSetting() returned = " + bIsDomainLogonSettingTrue.ToString());
            return bIsDomainLogonSettingTrue;
        }



        /// <summary>
        /// Reads one aggregate answer from the COM object instead of walking sensor types, and
        /// leaves the shared count and mask fields untouched. A failure is cached as false until
        /// the next refresh.
        /// </summary>
        public bool IsAnyFingerPrintsEnrolled(bool bRefreshCache)
        {
            if (bFingerPrintsEnrolled_Cached == false || bRefreshCache == true)
            {
                bFingerPrintsEnrolled_Cached = true;

                try
                {
                    bFingerPrintsEnrolled = WizardLauncherCOMClass.AnyFingerPrintsEnrolled();
                }
                catch (System.Exception e)
                {
                    Trace.WriteLine(e.Message + e.StackTrace);
                    bFingerPrintsEnrolled = false;
                }
            }

            return bFingerPrintsEnrolled;
        }

        /// <summary>
        /// Counts as enrolled when the COM object reports contactless cards, or when IsUserEnrolled
        /// returns 1, 2, 4 or 5 for the current user. Any other return code on its own gives false,
        /// and so does a failure anywhere.
        /// </summary>
        public bool IsAnySmartCardEnrolled()
        {
            bool bAnyEnrolled = false;
            bool AnyCLSCsEnrolled = false;

            Trace.WriteLine("IsAnySmartCardEnrolled - enter");

            try
            {
                AnyCLSCsEnrolled = WizardLauncherCOMClass.AnyCLSCsEnrolled();
                Trace.WriteLine("WizardLauncherCOMClass.AnyCLSCsEnrolled() returned = " + AnyCLSCsEnrolled.ToString());

                int isUserEnrolled = Credentials2Class.IsUserEnrolled(string.Empty, Environment.UserName, Environment.UserDomainName);
                Trace.WriteLine("Credentials2Class.IsUserEnrolled() returned = " + isUserEnrolled.ToString());

                if ((isUserEnrolled == 1) ||	(isUserEnrolled == 2) ||   (isUserEnrolled == 4) || (isUserEnrolled == 5) || (AnyCLSCsEnrolled == true))
                {
                    bAnyEnrolled = true;
                }
                

            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                bAnyEnrolled = false;
            }
            finally
            {
                // Runs on both paths. Reading the property here may try to construct the helper
                // again if it was null, which is why it is null-checked before Close.
                Ccredentials2Class credentials = Credentials2Class;
                if (credentials != null)
                    credentials.Close();
            }

            Trace.WriteLine("IsAnySmartCardEnrolled - exit");
            return bAnyEnrolled;
        }

        public bool IsPreWindowsLoginEnabled()
        {
            return IsPreWindowsLoginEnabled(false);
        }

        public bool IsPreWindowsLoginEnabled(bool bRefreshCache)
        {
            // The cached flag is set first. If the BIOS checks return false without throwing, the
            // stored value is set to false.
            if (bPreWindowsLoginEnabled_Cached == false || bRefreshCache == true)
            {
                bPreWindowsLoginEnabled_Cached = true;

                try
                {
                    // Both BIOS checks must hold. The && skips IsSystemPasswordSet when the BIOS
                    // is not supported.
                    if (BiosPasswordsClass.IsBIOSSupported() == true &&
                        BiosPasswordsClass.IsSystemPasswordSet() == true)
                    {
                        {
                            bPreWindowsLoginEnabled = true;
                        }
                    }
                    else
                    {
                        bPreWindowsLoginEnabled = false;
                    }
                }
                catch (System.Exception e)
                {
                    bPreWindowsLoginEnabled = false;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }

            return bPreWindowsLoginEnabled;
        }

        /// <summary>
        /// Cached once per process with no refresh path: the first answer, or false after a
        /// failure, is returned for every later call.
        /// </summary>
        public bool BIOSSupportsPreboot()
        {
            if (bBIOSSupportsPreboot_Cached == false)
            {
                bBIOSSupportsPreboot_Cached = true;

                try
                {
                    {
                        bBIOSSupportsPreboot = BiosPasswordsClass.IsBIOSSupported();
                    }
                }
                catch (System.Exception e)
                {
                    bBIOSSupportsPreboot = false;
                    Trace.WriteLine(e.Message + e.StackTrace);
                }
            }

            return bBIOSSupportsPreboot;
        }

        /// <summary>
        /// Resolves the type by its assembly-qualified name and falls back to the COM ProgID. If
        /// neither resolves, Activator.CreateInstance receives null and throws, and the catch turns
        /// that into false.
        /// </summary>
        public bool IsTDMInitialized()
        {
            bool isTdmInitialized = false;
            try
            {
                Type type = Type.GetType("TdmUserInterface.CPluginInfo, TdmUserInterface") ?? Type.GetTypeFromProgID("TdmUserInterface.CPluginInfo");
                object wrapper = Activator.CreateInstance(type);

                if (wrapper != null &&
                    wrapper.GetType().GetInterface("IPbmPluginHelper") != null)
                    // casting your wrapper as IPbmPluginHelper directly will *NOT* work here as it is
                    // an interfacecast, but what you want is a QueryInterface on the _PbmPluginInfo
                    // COM object for IPbmPluginHelper, which .NET does not support directly
                {
                    Type objectType = wrapper.GetType();

                    // The method is called by name through reflection. A missing method, or a
                    // return value that is not a bool, throws and leaves the result false.
                    Object val = objectType.InvokeMember("IsPrimaryInitialized", BindingFlags.InvokeMethod, null, wrapper, null);
                                 
                    isTdmInitialized = (bool)val;
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return isTdmInitialized;
        }


        /// <summary>
        /// Starts from user@domain built from the environment, so user1 and DOMAIN1 give
        /// user1@DOMAIN1. It replaces that with whatever AdminCommon.GetUPN returns, provided the
        /// call does not throw. The replacement is taken as is, even when it is null or empty.
        /// </summary>
        public string GetUPN()
        {
            string userUPN = Environment.UserName + "@" + Environment.UserDomainName;
            try
            {
                string temp;
                AdminCommon.GetUPN(out temp);
                userUPN = temp;
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }
            return userUPN;
        }


        /// <summary>
        /// Returns the first Win32_PnPEntity whose description contains "smartcard" in any case, or
        /// null when none does. "Smart Card Reader", with a space, does not match. A null
        /// description, or any null among the five properties read, throws inside the try; the
        /// partial object is dropped and the walk moves on to the next device.
        /// </summary>
        public USBDeviceInfo GetAttachedSmartCardInfo()
        {
            USBDeviceInfo smartCardInfo = null;

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {

                    String d = (String)queryObj["Description"];
                    if (d.ToLower().Contains("smartcard") == true)
                    {
                        smartCardInfo = new USBDeviceInfo();

                        smartCardInfo.DeviceID = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                        smartCardInfo.Description = queryObj.GetPropertyValue("Description").ToString();
                        smartCardInfo.Manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                        smartCardInfo.Name = queryObj.GetPropertyValue("Name").ToString();
                        smartCardInfo.Status = queryObj.GetPropertyValue("Status").ToString();

                        break;
                    }

                }
                catch (System.Exception e)
                {
                    smartCardInfo = null;
                }
            }

            return smartCardInfo;
        }


        /// <summary>
        /// Same walk as GetAttachedSmartCardInfo, matching "fingerprint" as one word: "Fingerprint
        /// Sensor" matches and "Finger Print Reader" does not.
        /// </summary>
        public USBDeviceInfo GetAttachedFingerprintReaderInfo()
        {
            USBDeviceInfo fpReaderInfo = null;

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {

                    String d = (String)queryObj["Description"];
                    if (d.ToLower().Contains("fingerprint")) 
                    {
                        fpReaderInfo = new USBDeviceInfo();

                        fpReaderInfo.DeviceID = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                        fpReaderInfo.Description = queryObj.GetPropertyValue("Description").ToString();
                        fpReaderInfo.Manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                        fpReaderInfo.Name = queryObj.GetPropertyValue("Name").ToString();
                        fpReaderInfo.Status = queryObj.GetPropertyValue("Status").ToString();

                        break;
                    }

                }
                catch (System.Exception e)
                {
                    fpReaderInfo = null;
                }
            }

            return fpReaderInfo;
        }

        /// <summary>
        /// Collects every matching reader instead of stopping at the first. A device matches when
        /// its ClassGuid is BiometricDeviceClassGuid, or when it is UnknownClassGuid and its
        /// DeviceID contains one of the three USB identifier strings, compared in lower case. A
        /// failure on one device is traced and that device skipped. The outer catch covers the WMI
        /// query itself, so the method returns the list gathered so far rather than throwing.
        /// </summary>
        public List<USBDeviceInfo> GetAttachedFingerprintReadersInfo(String finger, String print)
        {
            List<USBDeviceInfo> readers = new List<USBDeviceInfo>();

            try
            {
                string fingerprint = "fingerprint";
                string vcpass = "vcpass";
                if (finger != null && finger.Trim().Length > 0) fingerprint = finger;
                if (print != null && print.Trim().Length > 0) vcpass = print;

                ManagementObjectSearcher searcher =
                   new ManagementObjectSearcher
                   ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

                String BiometricDeviceClassGuid = "{53D29EF7-377C-4D14-864B-EB3A85769359}";
                String UnknownClassGuid = "{09E9A11D-CCB2-45ae-9BE8-65C263E60490}";
                String Validity1 = @"USB\VID_0A5C&PID_5801";
                String Validity2 = @"USB\VID_0A5C&PID_5802";
                String Validity3 = @"USB\VID_0A5C&PID_5803";

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try 
                    {
                        String d = (String)queryObj["Description"];
                        String classGuid = (String)queryObj["ClassGuid"];
                        String deviceId  = (String)queryObj["DeviceID"];

                        if (classGuid != null)
                        {
                            if ((string.Compare(classGuid, BiometricDeviceClassGuid, true) == 0 ||
                                 (string.Compare(classGuid, UnknownClassGuid, true) == 0 && deviceId != null &&
                                 (deviceId.ToLower().Contains(Validity1.ToLower()) ||
                                  deviceId.ToLower().Contains(Validity2.ToLower()) ||
                                  deviceId.ToLower().Contains(Validity3.ToLower()))
                                 )
                                )
                                )
                            {
                                USBDeviceInfo fpReaderInfo = new USBDeviceInfo();

                                fpReaderInfo.DeviceID = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                                fpReaderInfo.Description = queryObj.GetPropertyValue("Description").ToString();
                                fpReaderInfo.Manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                                fpReaderInfo.Name = queryObj.GetPropertyValue("Name").ToString();
                                fpReaderInfo.Status = queryObj.GetPropertyValue("Status").ToString();

                                readers.Add(fpReaderInfo);

                            }
                        }

                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine(e.Message + e.StackTrace);
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return readers;
        }

        /// <summary>
        /// Like GetAttachedFingerprintReadersInfo, but matches SmartCardReaderClassGuid, or
        /// UnknownClassGuid with a description containing both substrings. The arguments smart and
        /// card replace the defaults "smart" and "card" unless they are null, empty or whitespace.
        /// </summary>
        public List<USBDeviceInfo> GetAttachedSmartCardReadersInfo(String smart, String card)
        {
            string smartcard = "smart";
            string cardreader = "card";

            List<USBDeviceInfo> readers = new List<USBDeviceInfo>();

            try
            {

                if (smart != null && smart.Trim().Length > 0) smartcard = smart;
                if (card != null && card.Trim().Length > 0) cardreader = card;

                ManagementObjectSearcher searcher =
                   new ManagementObjectSearcher
                   ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

                String SmartCardReaderClassGuid = "{50dd5230-ba8a-11d1-bf5d-0000f805f530}";
                String UnknownClassGuid = "{09E9A11D-CCB2-45ae-9BE8-65C263E60490}";

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        String d = (String)queryObj["Description"];
                        String classGuid = (String)queryObj["ClassGuid"];

                        if (classGuid != null)
                        {
                            // The description is lower-cased but the substrings are not, so a
                            // substring with upper-case letters never matches. Passing "Smart" as
                            // smart matches nothing through this branch.
                            if ((string.Compare(classGuid, SmartCardReaderClassGuid, true) == 0 ||
                                (string.Compare(classGuid, UnknownClassGuid, true) == 0 && d != null && d.ToLower().Contains(smartcard) && d.ToLower().Contains(cardreader))
                                 )
                            )
                            {
                                USBDeviceInfo smRdrInfo = new USBDeviceInfo();

                                smRdrInfo.DeviceID = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                                smRdrInfo.Description = queryObj.GetPropertyValue("Description").ToString();
                                smRdrInfo.Manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                                smRdrInfo.Name = queryObj.GetPropertyValue("Name").ToString();
                                smRdrInfo.Status = queryObj.GetPropertyValue("Status").ToString();

                                readers.Add(smRdrInfo);

                            }
                        }

                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine(e.Message + e.StackTrace);
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return readers;
        }

        /// <summary>
        /// Same walk as GetAttachedSmartCardInfo, returning the first device whose description
        /// contains "contactless" in any case.
        /// </summary>
        public USBDeviceInfo GetAttachedContactlessSmartcardReaderInfo()
        {
            USBDeviceInfo fpReaderInfo = null;

            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher
                ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                try
                {

                    String d = (String)queryObj["Description"];
                    if (d.ToLower().Contains("contactless"))
                    {
                        fpReaderInfo = new USBDeviceInfo();

                        fpReaderInfo.DeviceID = queryObj.GetPropertyValue("PNPDeviceID").ToString();
                        fpReaderInfo.Description = queryObj.GetPropertyValue("Description").ToString();
                        fpReaderInfo.Manufacturer = queryObj.GetPropertyValue("Manufacturer").ToString();
                        fpReaderInfo.Name = queryObj.GetPropertyValue("Name").ToString();
                        fpReaderInfo.Status = queryObj.GetPropertyValue("Status").ToString();

                        break;
                    }

                }
                catch (System.Exception e)
                {
                    fpReaderInfo = null;
                }
            }

            return fpReaderInfo;
        }

        /// <summary>
        /// Returns true when WMI finds no fingerprint sensor, or when the biometric policy is off
        /// and cannot be turned on here. Turning it on is tried only for local settings and a local
        /// administrator, so this check can write to the registry. For example, with one sensor,
        /// Logon disabled locally and an admin caller, EnableWinBioPolicies runs and its result
        /// decides. A failure anywhere returns false, which treats enrollment as available.
        /// </summary>
        public bool IsFingerprintEnrollmentUnavailable()
        {
            bool bIsEnrollmentUnavailable = false;
            try
            {
                bool bIsLocalSetting = false;
                int numberOfFPSensors = GetNumberOfFingerPrintSensorsPresent();
                bool bIsWinBioPolicyEnabled = IsWinBioPolicyEnabled(out bIsLocalSetting);

                if (numberOfFPSensors == 0)
                {
                    bIsEnrollmentUnavailable = true;
                }
                else if (bIsWinBioPolicyEnabled == false)
                {
                    if (bIsLocalSetting && Policy.Instance.IsLocalAdmin())
                    {
                        // EnableWinBioPolicies returns true after writing the values, so success
                        // makes enrollment available without reading the settings again.
                        bIsWinBioPolicyEnabled = Common.Instance.EnableWinBioPolicies();
                    }

                    bIsEnrollmentUnavailable = bIsWinBioPolicyEnabled ? false : true;
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
                WLogger.DSMLogError(e.Message + e.StackTrace);
            }

            return bIsEnrollmentUnavailable;
        }

        /// <summary>
        /// Returns 1 with an empty archiveData when the UCS manager is missing or the call throws;
        /// otherwise it returns the manager's own result code. It passes the handle from
        /// SetCredentialsHandle, which is 0 if that was never called.
        /// </summary>
        public uint ArchiveUCSForCurrentUser
                   (
                           string archivePassword,
                           out string archiveData
                   )
        {
            uint archiveResult = 1;
            archiveData = string.Empty;
            try
            {
                archiveResult = UCSManagerClass.ArchiveUCSForCurrentUser(_credentialsHandle,
                                                                          archivePassword,
                                                                          ref archiveData);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return archiveResult;
        }

        /// <summary>
        /// Returns 1 when the UCS manager is missing or the call throws, and the manager's own code
        /// otherwise. It uses the same stored handle as ArchiveUCSForCurrentUser.
        /// </summary>
        public uint RestoreUCSForCurrentUser
                    (
                            string archivePassword,
                            string archiveData
                    )
        {
            uint restoreResult = 1;

            try
            {
                restoreResult = UCSManagerClass.RestoreUCSForCurrentUser(_credentialsHandle,
                                                                           archivePassword,
                                                                           archiveData);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return restoreResult;
        }

        /// <summary>
        /// Same contract as ArchiveUCSForCurrentUser, but calls BackupSensorTemplate: 1 and an
        /// empty archiveData on failure.
        /// </summary>
        public uint BackupSensorForCurrentUser
                   (
                            string archivePassword,
                            out string archiveData
                   )
        {
            uint archiveResult = 1;
            archiveData = string.Empty;

            try
            {
                archiveResult = UCSManagerClass.BackupSensorTemplate(_credentialsHandle,
                                                                       archivePassword,
                                                                       ref archiveData);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return archiveResult;
        }

        /// <summary>
        /// Same contract as RestoreUCSForCurrentUser, but calls RestoreSensorTemplate with the
        /// stored handle.
        /// </summary>
        public uint RestoreSensorForCurrentUser
                    (
                            string archivePassword,
                            string archiveData
                    )
        {
            uint restoreResult = 1;

            try
            {
                restoreResult = UCSManagerClass.RestoreSensorTemplate(_credentialsHandle,
                                                                        archivePassword,
                                                                        archiveData);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e.Message + e.StackTrace);
            }

            return restoreResult;
        }


        public bool UseRotateTransition()
        {
            // always false.
           return false;
        }

    }
}
