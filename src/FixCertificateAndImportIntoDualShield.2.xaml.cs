using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for FixCertificateAndImportIntoDualShield.xaml
    /// </summary>
    public partial class FixCertificateAndImportIntoDualShield : Window
    {
        private Main main;
        private string initialCertSourcePath;
        private string initialCertPassword;

        /// <summary>
        /// When opened from the menu the path and password are null. FixDualShieldCertificate_Click
        /// passes them after its automatic repair has failed.
        /// </summary>
        public FixCertificateAndImportIntoDualShield(Main main, string initialCertSourcePath = null, string initialCertPassword = null)
        {
            this.initialCertSourcePath = initialCertSourcePath;
            this.initialCertPassword = initialCertPassword;
            this.main = main;
            InitializeComponent();
        }



        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void btn_CreateCsr_Click(object sender, RoutedEventArgs e)
        {
            // On Success, replacePFX installs the repaired temporary file using the password typed
            // in this dialog.
            var fixPfxResult = CertificateChainHelper.FixPfxFile(SERVER_PFX_TextField.Text, PFX_Password_TextField.Text, PrivateKeyTextField.Text);
            switch (fixPfxResult.Item1)
            {
                case FixPfxResult.Success:
                    main.replacePFX(fixPfxResult.Item2, PFX_Password_TextField.Text);
                    break;
                case FixPfxResult.SelfSignedCertificate:
                    System.Windows.Forms.MessageBox.Show("Self-Signed certificates do not require fix");
                    break;
                case FixPfxResult.ErrorOpeningPfx:
                    System.Windows.Forms.MessageBox.Show("Check certificate filename and/or file password");
                    break;
                case FixPfxResult.ChainAlreadyComplete:
                    System.Windows.Forms.MessageBox.Show("Certificate chain already complete");
                    // ChainCouldNotBeBuilt has no case here. FixPfxFile has already shown its own
                    // message for it.
                    break;
            }
        }

        private void Btn_FetchStoredPrivateKey(object sender, RoutedEventArgs e)
        {

        }

        private void BrowsePfx_Click(object sender, RoutedEventArgs e)
        {
            var openPfxFileDialog = new OpenFileDialog
            {
                DefaultExt = ".pfx",
                Filter = "Pfx(*.pfx)|*.pfx"
            };

            var result = openPfxFileDialog.ShowDialog();
            if (result != System.Windows.Forms.DialogResult.OK) return; //Dialog was canceled and returned no results

            SERVER_PFX_TextField.Text = openPfxFileDialog.FileName;
        }
    }
}
