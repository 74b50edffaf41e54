/*
 * Binds two native functions from a bridge DLL at run time and exposes them as managed methods
 * that return the native result code. The constructor builds the DLL path from the executing
 * assembly's location, loads the DLL and turns both exported function pointers into delegates. Any
 * exception there is traced and swallowed, leaving the delegates null. Each wrapper returns 0 when
 * its delegate is null or the call throws, the same value as a native result of 0. Dispose frees
 * the module and clears the delegates, after which both wrappers also return 0.
 */
using System;
using System.Diagnostics;
using Wave.Utilities.IO;
using Wave.UserInterface.Controls;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO;
namespace Wave.SecurityCenter
{
    /// <summary>
    /// Wrapper class that dynamically loads and initializes AuthSupportBridge dll and the functions.
    /// </summary>
    public class LoadECCdlls : System.IDisposable
    {
        /// <summary>
        /// These delegate signatures must match the native exports exactly; a wrong argument list
        /// or calling convention corrupts the stack instead of throwing. Delegate string parameters
        /// use default marshalling, which passes them as ANSI char pointers on Windows.
        /// </summary>
        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        private delegate int delegateAuthSupportAccess(String lpApplication, String lpPackageName);

        [UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
        private delegate int delegateAuthSupportUnZipPlugin(String lpInputLocation, String lpOutputLocation);

        private delegateAuthSupportAccess m_pfAuthSupportAccess;
        private delegateAuthSupportUnZipPlugin m_pfAuthSupportUnZipPlugin;

        /// <summary>
        /// Ansi binds LoadLibraryA and passes the path as a narrow string; GetProcAddress accepts
        /// export names only in that form.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, String lpProcName);

        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// Zero means no module is loaded; Dispose checks it to decide whether FreeLibrary is
        /// needed.
        /// </summary>
        private IntPtr m_hdAuthSptBridgeModule = System.IntPtr.Zero;
        private bool m_disposed = false;

        /// <summary>
        /// Constructor that loads AuthSupportBridge dll and the functions.
        /// </summary>
        public LoadECCdlls()
        {
            try
            {
                String EntryroPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Two GetDirectoryName calls climb two levels. For example, "C:\A\B\app.dll" gives
                // "C:\A", and the fixed folder and file name are appended to that.
                string strEscAssemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(EntryroPath)), "Embassy Client Core", "AuthSptBridge.dll");

                // When the file is absent nothing is loaded and both delegates stay null.
                if (File.Exists(strEscAssemblyPath))
                {
                    // LoadLibrary returns zero on failure, GetProcAddress then yields zero, and
                    // GetDelegateForFunctionPointer throws ArgumentNullException for a zero
                    // pointer, which the catch traces. The first delegate is assigned before the
                    // second is built, so a module lacking only the second export still leaves
                    // AuthSupportAccess usable.
                    m_hdAuthSptBridgeModule = LoadLibrary(strEscAssemblyPath);

                    IntPtr pAuthSupportAccess = GetProcAddress(m_hdAuthSptBridgeModule, "AuthSupportAccess");
                    IntPtr pAuthSupportUnZipPlugin = GetProcAddress(m_hdAuthSptBridgeModule, "AuthSupportUnZipPlugin");
                    
                    m_pfAuthSupportAccess = (delegateAuthSupportAccess)Marshal.GetDelegateForFunctionPointer(pAuthSupportAccess, typeof(delegateAuthSupportAccess));
                    m_pfAuthSupportUnZipPlugin = (delegateAuthSupportUnZipPlugin)Marshal.GetDelegateForFunctionPointer(pAuthSupportUnZipPlugin, typeof(delegateAuthSupportUnZipPlugin));                    
                }
            }
            catch (System.Exception exError)
            {
                Trace.WriteLine("LoadECCdlls Constructor --- Exception: " + exError.Message);
            }
        }

        /// <summary>
        /// Wrapper function around AuthSupportAccess function of AuthSupportBridge.
        /// </summary>
        /// <param name="lpApplication"> String containing the Embassy Client Core Path.</param>
        /// <param name="lpPackageName"> String containing the IUA File Path.</param>
        /// <returns>Error code returned by calling corresponding AuthSupportBridge function.</returns>        
        public long AuthSupportAccess(string lpApplication, string lpPackageName)
        {
            // Stays 0 when the delegate is null or the native call throws.
            long nRetCode = 0;

            try
            {
                if (m_pfAuthSupportAccess != null)
                {
                    // The native int widens to long with its value unchanged.
                    nRetCode = m_pfAuthSupportAccess(lpApplication, lpPackageName);
                }
            }
            catch(System.Exception exError)
            {
                Trace.WriteLine("AuthSupportAccess --- Exception: " + exError.Message);
            }

            return nRetCode;
        }

        /// <summary>
        /// Wrapper function around AuthSupportUnZipPlugin function of AuthSupportBridge.
        /// </summary>
        /// <param name="lpInputLocation"> String containing the cab file path.</param>
        /// <param name="lpOutputLocation"> String containing the path, where the plugin files need to be unzipped.</param>
        /// <returns>Error code returned by calling corresponding AuthSupportBridge function.</returns>   
        public long AuthSupportUnZipPlugin(string lpInputLocation, string lpOutputLocation)
        {
            // Stays 0 when the delegate is null or the native call throws.
            long nRetCode = 0;
            try
            {
                if (m_pfAuthSupportUnZipPlugin != null)
                {
                    nRetCode = m_pfAuthSupportUnZipPlugin(lpInputLocation, lpOutputLocation);
                }
            }
            catch (System.Exception exError)
            {
                Trace.WriteLine("AuthSupportAccess --- Exception: " + exError.Message);
            }

            return nRetCode;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.m_disposed)
            {
                // The module is freed only on this path; no finalizer in this class calls
                // Dispose(false), so it stays loaded until Dispose() is called.
                if (disposing)
                {
                    // Free the management DLL
                    if (System.IntPtr.Zero != m_hdAuthSptBridgeModule)
                    {
                        FreeLibrary(m_hdAuthSptBridgeModule);
                        // Clearing the handle and both delegates sends later wrapper calls down
                        // their null path, so they return 0 instead of calling into the unloaded
                        // module.
                        m_hdAuthSptBridgeModule = System.IntPtr.Zero;
                        m_pfAuthSupportAccess = null;
                        m_pfAuthSupportUnZipPlugin = null;
                    }
                }
            }
            // The flag is set even when nothing was loaded, which makes repeated Dispose calls
            // no-ops.
            m_disposed = true;
        }
             
    }
}
