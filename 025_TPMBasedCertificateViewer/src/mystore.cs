/*
 * Builds a list of display records for certificates that hold a private key and are valid now,
 * reading the personal store of the current user and then of the local machine. GetMyStore opens
 * each store, filters it by time and hands the result to GetCspNameList. GetCspNameList reads each
 * certificate's subject, its key provider name through a crypt32 call, and its extensions, then
 * appends a CertShow to the shared static CertList. Progress and exception details go to the
 * console along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using System.Runtime.Serialization;


public class MyStore
{

    /// <summary>
    /// Holds CertShow objects in store order, current user first. Nothing in this class clears it,
    /// so each GetMyStore call adds to what is already there.
    /// </summary>
    public static ArrayList CertList = new ArrayList();

    /// <summary>
    /// Called twice per certificate. With data set to IntPtr.Zero it only writes the required byte
    /// count into sizeData; with a buffer of that size it fills the buffer.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool CertGetCertificateContextProperty(
        [In] IntPtr pCert,
        [In] uint dwPropId,
        [In, Out] IntPtr data,
        [In, Out] ref uint sizeData
        );
    
    /// <summary>
    /// The layout must match the native structure field for field, because PtrToStructure reads the
    /// property buffer in this order. The Unicode charset makes the two string pointers read as
    /// UTF-16 text.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CRYPT_KEY_PROV_INFO
    {
        // The container name used when acquiring a cryptographic context.
        internal String pwszContainerName;

        // The cryptographic service provider (CSP) name used when acquiring a cryptographic context.
        internal String pwszProvName;

        // The provider type to use when acquiring a cryptographic context.
        internal UInt32 dwProvType;

        // Flags.
        internal UInt32 dwFlags;

        // Count of the parameters in member 'rgProvParam' below.
        internal UInt32 cProvParam;

        // Parameters of the provider being set.
        internal IntPtr rgProvParam;

        // The specification of the key within the container to use.
        internal UInt32 dwKeySpec;
    }

    /// <summary>
    /// Fills a new SerializationInfo from the exception through GetObjectData; the info stays local
    /// to this method.
    /// </summary>
    private static void setSerializationInfo(ref CryptographicException ex)
    {
        // Set the SerializationInfo object and StreamingContext object 
        // for the exception object.
        FormatterConverter conv = new FormatterConverter();
        SerializationInfo info = new SerializationInfo(ex.GetType(), conv);
        StreamingContext context = new StreamingContext(StreamingContextStates.All);

        ex.GetObjectData(info, context);    
    }

    public static void GetMyStore()
    {
        // "My" is the personal store. CurrentUser is read first and tagged 1, and LocalMachine
        // second and tagged 2, matching CertShow.storeLocation.
        X509Store store = new X509Store("My", StoreLocation.CurrentUser);
        // Mono makes a store only when a certificate is first added: an absent store lists nothing.
        try { store.Open(OpenFlags.OpenExistingOnly); } catch (CryptographicException) { }
        X509Certificate2Collection collection = store.Certificates;
        // FindByTimeValid with DateTime.Now keeps certificates whose validity range contains the
        // present moment. validOnly false skips chain checks, so untrusted but unexpired
        // certificates remain.
        X509Certificate2Collection collection1 = collection.Find(
                                                                                                                    X509FindType.FindByTimeValid, DateTime.Now, false);

        Console.WriteLine("=======================================");
        Console.WriteLine("Store location: {0}", store.Location);
       
        GetCspNameList(collection1, 1/*StoreLocation.CurrentUser*/);
        store.Close();

        store = new X509Store("My", StoreLocation.LocalMachine);
        try { store.Open(OpenFlags.OpenExistingOnly); } catch (CryptographicException) { }
        collection = store.Certificates;
        collection1 = collection.Find(
                                      X509FindType.FindByTimeValid, DateTime.Now, false);

        Console.WriteLine("=======================================");
        Console.WriteLine("Store location: {0}", store.Location);

        GetCspNameList(collection1, 2/*StoreLocation.LocalMachine*/);
        store.Close();
    }

    private static void GetCspNameList(X509Certificate2Collection storecollection, int storetype)
    {
        foreach (X509Certificate2 cert in storecollection)
        {
            // Certificates without a private key are skipped entirely and never reach CertList.
            if (cert.HasPrivateKey)
            {

                Console.WriteLine("--------------------------------------");
                Console.WriteLine("Cert Name: " + cert.Subject);

                // Stays empty if reading the subject throws, which leads to the "<no common name>"
                // placeholder below.
                string SubjectSimpleName = "";
                try
                {
                    // This will throw an exception if the certificate key is from TPM.
                    SubjectSimpleName = cert.SubjectName.Name;
                }
                catch (CryptographicException e)
                {
                    // The catch logs the exception and continues, so one unreadable subject does
                    // not stop the loop over the remaining certificates.
                    Console.WriteLine("Get EX");

                    // Print exception information.
                    String HelpLink = e.HelpLink;

                    Exception ExInner = e.InnerException;
                    String strInnerException = "";
                    if (ExInner != null)
                    {
                        strInnerException = e.InnerException.ToString();
                    }
                    String Msg = e.Message;
                    String Source = e.Source;
                    String StackTrace = e.StackTrace;
                    System.Reflection.MethodBase ThrownSite = e.TargetSite;
                    String ThrownSiteName = ThrownSite.Name;
                    String StrException = e.ToString();
                    setSerializationInfo(ref e);
                    Exception ex2 = e.GetBaseException();

                    String strBaseException = "";

                    if (ex2 != null)
                    {
                        strBaseException = ex2.Message;
                    }

                    Console.WriteLine("Caught an expected exception:");
                    Console.WriteLine(StrException);
                    Console.WriteLine("\n");
                    Console.WriteLine("Properties of the exception are as follows:");
                    Console.WriteLine("Message: " + Msg);
                    Console.WriteLine("Source: " + Source);
                    Console.WriteLine("Stack trace: " + StackTrace);
                    Console.WriteLine("Help link: " + HelpLink);
                    Console.WriteLine("Target site's name: " + ThrownSiteName);
                    Console.WriteLine("Base exception message: " + strBaseException);
                    Console.WriteLine("Inner exception message: " + strInnerException);
                }
                if ("" == SubjectSimpleName)
                {
                    SubjectSimpleName = "<no common name>";
                }
                // Removes the first three characters whenever "CN=" appears, so "CN=Example"
                // becomes "Example". The placeholder never contains it.
                if (SubjectSimpleName.Contains("CN="))
                {
                    SubjectSimpleName = SubjectSimpleName.Remove(0, "CN=".Length);
                }
                
                String strCspName = "";
                
                // The first call passes a null buffer and only sizes the key provider property. If
                // sizeData comes back 0, no buffer is allocated and strCspName stays empty.
                uint sizeData = 0;
                IntPtr pProvInfoBuf = IntPtr.Zero;
                CertGetCertificateContextProperty(
                    cert.Handle, // pCert
                    2, // CERT_KEY_PROV_INFO_PROP_ID, https://docs.microsoft.com/en-us/windows/desktop/SecCrypto/certgetcertificatecontextproperty
                    pProvInfoBuf, // data null
                    ref sizeData);
                // Allocate memory.
                if (sizeData > 0)
                {
                    // The buffer holds the structure plus the strings it points to, which is why
                    // its size comes from the first call rather than from Marshal.SizeOf.
                    pProvInfoBuf = Marshal.AllocHGlobal((int)sizeData);
                    // Obtain the correct information structure.
                    if (CertGetCertificateContextProperty(
                        cert.Handle,
                        2, // CERT_KEY_PROV_INFO_PROP_ID
                        pProvInfoBuf,
                        ref sizeData))
                    {
                        // Marshal data and display.
                        CRYPT_KEY_PROV_INFO pInfo = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pProvInfoBuf, typeof(CRYPT_KEY_PROV_INFO));
                        Console.WriteLine(pInfo.pwszProvName);
                        strCspName = pInfo.pwszProvName;
                    }
                    // Freed whether or not the second call succeeded, since the buffer was
                    // allocated either way.
                    Marshal.FreeHGlobal(pProvInfoBuf);
                }

                
                X509ExtensionEnumerator n = cert.Extensions.GetEnumerator();
                CertShow oneCertShow = new CertShow();
                oneCertShow.commonName = SubjectSimpleName;
                oneCertShow.friendlyName = cert.FriendlyName;
                oneCertShow.cspName = strCspName;
                // GetExpirationDateString formats the NotAfter date in local time with the current
                // culture; "until " is prefixed for display.
                oneCertShow.expireDate = "until " + cert.GetExpirationDateString();
                oneCertShow.sha1Print = cert.Thumbprint;

                // Stops at the first extension with this OID and sets isTPMCertified. Without a
                // match the field keeps its default of false.
                while (n.MoveNext())
                {
                    X509Extension one = n.Current;
                    if (one.Oid.Value == "2.23.133.6.1.1")
                    {
                        oneCertShow.isTPMCertified = true;
                        break;
                    }
                }
                // Only the lowercase and capitalized spellings match, so a provider name
                // containing "WAVE" in capitals sets false.
                if (strCspName.Contains("Wave") || strCspName.Contains("wave"))
                {
                    oneCertShow.isWaveCsp = true;
                }
                else
                {
                    oneCertShow.isWaveCsp = false;
                }
                // Exact, case-sensitive comparison. Any other provider name sets false, including
                // the empty one left when no provider info was read.
                if (strCspName == "Microsoft Base Smart Card Crypto Provider")
                {
                    oneCertShow.isVSC = true;
                }
                else
                {
                    oneCertShow.isVSC = false;
                }
                oneCertShow.storeLocation = storetype;  // 1, 2 -  Current User,  Local Machine
                CertList.Add(oneCertShow);
            }
        }
    }

       
}
