/*
 * Collects a PFX path, its password and an optional .cer, .crt or .p7b file, then passes them to
 * CertificateChainHelper.FixPfxFile and reports the outcome in message boxes. The helper returns a
 * tuple: the first item is a FixPfxResult that selects the branch, and the second is appended to
 * the success message. The window closes on success, on a self-signed certificate and on an
 * already complete chain. It stays open on ErrorOpeningPfx, so the user can correct the password
 * and try again.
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
    /// Interaction logic for FixCertificate.xaml
    /// </summary>
    public partial class FixCertificate : Window
    {
        public FixCertificate()
        {
            InitializeComponent();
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

            // Restricts the first picker to .pfx files.
            ofd.Filter = "Pfx File|*.pfx;";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txt_Cert.Text = ofd.FileName;
            }
        }

        private void btn_browse2_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();

            // The second file is optional and extra. The fix runs even when this field is left
            // empty.
            ofd.Filter = "Certificate Files|*.cer;*.crt;*.p7b";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.txt_Cert2.Text = ofd.FileName;
            }
        }

        private void btn_Fix_Click(object sender, RoutedEventArgs e)
        {
            // Only the PFX path and the password are required. An empty txt_Cert2 is passed on as
            // it is.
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

            // Item1 is the outcome code that the switch below branches on. Item2 is extra text
            // shown after the success message.
            var result = CertificateChainHelper.FixPfxFile(txt_Cert.Text, txt_Pass.Password, txt_Cert2.Text);

            switch (result.Item1)
            {
                case FixPfxResult.Success:
                    {
                        System.Windows.Forms.MessageBox.Show("Fixed certificate file has been created. " + result.Item2);
                        this.Close();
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
                        // No Close here, so the entered path and fields are kept for another
                        // attempt with a corrected password.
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
