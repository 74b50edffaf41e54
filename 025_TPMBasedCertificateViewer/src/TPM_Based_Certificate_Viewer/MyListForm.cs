using System;
using System.Drawing;
using System.Windows.Forms;

namespace TPM_Based_Certificate_Viewer
{
    /// <summary>
    /// The program's window: on load it scans the stores with MyStore.GetMyStore and lists
    /// MyStore.CertList, one row a certificate with a private key.
    /// </summary>
    public class MyListForm : Form
    {
        private ListView certListView;

        public MyListForm()
        {
            certListView = new ListView();
            certListView.Dock = DockStyle.Fill;
            certListView.View = View.Details;
            certListView.FullRowSelect = true;
            certListView.GridLines = true;
            certListView.Columns.Add("Store", 90);
            certListView.Columns.Add("Common Name", 160);
            certListView.Columns.Add("Friendly Name", 110);
            certListView.Columns.Add("Provider", 230);
            certListView.Columns.Add("TPM Provider", 85);
            certListView.Columns.Add("Virtual Smart Card", 110);
            certListView.Columns.Add("TPM Certified", 90);
            certListView.Columns.Add("Expires", 170);
            certListView.Columns.Add("Thumbprint", 290);
            Controls.Add(certListView);
            ClientSize = new Size(1000, 300);
            Text = "TPM Based Certificate Viewer";
            Load += new EventHandler(MyListForm_Load);
        }

        private void MyListForm_Load(object sender, EventArgs e)
        {
            MyStore.GetMyStore();
            foreach (CertShow oneCert in MyStore.CertList)
            {
                ListViewItem item = new ListViewItem(oneCert.storeLocation == 1 ? "Current User" : "Local Machine");
                item.SubItems.Add(oneCert.commonName);
                item.SubItems.Add(oneCert.friendlyName);
                item.SubItems.Add(oneCert.cspName);
                item.SubItems.Add(oneCert.isWaveCsp ? "Yes" : "No");
                item.SubItems.Add(oneCert.isVSC ? "Yes" : "No");
                item.SubItems.Add(oneCert.isTPMCertified ? "Yes" : "No");
                item.SubItems.Add(oneCert.expireDate);
                item.SubItems.Add(oneCert.sha1Print);
                certListView.Items.Add(item);
            }
        }
    }
}
