/*
 * Defines the COM contract for common queries that ComCommon implements, identified by its own
 * interface Guid.
 */
using System;

using System.Runtime.InteropServices;

namespace EldaNia
{
    #region ComCommon Interface
    /// <summary>
    /// The interface which exposes the Common functionality to be used in 
    /// the client UI
    /// </summary>
    [Guid("287DE1BF-9A6E-4d8e-8F46-618C6A400541")]
    public interface ICommon
    {
        #region Public Methods
        /// <summary>
        /// With no InterfaceType attribute, the interface defaults to dual, and its vtable slots
        /// follow this declaration order. Reordering, inserting or removing members here therefore
        /// changes the layout that compiled COM clients depend on.
        /// </summary>
        bool HideEncryptionTab();
        bool HideEncryptionTab(bool bRefreshCache);
        bool IsRightToLeftLanguage();
        bool IsAnyFingerPrintsEnrolled();
        /// <summary>
        /// Takes the sensor as an int, which ComCommon casts to the wrapper's SENSOR_TYPE.
        /// </summary>
        bool IsAnyFingerPrintsEnrolled(int sensor);
        bool ShouldBackupUCSForCurrentUser();
        void SetCredentialsHandle(UInt64 credentialsHandle);
        UInt32 ArchiveUCSForCurrentUser(string archivePassword, out string archiveData);
        UInt32 RestoreUCSForCurrentUser(string archivePassword, string archiveData);
        UInt32 BackupSensorForCurrentUser(string archivePassword, out string archiveData);
        UInt32 RestoreSensorForCurrentUser(string archivePassword, string archiveData);
        /// <summary>
        /// Each overload of a name such as IsAnyFingerPrintsEnrolled takes its own slot, one per
        /// declaration, in the order listed.
        /// </summary>
        bool IsAnyFingerPrintsEnrolled(bool bRefreshCache);
        bool IsAnySmartCardEnrolled();
        bool IsPreWindowsLoginEnabled();
        bool IsPreWindowsLoginEnabled(bool bRefreshCache);
        int GetNumberOfFingerPrintsEnrolled(ref UInt32 fpMask);
        int GetNumberOfFingerPrintsEnrolled(ref UInt32 fpMask, bool bRefreshCache);
        /// <summary>
        /// Passes a managed Hashtable by ref across the interface, alongside the plain-count
        /// overload that follows.
        /// </summary>
        int GetNumberOfFingerPrintSensorsPresent(ref System.Collections.Hashtable SensorInfo);
        UInt32 GetWhichFingerPrintSensorsPresent();
        int GetNumberOfFingerPrintSensorsPresent();
        int GetNumberOfSmartCardReadersPresent();
        bool BIOSSupportsPreboot();
        bool IsTDMInitialized();
        String GetUPN();
        ElviRio.USBDeviceInfo GetAttachedSmartCardInfo();
        ElviRio.USBDeviceInfo GetAttachedFingerprintReaderInfo();
        ElviRio.USBDeviceInfo GetAttachedContactlessSmartcardReaderInfo();
        bool UseRotateTransition();
        #endregion
    }
    #endregion
}
