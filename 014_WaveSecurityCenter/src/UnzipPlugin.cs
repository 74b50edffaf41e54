/*
 * Unpacks the plugin archive behind each browser tab that is not yet marked as unpacked, using the
 * native unzip function reached through LoadECCdlls. The constructor records the archive folder,
 * the output folder and the tab control. ExtractFiles closes the splash screen and then, for each
 * unmarked tab, derives the archive name from the tab's URL, calls the native unzip and marks the
 * tab. Entry, exit and errors are written through the native logging DLL.
 */
using System;
using Wave.Utilities.IO;
using Wave.UserInterface.Controls;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO;

namespace Wave.SecurityCenter
{
    public class UnzipPlugin
    {
        private string m_inputLocation;
        private string m_outputLocation;
        private BrowserTabControl m_browser;

        #region Logging Functions
        [DllImport("Quarodor_ESC_Logging.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PrintError(string function, int linenumber, string formatstring);
        [DllImport("Quarodor_ESC_Logging.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PrintEnter(string function, string formatstring);
        [DllImport("Quarodor_ESC_Logging.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PrintExit(string function, string formatstring);
        [DllImport("Quarodor_ESC_Logging.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _Print(string function, string formatstring);
        #endregion Logging Functions

        /// <summary>
        /// A field initializer runs before the constructor body, so creating an UnzipPlugin loads
        /// the bridge DLL.
        /// </summary>
        LoadECCdlls m_objECCDlls = new LoadECCdlls();

        public UnzipPlugin(string strCabFilePath, string strOutPath, BrowserTabControl browserCtrl)
        {
            m_inputLocation = strCabFilePath;
            m_outputLocation = strOutPath;
            m_browser = browserCtrl;
        }

        public void ExtractFiles()
        {
            _PrintEnter("ExtractFiles", "x");

            try
            {
                SplashScreen.CloseForm();

                foreach (BrowserTabPage objBrowserTabPage in m_browser.TabPages)
                {
                    _Print("ExtractFiles", m_browser.TabPages.ToString());
                    if (false == objBrowserTabPage.IsUnzipped)
                    {
                        // For the URL "C:\out\Foo.scp\page.htm", IndexOf finds ".scp" and the +4
                        // keeps it, giving "C:\out\Foo.scp". Without ".scp", IndexOf returns -1
                        // and only the first three characters are kept.
                        String strInternalPath = objBrowserTabPage.Url.Substring(0, objBrowserTabPage.Url.IndexOf(".scp") + 4);                       
                        // "C:\out\Foo.scp" gives m_inputLocation + "\Foo.scp.cab".
                        String strExternalPath = Path.Combine(m_inputLocation, Path.GetFileName(strInternalPath) + ".cab");
                        m_objECCDlls.AuthSupportUnZipPlugin(strExternalPath, m_outputLocation);
                        // The tab is marked whatever code the native call returns, so later calls
                        // skip it.
                        objBrowserTabPage.IsUnzipped = true;
                    }
                }
            }
            catch (Exception eError)
            {
                // An exception from any tab ends the loop, leaving the later tabs unmarked for a
                // later call.
                _PrintError("ExtractFiles", 0, eError.Message);
            }

            _PrintExit("ExtractFiles", "x");
        }
    }
}
