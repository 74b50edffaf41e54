/*
 * Exposes a set of common machine and user queries to COM callers through the ICommon interface.
 * It does this by forwarding every call unchanged to one ElviRio.Common object read from its
 * Instance member. Arguments, including out and ref parameters, go straight to the wrapper, and
 * its results come back as they are. The only conversion is the int-to-enum cast in the sensor
 * overload. No state is kept here beyond that one reference, so the bRefreshCache overloads just
 * pass the flag along and any caching is the wrapper's business.
 */
using System;

using System.Runtime.InteropServices;


namespace EldaNia
{
    #region ComCommon Class

    /// <summary>
    /// The Guid gives this COM class a fixed CLSID. ClassInterfaceType.None stops a class interface
    /// from being generated, so COM clients reach these members only through ICommon.
    /// </summary>
    [
        Guid("D01BAF80-918C-48dc-82C6-C4894E9232DB"),
        ClassInterface(ClassInterfaceType.None)
    ]
    public class ComCommon : ICommon
    {
        #region Private Members
        /// <summary>
        /// The field initializer reads this once for each ComCommon object, when the object is
        /// constructed, and every method below calls through this reference.
        /// </summary>
        ElviRio.Common m_Instance = ElviRio.Common.Instance;
        #endregion

        #region Public Methods

        public bool HideEncryptionTab()
        {
            return m_Instance.HideEncryptionTab();
        }

        public bool HideEncryptionTab(bool bRefreshCache)
        {
            return m_Instance.HideEncryptionTab(bRefreshCache);
        }

        public bool IsRightToLeftLanguage()
        {
            return m_Instance.IsRightToLeftLanguage();
        }

        public bool IsAnyFingerPrintsEnrolled()
        {
            return m_Instance.IsAnyFingerPrintsEnrolled();
        }

        public bool IsAnyFingerPrintsEnrolled(int sensor)
        {
            // COM clients pass the sensor as a plain int, which is cast to SENSOR_TYPE here. C#
            // allows this cast for any int value, including values that match no named member of
            // the enum.
            return m_Instance.IsAnyFingerPrintsEnrolled((WizardLauncherCOMLib.SENSOR_TYPE)sensor);
        }

        public bool ShouldBackupUCSForCurrentUser()
        {
            return m_Instance.ShouldBackupUCSForCurrentUser();
        }

        public void SetCredentialsHandle(UInt64 credentialsHandle)
        {
            m_Instance.SetCredentialsHandle(credentialsHandle);
        }

        /// <summary>
        /// Archive and restore share the archivePassword and archiveData parameter pair, with
        /// archiveData as out here and as input in RestoreUCSForCurrentUser. Both return the
        /// wrapper's UInt32 status instead of a bool.
        /// </summary>
        public UInt32 ArchiveUCSForCurrentUser(string archivePassword, out string archiveData)
        {
            return m_Instance.ArchiveUCSForCurrentUser(archivePassword, out archiveData);
        }

        public UInt32 RestoreUCSForCurrentUser(string archivePassword, string archiveData)
        {
            return m_Instance.RestoreUCSForCurrentUser(archivePassword, archiveData);
        }

        public UInt32 BackupSensorForCurrentUser(string archivePassword, out string archiveData)
        {
            return m_Instance.BackupSensorForCurrentUser(archivePassword, out archiveData);
        }

        public UInt32 RestoreSensorForCurrentUser(string archivePassword, string archiveData)
        {
            return m_Instance.RestoreSensorForCurrentUser(archivePassword, archiveData);
        }

        public bool IsAnyFingerPrintsEnrolled(bool bRefreshCache)
        {
            return m_Instance.IsAnyFingerPrintsEnrolled(bRefreshCache);
        }

        public bool IsAnySmartCardEnrolled()
        {
            return m_Instance.IsAnySmartCardEnrolled();
        }

        public bool IsPreWindowsLoginEnabled()
        {
            return m_Instance.IsPreWindowsLoginEnabled();
        }

        public bool IsPreWindowsLoginEnabled(bool bRefreshCache)
        {
            return m_Instance.IsPreWindowsLoginEnabled(bRefreshCache);
        }

        /// <summary>
        /// fpMask is passed by ref, so the wrapper can read the caller's value and also write a new
        /// one back. The int return value is the wrapper's own result.
        /// </summary>
        public int GetNumberOfFingerPrintsEnrolled(ref UInt32 fpMask)
        {
            return m_Instance.GetNumberOfFingerPrintsEnrolled(ref fpMask);
        }

        public int GetNumberOfFingerPrintsEnrolled(ref UInt32 fpMask, bool bRefreshCache)
        {
            return m_Instance.GetNumberOfFingerPrintsEnrolled(ref fpMask, bRefreshCache);
        }

        /// <summary>
        /// The Hashtable is passed by ref, so after the call the caller's variable may refer to a
        /// table that the wrapper filled or replaced.
        /// </summary>
        public int GetNumberOfFingerPrintSensorsPresent(ref System.Collections.Hashtable SensorInfo)
        {
            return m_Instance.GetNumberOfFingerPrintSensorsPresent(ref SensorInfo);
        }

        public UInt32 GetWhichFingerPrintSensorsPresent()
        {
            return m_Instance.GetWhichFingerPrintSensorsPresent();
        }

        public int GetNumberOfFingerPrintSensorsPresent()
        {
            return m_Instance.GetNumberOfFingerPrintSensorsPresent();
        }

        public int GetNumberOfSmartCardReadersPresent()
        {
            return m_Instance.GetNumberOfSmartCardReadersPresent();
        }

        public bool BIOSSupportsPreboot()
        {
            return m_Instance.BIOSSupportsPreboot();
        }

        public bool IsTDMInitialized()
        {
            return m_Instance.IsTDMInitialized();
        }

        public String GetUPN()
        {
            return m_Instance.GetUPN();
        }

        public ElviRio.USBDeviceInfo GetAttachedSmartCardInfo()
        {
            return m_Instance.GetAttachedSmartCardInfo();
        }

        public ElviRio.USBDeviceInfo GetAttachedFingerprintReaderInfo()
        {
            return m_Instance.GetAttachedFingerprintReaderInfo();
        }

        public ElviRio.USBDeviceInfo GetAttachedContactlessSmartcardReaderInfo()
        {
            return m_Instance.GetAttachedContactlessSmartcardReaderInfo();
        }

        public bool UseRotateTransition()
        {
            return m_Instance.UseRotateTransition();
        }

        #endregion
    }
    #endregion
}
