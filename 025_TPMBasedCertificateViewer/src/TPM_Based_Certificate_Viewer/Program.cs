/*
 * Starts the Windows Forms message loop on a single-threaded apartment thread, with a new
 * MyListForm as its main window.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TPM_Based_Certificate_Viewer
{
    static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            MyListForm form = new MyListForm();
            Application.Run(form);
        }
    }
}
