/*
 * Wraps two external objects to query BIOS password state, set and verify BIOS passwords, and
 * enroll, delete, back up and restore preboot credentials such as fingerprints, contactless cards
 * and CAC/PIV cards. One shared instance, reached through Instance, creates each object lazily on
 * first use and keeps it for later calls. Most methods catch exceptions and turn them into false
 * or -1, tracing the message, while the password-setting and verify methods show a message box
 * instead. The card enrollment methods, and the fingerprint path for some sensor types, first read
 * the user's enrollment state, remove an existing enrollment if there is one, enroll, and return
 * 52 instead of 0 when a removal happened. The machine and user IDs stored by UpdatePayloadInfo
 * are read later when deleting an LSC fingerprint, so that call has to come first.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using PBMCredentialManager;
using WizardLauncherCOMLib;

namespace ElviRio
{
    /// <summary>
    /// Class to wrap enrolling, deleting, status check functionality
    /// </summary>
    public class Preboot
    {
        /// <summary>
        /// Created once when the type is initialized; every caller shares it, and with it the
        /// cached credential objects and the stored IDs below.
        /// </summary>
        private static readonly Preboot _instance = new Preboot();

        public static Preboot Instance
        {
            get
            {
                return _instance;
            }
        }

        private const int BRALAZO_SENSOR_TYPE = 5;
        private const int AUTHENTEC_SENSOR_TYPE = 2;

        /// <summary>
        /// Cached BIOS password object; stays null until the first access through
        /// BiosPasswordsClass, and stays null again if construction failed.
        /// </summary>
        private CBiosPasswordsClass biosPasswordsClass;
        private CBiosPasswordsClass BiosPasswordsClass
        {
            get
            {
                // If the constructor throws, the exception is traced and null is returned. The
                // caller's next member access then throws NullReferenceException, which each
                // caller's catch turns into its failure value; a later access tries construction
                // again.
                try
                {
                    if (biosPasswordsClass == null)
                    {
                        biosPasswordsClass = new CBiosPasswordsClass();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
                }
                return biosPasswordsClass;
            }
        }

        private Ccredentials2Class credentials2Class;
        /// <summary>
        /// Same lazy pattern as BiosPasswordsClass: the object is built on first use and kept
        /// afterwards, and if the constructor throws, null is returned and construction is retried
        /// on the next access.
        /// </summary>
        private Ccredentials2Class Credentials2Class
        {
            get
            {
                try
                {
                    if (credentials2Class == null)
                    {
                        credentials2Class = new Ccredentials2Class();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
                }
                return credentials2Class;
            }
        }

        #region Preboot BIOS Password Level Check
        /// <summary>
        /// Function to return the status of UCS Manager Component True if Preboot is enabled
        /// </summary>
        /// <returns></returns>
        public bool IsPrebootEnabled()
        {
            bool status = false;
            try
            {
                // Any exception, including one caused by a null object from a failed creation,
                // makes the method report false.
                status = BiosPasswordsClass.IsBIOSSupported();
            }
            catch (Exception ex)
            {
                status = false;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            return status;
        }

        /// <summary>
        /// Function checks if the BIOS system password has been set.
        /// </summary>
        /// <returns>true if system password is set</returns>
        public bool IsSystemPasswordSet()
        {
            bool status = false;
            try
            {
                status = BiosPasswordsClass.IsSystemPasswordSet();
            }
            catch (Exception ex)
            {
                status = false;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            return status;
        }

        /// <summary>
        /// Function checks if the BIOS administrator password has been set.
        /// </summary>
        /// <returns>true if administrator password is set</returns>
        public bool IsAdminPasswordSet()
        {
            bool status = false;
            try
            {
                // The administrator check goes through the generic IsBIOSPasswordSet with a
                // password type, while the system check above has its own method.
                status = BiosPasswordsClass.IsBIOSPasswordSet(BIOS_PASSWORD_TYPE.BIOS_PASSWORD_ADMINISTRATOR);
            }
            catch (Exception ex)
            {
                status = false;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            return status;

        }


        /// <summary>
        /// Sets the system password, passing an empty administrator password as the first argument;
        /// a status of 0 means success and any other status gives false.
        /// </summary>
        public bool CreateSystemPassword(string biosPassword)
        {
            bool result = false;
            long status = -1;

            try
            {
                status = Credentials2Class.ChangeSystemPassword("", biosPassword);

                if (status == 0)
                    result = true;
            }
            catch (Exception ex)
            {
                result = false;
                // Unlike the status checks, a failure here pops up a modal message box with the
                // stack trace and waits until the user dismisses it, then returns false.
                System.Windows.MessageBox.Show(ex.Message + ex.StackTrace);
            }

            return result;
        }

        ////
        //// Summary:
        ////     Function to set or change the system and administrator BIOS passwords.
        ////
        //// Comments:
        ////     <para>1. CCT2.0 allows setting the administrator and system password setting.
        ////     Lease Join wizard allows setting system password if CCT is in a non-administrator
        ////     mode. CCT4.0 allows changing system password when CCT is in a non-administrator
        ////     mode.</para>
        ////     <para>2. If you have CCT2.0 and lease join wizard version, use only the system
        ////     password.</para>
        ////     <para>to set the passwords correctly.</para>
        ////     <para>- admin password = empty, system password = string</para>
        ////     <para>- admin password = string, system password = empty</para>
        ////     <para>- admin password = string, system password = string</para>
        ////     <para>- admin password = string, system password = (same as admin)</para>
        ////
        //// Parameters:
        ////   adminPassword:
        ////     [optional] Administrator password
        ////
        ////   biosPassword:
        ////     System password

        public bool CreateSystemPassword(string adminPassword, string biosPassword)
        {
            bool result = false;
            long status = -1;

            try
            {
                // Both passwords go straight to ChangeSystemPassword. Only a status of 0 counts as
                // success, so a nonzero status gives false without any message.
                status = Credentials2Class.ChangeSystemPassword(adminPassword, biosPassword);

                if (status == 0)
                    result = true;
            }
            catch (Exception ex)
            {
                result = false;
                System.Windows.MessageBox.Show(ex.Message + ex.StackTrace);
            }

            return result;
        }

        public bool IsPBACVCapable()
        {
            bool result = false;
            try
            {
                // Returns the credentials object's IsCvCapable answer, or false if that call or
                // the object's creation throws.
                result = Credentials2Class.IsCvCapable();
            }
            catch (Exception ex)
            {
                result = false;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            return result;
        }

        public bool IsUSHContactlessSCReaderAvailable()
        {
            bool flag = false;
            try
            {
                int nRval = Credentials2Class.GetHIDStatus();
                // Status 0 and 1 both count as a reader being present; any other value, for
                // example -1, or an exception gives false.
                if (nRval == 0 || nRval == 1)
                    flag = true;
            }
            catch (Exception ex)
            {
                flag = false;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }

            return flag;

        }

        public bool VerifySystemPassword(string sysPassword)
        {
            bool result = false;
            try
            {
                // Checks the password through the BIOS object rather than the credentials object
                // that sets it; exceptions show a message box and return false.
                result = BiosPasswordsClass.VerifySystemPassword(sysPassword);
            }
            catch (Exception ex)
            {
                result = false;
                System.Windows.MessageBox.Show(ex.Message + ex.StackTrace);
            }
            return result;
        }

        #endregion

        #region Delete Finger Print
        /// <summary>
        /// Function to delete a finger print template
        /// </summary>
        /// <returns>0 success</returns>
        public int DeleteFingerPrint(string UserName, string DomainName,
             string SystemPassword, int SelectedSensor, int nFingerNumber, int SessionHandle, int UnitID)
        {
            // The int is cast to SENSOR_TYPE without a range check; a value with no matching case
            // reaches the default branch and returns -1.
            return DeleteFingerPrint(UserName, DomainName,
             SystemPassword, (SENSOR_TYPE)SelectedSensor, nFingerNumber, SessionHandle, UnitID);
        }

        public int DeleteFingerPrint(string UserName, string DomainName,
             string SystemPassword, SENSOR_TYPE SelectedSensor, int nFingerNumber, int SessionHandle, int UnitID)
        {
            // Stays -1 for an unknown sensor type and after any exception; 0 means success.
            int result = -1;
            bool status = false;
            try
            {
                switch (SelectedSensor)
                {
                    case SENSOR_TYPE.SENSOR_TYPE_BRALAZO_SECURITY_MODULE:
                    case SENSOR_TYPE.SENSOR_TYPE_AUTHENTEC_AET_AEF_COS:                   
                    case SENSOR_TYPE.SENSOR_TYPE_AUTHENTEC_ABL:
                        {
                            // These sensor types delete by system password, user and finger
                            // number. The boolean result maps to 0 or -1, and this is the only
                            // branch in this method that closes the credentials object afterwards.
                            status = Credentials2Class.DeleteFpHandle(SystemPassword, UserName, DomainName, nFingerNumber);
                            result = status ? 0 : -1;
                            Credentials2Class.Close();

                            break;
                        }
                    case SENSOR_TYPE.SENSOR_TYPE_LSC_AES_1610:
                        {
                            // Reads strMachineID and strUserID, which only UpdatePayloadInfo sets;
                            // without an earlier UpdatePayloadInfo call, both are null here. The
                            // return code is passed back unchanged.
                            result = Credentials2Class.DeleteFP(strMachineID, strUserID, nFingerNumber, 2);
                            break;
                        }
                    case SENSOR_TYPE.SENSOR_TYPE_ELAN_CSA_650:
                    case SENSOR_TYPE.SENSOR_TYPE_SYNAPTICS:
                        {
                            // The sensor type goes through as its int value along with the finger
                            // number, and the return code is passed back unchanged.
                            result = Credentials2Class.DeleteFingerprint(UserName, DomainName, SystemPassword, (int)SelectedSensor, nFingerNumber);
                            break;
                        }
                    // Test if this is WBF fingerprint type
                    case SENSOR_TYPE.SENSOR_TYPE_WBF_DLL:
                    case SENSOR_TYPE.SENSOR_TYPE_WBF_SERVICE:
                        {
                            // WBF deletion uses the session handle and unit ID instead of a finger
                            // number. Failure here returns 1 rather than -1, so across all
                            // branches only 0 reliably means success.
                            status = Credentials2Class.DeleteFPWBF(UserName, DomainName, SystemPassword, (int)SelectedSensor, SessionHandle, UnitID);
                            if (status)
                                result = 0;
                            else
                                result = 1;
                            break;
                        }
                    default:
                        {
                            System.Diagnostics.Trace.WriteLine("Unknown sensor type " + SelectedSensor);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                result = -1;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }

            return result;
        }
        #endregion

        public int EnrollFingerPrint(string Username, string DomainName,
          string SystemPassword, string WindowsPassword, int SelectedSensor, int fpHandle, int fpNumber, byte[] Template)
        {
            // Same unchecked int-to-enum cast as DeleteFingerPrint; an undefined value returns -1
            // from the default branch.
            return EnrollFingerPrint(Username, DomainName,
                    SystemPassword, WindowsPassword, (SENSOR_TYPE)SelectedSensor, fpHandle, fpNumber, Template);
        }

        public int EnrollFingerPrint(string Username, string DomainName,
          string SystemPassword, string WindowsPassword, SENSOR_TYPE SelectedSensor, int fpHandle, int fpNumber, byte[] Template)
        {
            int retenrval = -1;
            int nEnrolled;
            bool bEnroll = true;
            // Template is counted before the try block, so a null Template makes Count throw to
            // the caller, even for sensor types that never use the template.
            int nTemplate = Template.Count();
            // Set only when an existing enrollment was removed; it turns a final 0 into 52.
            bool isAuthTypeChanged = false;

            try
            {
                System.Diagnostics.Trace.WriteLine("EnrollFingerPrint with SelectedSensor type: " + SelectedSensor);
                switch (SelectedSensor)
                {
                    case SENSOR_TYPE.SENSOR_TYPE_BRALAZO_SECURITY_MODULE:
                    case SENSOR_TYPE.SENSOR_TYPE_AUTHENTEC_AET_AEF_COS:
                    case SENSOR_TYPE.SENSOR_TYPE_AUTHENTEC_ABL:
                    {
                        nEnrolled = Credentials2Class.IsUserEnrolled(SystemPassword, Username, DomainName);
                        // A negative enrollment state ends the method with -1, the same value as
                        // other failures.
                        if (nEnrolled < 0)
                        {
                            System.Diagnostics.Trace.WriteLine("error obtaining the temp password = " + nEnrolled);
                            return -1;
                        }

                        // Any positive state other than 3 removes the existing Windows user
                        // enrollment first. Example: state 1 deletes and then enrolls, and if both
                        // return 0, the method returns 52. If the delete returns nonzero, the
                        // method returns 99 and enrolls nothing. The field can be read directly
                        // here because the property access above has already created the object.
                        if (nEnrolled > 0 && nEnrolled != 3)
                        {
                            retenrval = (int)credentials2Class.DeleteWindowsUser(Username, DomainName, SystemPassword);
                            System.Diagnostics.Trace.WriteLine("DeleteWindowsUser returned = " + retenrval);
                            if (retenrval != 0)
                                return 99;

                            isAuthTypeChanged = true;
                        }

                        // State 3 keeps the existing enrollment and passes bEnroll false to the
                        // enroll call, while state 0 enrolls with bEnroll true. Neither state sets
                        // isAuthTypeChanged, so success returns 0.
                        if(nEnrolled == 3)
                        {
                            bEnroll = false;                            
                        }

                        System.Diagnostics.Trace.WriteLine("nEnrolled  = " + nEnrolled);
                        // The result is cast to int and becomes the method's return value, subject
                        // to the 52 substitution below.
                        retenrval = (int)Credentials2Class.EnrollWindowsUserForFp(Username,DomainName,WindowsPassword,fpHandle,fpNumber,bEnroll);
                        Credentials2Class.Close();
                        
                        break;
                    }

                    case SENSOR_TYPE.SENSOR_TYPE_ELAN_CSA_650:
                    case SENSOR_TYPE.SENSOR_TYPE_SYNAPTICS:
                    {
                        // These sensors take the template bytes and their length; 0 goes in the
                        // argument marked as the finger, and fpNumber follows it.
                        retenrval = Credentials2Class.EnrollFingerprint(Username, DomainName,
                           SystemPassword, (int)SelectedSensor,
                           0,   // Finger 
                           fpNumber, Template, nTemplate);
                        break;
                    }
                    case SENSOR_TYPE.SENSOR_TYPE_LSC_AES_1610:
                        // Reports success without any call to the credentials object for this
                        // sensor type.
                        retenrval = 0;
                        break;
                    default:
                        // retenrval stays -1 for an unrecognized type.
                        System.Diagnostics.Trace.WriteLine("Unrecognized SelectedSensor type: " + SelectedSensor);
                        break;
                }
            }
            catch (Exception ex)
            {
                retenrval = -1;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            // Only a 0 result from the path that removed an earlier enrollment becomes 52; every
            // other value passes through unchanged.
            if (retenrval == 0)
            {
                if (isAuthTypeChanged)
                {
                    System.Diagnostics.Trace.WriteLine("changed auth type");
                    retenrval = 52;//Special return result
                }
            }
            return retenrval;
        }

        /// <summary>
        /// Function to enroll contactless smart card
        /// </summary>
        /// <param name="CardID"></param>
        /// <returns>0 success</returns>
        public int EnrollContactlessSmartCard(string UserName, string DomainName, string SystemPassword, string WindowsPassword, string AuthPin, int CardType, byte[] CardID)
        {
            // Passes an empty expiration date to the full overload.
            return EnrollContactlessSmartCard(UserName, DomainName, SystemPassword, WindowsPassword, AuthPin, CardType, CardID, "");
        }

        /// <summary>
        /// Function to enroll contactless smart card
        /// </summary>
        /// <param name="CardID"></param>
        /// <returns>0 success</returns>
        public int EnrollContactlessSmartCard(string UserName, string DomainName, string SystemPassword, string WindowsPassword, string AuthPin, int CardType, byte[] CardID, string ExpirationDate)
        {
            int enrval = -1;
            bool isAuthTypeChanged = false;
            try
            {
                System.Diagnostics.Trace.WriteLine("Preboot::EnrollContactlessSmartCard() - Enter");

                // Unlike the fingerprint path, every positive state, including 3, leads to
                // deletion before enrolling.
                int nEnrolled = Credentials2Class.IsUserEnrolled(SystemPassword, UserName, DomainName);
                System.Diagnostics.Trace.WriteLine("IsUserEnrolled returned = " + nEnrolled);
                if (nEnrolled > 0)
                {
                    enrval = (int)credentials2Class.DeleteWindowsUser(UserName, DomainName, SystemPassword);
                    System.Diagnostics.Trace.WriteLine("DeleteWindowsUser returned = " + enrval);
                    if (enrval != 0)
                        return 99;

                    isAuthTypeChanged = true;
                }
                // This check comes after the delete branch, but a negative value never enters it,
                // so the method returns -1 without enrolling.
                if (nEnrolled < 0)
                {
                    System.Diagnostics.Trace.WriteLine("error obtaining the temp password = " + nEnrolled);
                    return -1;
                }


                // Builds psCardID from the four bytes of CardType in the machine's byte order,
                // followed by the card ID. Example on a little-endian machine: CardType 2 and
                // CardID {0xAA, 0xBB} give {02, 00, 00, 00, AA, BB}, six bytes in all.
                byte[] cardTypeBytes = BitConverter.GetBytes(CardType);
                byte[] psCardID = new byte[CardID.Length + cardTypeBytes.Length];
                int i;
                for (i = 0; i < cardTypeBytes.Length; i++)
                    psCardID[i] = cardTypeBytes[i];

                // The card ID starts at offset 4, the size of an int, right after the CardType
                // bytes.
                int j = 4;
                for (i = 0; i < CardID.Length; i++)
                {
                    psCardID[j] = CardID[i];
                    j++;
                }

                // Type 1 goes to PIV contactless enrollment with the raw CardID and the expiration
                // date. Every other type sends the prefixed psCardID and CardType, with no
                // expiration date.
                if (CardType == 1)
                {
                    System.Diagnostics.Trace.WriteLine("CardID len= " + CardID.Length);
                    // An empty CardID makes this index throw, and the catch turns that into -1.
                    System.Diagnostics.Trace.WriteLine(CardID[0].ToString());
                    enrval = (int)Credentials2Class.EnrollWindowsUserForPIVContactless(DomainName, UserName, WindowsPassword, AuthPin, CardID, ExpirationDate);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("CardID len= " + psCardID.Length);
                    enrval = (int)Credentials2Class.EnrollWindowsUserForContactless(DomainName, UserName, WindowsPassword, AuthPin, psCardID, CardType);
                }

                System.Diagnostics.Trace.WriteLine("Preboot::EnrollContactlessSmartCard() - Exit - error=" + enrval);
            }
            catch (Exception ex)
            {
                enrval = -1;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            finally
            {
                // The finally block also runs on the early returns of 99 and -1, so Close is
                // attempted on every exit. Reading the property may try to create the object again
                // if an earlier creation failed, and the null check covers a failed creation.
                Ccredentials2Class credentials = Credentials2Class;
                if (credentials != null)
                    credentials.Close();
            }

            // A failed delete has already returned 99, so only a successful enroll after a removal
            // becomes 52 here.
            if (enrval == 0)
            {
                if (isAuthTypeChanged)
                {
                    System.Diagnostics.Trace.WriteLine("changed auth type");
                    enrval = 52;//Special return value
                }
            }

            // Return the result to calling function
            return enrval;
        }

        /// <summary>
        /// Handles enrollment state the same way as card enrollment, but enrolls with a public key,
        /// its exponent and a hash. It closes the credentials object in a finally block on every
        /// exit.
        /// </summary>
        public int EnrollWindowsUserForCACPIV(string DomainName, string UserName, string SystemPassword, string WindowsPassword,
                                            byte[] Pubkey, uint pubkeyexp, byte[] HashOfCHUIDorCert, int CardType, int signatureAlg, string ExpirationDate)
        {
            int result = -1;
            bool isAuthTypeChanged = false;
            
            try
            {
                System.Diagnostics.Trace.WriteLine("Preboot::EnrollWindowsUserForCACPIV() - Enter");

                // The hash must have at least two bytes; otherwise this trace throws, and the
                // catch sets result to -1, so the method returns -1.
                System.Diagnostics.Trace.WriteLine(HashOfCHUIDorCert[0].ToString() + " " + HashOfCHUIDorCert[1].ToString() + " " + pubkeyexp);

                int nEnrolled = Credentials2Class.IsUserEnrolled(SystemPassword, UserName, DomainName);
                System.Diagnostics.Trace.WriteLine("IsUserEnrolled returned = " + nEnrolled);
                if (nEnrolled > 0)
                {
                    // The field is already set, because IsUserEnrolled above reached it through
                    // the property; a failed delete returns 99 before anything is enrolled.
                    result = (int)credentials2Class.DeleteWindowsUser(UserName, DomainName, SystemPassword);
                    System.Diagnostics.Trace.WriteLine("DeleteWindowsUser returned = " + result);
                    if (result != 0)
                        return 99;

                    isAuthTypeChanged = true;
                }
                // As with cards, a negative enrollment state returns -1 with nothing enrolled.
                if (nEnrolled < 0)
                {
                    System.Diagnostics.Trace.WriteLine("error obtaining the temp password = " + nEnrolled);
                    return -1;
                }


                // The call takes ExpirationDate before signatureAlg, the reverse of this method's
                // parameter order, while DomainName comes before UserName, as it does in this
                // method's signature.
                result = (int)Credentials2Class.EnrollWindowsUserForCACPIV(DomainName, UserName, WindowsPassword, Pubkey, pubkeyexp, HashOfCHUIDorCert, CardType, ExpirationDate, signatureAlg);

            }
            catch (Exception ex)
            {
                result = -1;
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            finally
            {
                Ccredentials2Class credentials = Credentials2Class;
                if (credentials != null)
                    credentials.Close();
            }

            if (result == 0)
            {
                if (isAuthTypeChanged)
                {
                    System.Diagnostics.Trace.WriteLine("changed auth type");
                    result = 52;//Special return value
                }
            }

            return result;
        }
       
        /// <summary>
        /// No exceptions are caught here, so a failure in the call or in creating the object
        /// reaches the caller. PayloadInfo first gets a 1064-byte array and is then assigned again
        /// through the called method's out parameter, so the caller receives what that call
        /// supplies.
        /// </summary>
        public int GetPayloadInfo(string Username, string DomainName, string machineID, string userID, out byte[] PayloadInfo)
        {
            PayloadInfo = new byte[1064];
            System.Diagnostics.Trace.WriteLine("GetPayloadInfo");
            System.Diagnostics.Trace.WriteLine(Username);
            System.Diagnostics.Trace.WriteLine(DomainName);
            System.Diagnostics.Trace.WriteLine(machineID);
            System.Diagnostics.Trace.WriteLine(userID);
            int status = Credentials2Class.GetPayloadInfo(Username, DomainName, machineID, userID, out PayloadInfo);
            System.Diagnostics.Trace.WriteLine("UpdatePayloadInfo count=" + PayloadInfo.Count());
            return status;
        }

        public int UpdatePayloadInfo(string machineID, string userID, string password, ref byte[] PayloadInfo)
        {
            try
            {
                // The IDs are stored before the blob update, so they are kept even if
                // UpdatePayloadBlob throws; DeleteFingerPrint reads them for LSC sensors.
                strMachineID = machineID;
                strUserID = userID;
                Credentials2Class.UpdatePayloadBlob(machineID, userID, password, PayloadInfo);
                System.Diagnostics.Trace.WriteLine("after UpdatePayloadInfo");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
                // Returns -1 on any exception and 0 otherwise, so success means only that the blob
                // update did not throw.
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Shared by every caller of the single instance; the values from the last
        /// UpdatePayloadInfo call are the ones in use.
        /// </summary>
        private String strMachineID;
        private String strUserID;

        public int UpdateWbfPayloadInfo(string Username, string Domain, string SystemPassword, SENSOR_TYPE SelectedSensor, int SessionHandle, int UnitID, int Finger)
        {
            System.Diagnostics.Trace.WriteLine("UpdateWbfPayloadInfo Entry");
            int result = -1;
            try
            {
                // As with UpdatePayloadInfo, a result of 0 means only that the call did not throw.
                Credentials2Class.UpdateWBFPayloadBlob(Username, Domain, SystemPassword, (int)SelectedSensor, SessionHandle, UnitID, Finger);
                result = 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
                result = -1;
            }

            System.Diagnostics.Trace.WriteLine("UpdateWbfPayloadInfo Exit returning " + result);
            return result;
        }

        public bool IsSensorPBACapable(int SelectedSensor, int SessionHandle, int UnitID)
        {
            bool isSensorPbaCapable = true;
            bool pbaCapable = false;
            try
            {
                // Passes true as the first argument and returns the call's answer; an exception
                // leaves the answer false.
                pbaCapable = Credentials2Class.GetPrebootCapabilitiesEx(isSensorPbaCapable, SelectedSensor, SessionHandle, UnitID);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
           
            System.Diagnostics.Trace.WriteLine("Returning " + pbaCapable);
            return pbaCapable;
        }


        ////
        //// Summary:
        ////     Function to detect if any eDrive hard drives are found.
        ////
        //// Returns:
        ////     True if found.
        ////
        //// Comments:
        ////     CCT4.0.
        public bool IsDrivePwdCapable()
        {
            bool status = false;
            try
            {
                // Failure and exceptions both report false, and the value is traced either way.
                status = Credentials2Class.IsDrivePwdCapable();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
            }
            System.Diagnostics.Trace.WriteLine("IsDrivePwdCapable returned = " + status);
            return status;
        }

        //
        // Summary:
        //     Function determines whether BIOS password support should be disabled.
        //
        // Returns:
        //     True if BIOS password support should be disabled.
        //
        // Comments:
        //     Intended for Client Single SignOn SDK. BIOS admin password is not needed
        //     on client. This property is updated in the same registry data section as
        //     "IsBIOSSupported". It is used solely for client side BIOS password support.
        //
        public bool IsBIOSPwdEnabledForClient()
        {
            // Starts as true, so an exception from Hide, including one from a failed object
            // creation, reports the support as enabled. Example: if Hide returns true, status
            // becomes false.
            bool status = true;
            try
            {
                status = !(BiosPasswordsClass.Hide());
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("Exception when trying to call function \"Hide\" in biosPasswordsClass");
            }
            return status;
        }
  
        public bool BackupSensorForCurrentUser(string archivePassword, out string archiveData)
        {
            // Backs up the account the process runs as, read from Environment, rather than a user
            // passed in by the caller.
            bool success = false;
            archiveData = string.Empty;

            try
            {
                byte[] rawData;
                success = Credentials2Class.BackupCurrentUser(System.Environment.UserName, System.Environment.UserDomainName, archivePassword, out rawData);

                // archiveData stays empty unless the backup reports success; on success, the raw
                // bytes are returned as Base64 text.
                if (success)
                {
                    archiveData = Convert.ToBase64String(rawData);
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
                // Errors go to both Trace and WLogger.DSMLogError, and the method then returns
                // false.
                WLogger.DSMLogError(ex.Message + ex.StackTrace, new object[0]);
            }
            return success;
        }

        public bool RestoreSensorForCurrentUser(string archivePassword, string archiveData)
        {

            bool success = false;

            try
            {
                // archiveData must be Base64 text such as BackupSensorForCurrentUser produces;
                // null or malformed text throws, is logged, and returns false.
                byte[] rawData = Convert.FromBase64String(archiveData);

                success = Credentials2Class.RestoreCurrentUser(System.Environment.UserName, System.Environment.UserDomainName, archivePassword, rawData);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message + ex.StackTrace);
                WLogger.DSMLogError(ex.Message + ex.StackTrace, new object[0]);
            }

            return success;
        }
    }
}
