/*
 * Plain record of one certificate's display values, filled per certificate by MyStore and
 * collected in MyStore.CertList.
 */
using System.Windows.Forms;


public class CertShow
{


    public int storeLocation;  // 1, 2 -  Current User,  Local Machine

    public bool isWaveCsp;

    public bool isVSC;

    public string commonName;

    public string friendlyName;

    public string cspName;

    public string expireDate;

    public string sha1Print;

    public bool isTPMCertified;
} 
