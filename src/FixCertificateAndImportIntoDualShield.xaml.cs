/*
 * Runs the same PFX fix as the standalone fix dialog, then hands the result to the owning Main
 * window through replacePFX instead of only reporting it. Main can open it empty, or prefilled
 * with a PFX path and password through the second constructor. As in the plain dialog, the path
 * and password must be non-empty, while the extra certificate file is optional. On success the
 * window closes only if replacePFX returns true; otherwise it stays open so the user can retry or
 * cancel. Self-signed and already complete chains close with a message, and an unopenable PFX
 * keeps the window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.IO;


using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.Math;


namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for FixCertificateAndImportIntoDualShield.xaml
    /// </summary>
    public partial class FixCertificateAndImportIntoDualShield : Window
    {
        /// <summary>
        /// Owner window. It is used only in the success branch, to call replacePFX.
        /// </summary>
        Main main;

        public FixCertificateAndImportIntoDualShield(Main m)
        {
            InitializeComponent();
            this.main = m;
        }

        /// <summary>
        /// Lets the caller open the dialog with a known PFX and password already filled in, so the
        /// user only needs to add the optional certificate and press Fix.
        /// </summary>
        public FixCertificateAndImportIntoDualShield(Main m, string certPath, string certPassword)
        {
            InitializeComponent();
            this.main = m;
            this.txt_Cert.Text = certPath;
            // Fills the PasswordBox in code. Fix then validates this prefilled value like a typed
            // one.
            this.txt_Pass.Password = certPassword;
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btn_browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Filter = "Pfx File|*.pfx;";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txt_Cert.Text = ofd.FileName;
            }
        }

        private void btn_browse2_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            ofd.Filter = "Certificate Files|*.cer;*.crt;*.p7b";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txt_Cert2.Text = ofd.FileName;
            }
        }

        private void btn_Fix_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(txt_Cert.Text) == true)
            {
                System.Windows.Forms.MessageBox.Show("Please select a Pfx file");
                return;
            }
            if (String.IsNullOrEmpty(txt_Pass.Password) == true)
            {
                System.Windows.Forms.MessageBox.Show("Please enter a password");
                return;
            }

            // The extra certificate path may be an empty string. FixPfxFile receives it as is.
            var result = CertificateChainHelper.FixPfxFile(txt_Cert.Text, txt_Pass.Password, txt_Cert2.Text);

            switch (result.Item1)
            {
                case FixPfxResult.Success:
                    {
                        // Passes the helper's second item together with the same password entered
                        // for the source PFX. Close runs only when replacePFX returns true, so a
                        // failed replacement leaves the dialog open with its fields intact.
                        if (main.replacePFX(result.Item2, txt_Pass.Password) == true)
                        {
                            this.Close();
                        }
                        break;
                    }
                case FixPfxResult.SelfSignedCertificate:
                    {
                        System.Windows.Forms.MessageBox.Show("Self-Signed certificates do not require fix");
                        this.Close();
                        break;
                    }
                case FixPfxResult.ErrorOpeningPfx:
                    {
                        // Keeps the dialog open, unlike the other handled outcomes, so the
                        // password can be corrected.
                        System.Windows.Forms.MessageBox.Show("Unable to open Pfx file. Please check password and try again");
                        break;
                    }
                case FixPfxResult.ChainAlreadyComplete:
                    {
                        System.Windows.Forms.MessageBox.Show("Certificate chain already complete");
                        this.Close();
                        break;
                    }
                case FixPfxResult.ChainCouldNotBeBuilt:
                    {
                        break;
                    }
                default:
                    break;
            }
        }
    }
}
