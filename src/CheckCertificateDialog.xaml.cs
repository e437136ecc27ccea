/*
 * Lets the user pick a .pfx file and enter its password, then runs the chain check with the
 * missing-link dialog enabled. The window closes only when the chain is complete.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for CheckCertificateDialog.xaml
    /// </summary>
    public partial class CheckCertificateDialog : Window
    {
        public CheckCertificateDialog()
        {
            InitializeComponent();
        }

        private void btn_Check_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txt_Cert.Text))
            {
                MessageBox.Show("Please select a certificate file");
                return;
            }

            // A password that is empty or whitespace only is refused before any import is tried.
            if (string.IsNullOrWhiteSpace(txt_Password.Password))
            {
                MessageBox.Show("Please enter the password for the certificate");
                return;
            }

            try
            {
                // On false, the check has already shown the IncompleteChain window, so this dialog
                // stays open with no further message; an import failure goes to the catch and
                // shows its text.
                if (CertificateChainHelper.CanCompleteChainBeFormed(txt_Cert.Text, txt_Password.Password, true, true))
                {
                    MessageBox.Show("Certificate OK");
                    Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btn_Check_browse_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "PKCS#12 Files|*.pfx";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txt_Cert.Text = openFileDialog.FileName;
            }
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
