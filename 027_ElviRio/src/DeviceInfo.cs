/*
 * Reads device status from the native WxQueryStatus export and reports whether the TPM is owned by
 * the operating system. GetTPMOwnership first asks the library for the needed buffer size, then
 * allocates unmanaged memory and fetches the status block for the TPM component. It walks that
 * block's entries by byte offsets that match ExportData and DeviceStatus, and returns the raw
 * ownership byte. IsTPMManagedByOperatingSystem tests bit 1 of that byte. Errors are logged and
 * become a zero or false result rather than escaping to the caller.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ElviRio
{
    public class DeviceInfo
    {
        /// <summary>
        /// Returns the single shared instance built by the static initializer of _instance.
        /// </summary>
        public static DeviceInfo Instance
        {
            get
            {
                return _instance;
            }
        }

        #region DLL Imports
        /// <summary>
        /// Result codes of WxQueryStatus. GetTPMOwnership treats WX_BUFFER_INSUFFICIENT as the
        /// expected answer to the size query, and anything other than WX_SUCCESS from the data
        /// query as a failure.
        /// </summary>
        public enum WxReturn : int
        {
            WX_SUCCESS = 0,
            WX_DEVICE_UNAVAILABLE = 1,
            WX_INVALID_INDEX = 2,
            WX_INTERNAL_ERROR = 3,
            WX_BUFFER_INSUFFICIENT = 4,
            WX_SYSTEM_UNREADY = 5
        };

        #region Const
        /// <summary>
        /// Component selection bits that can be ORed into the nComponentBits mask passed to
        /// WxQueryStatus; DEVICEID_ALL sets all of the low 24 bits.
        /// </summary>
        private const uint DEVICEID_NONE            = 0;
        private const uint DEVICEID_TDM             = (uint)0x00000001;            //0000 0001
        private const uint DEVICEID_TPM             = (uint)0x00000002;            //0000 0010
        private const uint DEVICEID_CV              = (uint)0x00000004;            //0000 0100
        private const uint DEVICEID_FP              = (uint)0x00000008;            //0000 1000
        private const uint DEVICEID_SC              = (uint)0x00000010;            //0001 0000
        private const uint DEVICEID_CSC             = (uint)0x00000020;            //0010 0000
        private const uint DEVICEID_BIOS            = (uint)0x00000040;            //0100 0000
        private const uint DEVICEID_GINA            = (uint)0x00000080;            //1000 0000
        private const uint DEVICEID_ALL             = (uint)0x00FFFFFF;
        #endregion

        /// <summary>
        /// Called twice per query: once with a zero buffer so that pSize reports the required size,
        /// then with a buffer of that size to receive the data.
        /// </summary>
        [DllImport("DeviceStatus.dll", CharSet = CharSet.Ansi, EntryPoint = "WxQueryStatus")]
        public static extern WxReturn WxQueryStatus(UInt32 nComponentBits, IntPtr pBuffer, ref UInt32 pSize);

        #endregion

        #region Inner Class

        /// <summary>
        /// Explicit offsets let bytes 8 to 15 be read either as CV fields or as BIOS fields over
        /// the same memory. Marshal.SizeOf gives 16 bytes for this struct, and that is the stride
        /// between entries in the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DeviceStatus
        {
            [FieldOffset(0)]
            public UInt32 nIndex;

            [FieldOffset(4)]
            public UInt32 nComponentID;

            ///// Used for CV
            [FieldOffset(8)]
            public byte bIsPresent;

            [FieldOffset(9)]
            public byte bIsPowerOn;

            [FieldOffset(10)]
            public byte bIsEnabled;

            [FieldOffset(11)]
            public byte bIsOwned;

            [FieldOffset(12)]
            public byte bIsLocked;

            [FieldOffset(13)]
            public byte bReserved1;

            [FieldOffset(14)]
            public byte bReserved2;

            [FieldOffset(15)]
            public byte bReserved3;

            ///// Used for BIOS
            [FieldOffset(8)]
            public byte bIsHDPwdSupported;

            [FieldOffset(9)]
            public byte bIsHDPwdSet;

            [FieldOffset(10)]
            public byte bIsAdminPwdSupported;

            [FieldOffset(11)]
            public byte bIsAdminPwdRequired;

            [FieldOffset(12)]
            public byte bIsAdminPwdSet;

            [FieldOffset(13)]
            public byte bIsSystemPwdSupported;

            [FieldOffset(14)]
            public byte bIsSystemPwdSet;
        }

        public struct VersionInfo
        {
            public byte nMajor;
            public byte nMinor;
            public byte nPatch;
            public byte nBuild;
        }

        /// <summary>
        /// Header layout of the returned buffer: 4 bytes nTotalSize, 4 bytes VersionInfo, 4 bytes
        /// nCount, then nCount DeviceStatus entries. GetTPMOwnership reads this layout by hand with
        /// byte offsets rather than marshaling the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct ExportData
        {
            public UInt32 nTotalSize;
            public VersionInfo sVersion;
            public UInt32 nCount;

            public DeviceStatus[] aDeviceStatus;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DataNode
        {
            public UInt32 nIndex;
            public UInt32 nComponentID;
        }

        #endregion

        #region Private Members

        private static readonly DeviceInfo _instance = new DeviceInfo();
        /// <summary>
        /// Computed once so that the offset arithmetic in GetTPMOwnership follows the marshaled
        /// sizes: 4 for UInt32 and 16 for DeviceStatus.
        /// </summary>
        private static readonly int SIZEOFUINT32 = Marshal.SizeOf(typeof(UInt32));

        private static readonly int SIZEOFSTATUS = Marshal.SizeOf(typeof(DeviceStatus));

        #endregion

         /// <summary>
        /// Is TPM managed by the operating system
        /// </summary>
        /// <returns> true if TPM is managed by the operating system otherwise, false.</returns>
        public bool IsTPMManagedByOperatingSystem()
        {
            System.Diagnostics.Trace.WriteLine("ElviRio.DeviceInfo.IsTPMManagedByOperatingSystem() - Enter");
            bool result = false;

            try
            {
                int ownership = GetTPMOwnership();

                System.Diagnostics.Trace.WriteLine("GetTPMOwnership returned = " + ownership);

                // For example, ownership 3 gives 3 & 2 = 2, so the result is true, while ownership
                // 1 gives false. The 0 returned by a failed query also gives false.
                int nOffsetOwnedByOS = 1;   // bit 0 = Owned, bit 1 = OwnedByOS

                // Check the OwnedByOS bit
                if ((ownership & (1 << nOffsetOwnedByOS)) != 0)
                {
                    result = true;
                }
            }
             catch (Exception E)
             {
                 System.Diagnostics.Trace.WriteLine(E.Message + E.StackTrace);
                 WLogger.DSMLogError(E.Message + E.StackTrace);
             }
            System.Diagnostics.Trace.WriteLine("ElviRio.DeviceInfo.IsTPMManagedByOperatingSystem() - Exit - Retval = " + result);

            return result;
        }

        /// <summary>
        /// Fetches the ownership status for the TPM
        /// </summary>
        /// <returns> status mask as int.</returns>
        private int GetTPMOwnership()
        {
            int ownership = 0;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                UInt32 size = 0;
                // The first call passes no buffer and a size of 0, and the library is expected to
                // fill in size and report WX_BUFFER_INSUFFICIENT. Any other result, even
                // WX_SUCCESS, ends the method with ownership 0.
                WxReturn ret = WxQueryStatus(DEVICEID_TPM, IntPtr.Zero, ref size);
                if (ret != WxReturn.WX_BUFFER_INSUFFICIENT)
                {
                    System.Diagnostics.Trace.WriteLine("WX-DS (DeviceStatus Tester)  WxQueryStatus() failed to get the buffer size.");
                    return ownership;
                }

                // From here on, the outer finally frees this memory however the method exits.
                buffer = Marshal.AllocHGlobal((int)size);

                ret = WxQueryStatus(DEVICEID_TPM, buffer, ref size);
                if (ret != WxReturn.WX_SUCCESS)
                {
                    // Caught by the outer catch and logged, so the method returns 0 after the
                    // buffer is freed.
                    throw new Exception("WxQueryStatus() failed.");
                }

                int offset = SIZEOFUINT32;   //Move 4 bytes to skip the first UInt32 nTotalSize field in ExportData.
                offset += Marshal.SizeOf(typeof(VersionInfo));   //Move by the size of VersionInfo.

                // With 4 bytes for nTotalSize and 4 for VersionInfo, nCount sits at offset 8 and
                // the first DeviceStatus starts at offset 12.
                int nCount = Marshal.ReadInt32(buffer, offset);   //Read out the 8th byte(nCount).

                offset += SIZEOFUINT32;  //Add 4 bytes to get to the next possition after nCount.

                System.Diagnostics.Trace.WriteLine(string.Format("Total TPM Devices ({0})", nCount));

                bool bIsOwned, bIsLocked, bIsEnabled, bIsOwnedByOS;

                for (int i = 0; i < nCount; i++)
                {
                    try
                    {                       
                        // For the first entry at offset 12, nIndex and nComponentID occupy bytes
                        // 12 to 19, bIsPresent is at 20 and bIsPowerOn at 21. That puts bIsEnabled
                        // at 22, bIsOwned at 23 and bIsLocked at 24.
                        int tempOffset = offset + SIZEOFUINT32;     // Quickly skip the first UInt32 nIndex.
                        tempOffset += SIZEOFUINT32;	                // Quickly skip the second UInt32 nComponentID.

                        tempOffset++;   // Skip the ninth byte(bIsPresent).
                        tempOffset++;   // Skip the tenth byte(bIsPowerOn).

                        bIsEnabled = Marshal.ReadByte(buffer, tempOffset++) > (byte)0x00;   // Read the eleventh byte(bIsEnabled).

                        byte owned = Marshal.ReadByte(buffer, tempOffset++);                // Read the twelfth byte (bIsOwned).

                        bIsOwned = ((owned & 0x01) == 0x00) ? false : true;                 // mask with 0000 0001

                        bIsLocked = Marshal.ReadByte(buffer, tempOffset++) > (byte)0x00;     // Read the thirteenth byte(bIsLocked).

                        bIsOwnedByOS = ((owned & 0x02) == 0x00) ? false : true;              // mask with 0000 0010

                        System.Diagnostics.Trace.WriteLine(string.Format("--- TPM #{0}: Enabled ({1}), Owned ({2}), Locked ({3}), OwnedByOS ({4})", i, bIsEnabled, bIsOwned, bIsLocked, bIsOwnedByOS));

                        // Each entry overwrites this value, so the byte from the last entry whose
                        // owned byte was read is returned, with all of its bits kept.
                        ownership = owned;   // Store this value for use in the api consumer
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("WX-DS (DeviceStatus Tester)  Exception for reading data ---- " + ex.Message);
                    }
                    finally
                    {
                        // Runs even when reading an entry throws, so the next entry is still read
                        // from its own start, 16 bytes further on.
                        offset += SIZEOFSTATUS;   //Adding the size of entire DeviceStatus structure for the next iteration.
                    }
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + ex.Message);
            }
            finally
            {
                //Don't forget to free the buffer allocated from the heap!
                if( IntPtr.Zero != buffer )
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }

            // Stays 0 when either query fails or when nCount is 0.
            return ownership;
        }
    }
}
