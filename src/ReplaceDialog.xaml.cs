/*
 * Lets the user pick a PFX file to replace the current certificate and hands it to Main. Browsing
 * opens a PFXPass prompt that fills password and calls checkPFX, which enables Import only when
 * Main accepts the file and password. On Import, if the file's chain cannot be completed, it
 * builds the chain through Windows and saves a "-WithChain.pfx" copy beside the original, then
 * imports that copy. If that step throws, it opens the fix-up window instead. Closing clears
 * Main's reference to this dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.IO;

using System.Security.Cryptography.X509Certificates;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for ReplaceDialog.xaml
    /// </summary>
    public partial class ReplaceDialog : Window
    {
        public Main main;
        public string password;
        public string certPath;
        private PFXPass passwordPrompt;

        public ReplaceDialog(Main m)
        {
            main = m;
            InitializeComponent();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            main.ReplaceDialog = null;
            // passwordPrompt is null when no file was browsed, so the empty catch absorbs that.
            try { passwordPrompt.Close(); }
            catch { }
            // Runs after Main's reference is cleared, so the status check sees this dialog as
            // gone.
            main.checkActiveStatus();
        }

        public void checkPFX()
        {
            if (main.checkPFX(certPath, password))
            {
                btn_Import.IsEnabled = true;
            }
            else
            {
                // Clearing the path text shows the user that the chosen file was rejected.
                txt_Replace_Cert.Text = "";
                btn_Import.IsEnabled = false;
            }
        }

        private void btn_Replace_browse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "PKCS#12 Files|*.pfx";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txt_Replace_Cert.Text = ofd.FileName;
                certPath = ofd.FileName;
                // Import stays disabled until the new file's password has been checked.
                btn_Import.IsEnabled = false;
                passwordPrompt = new PFXPass(this);
                passwordPrompt.Show();
            }
        }

        private void btn_Import_Click(object sender, RoutedEventArgs e)
        {
            // Check For Full Chain
            X509Certificate2Collection x5092Collection = new X509Certificate2Collection();
            x5092Collection.Import(certPath, password, X509KeyStorageFlags.Exportable);

            if (!CertificateChainHelper.CanCompleteChainBeFormed(x5092Collection, false, false))
            {
                
                    try
                    {

                    X509Certificate2Collection completedChain = CertificateChainHelper.GetCompleteChainUsingWindows(new X509Certificate2(certPath, password, X509KeyStorageFlags.Exportable));

                    string[] arrCertPath = certPath.Split("\\".ToCharArray());
                    string fileName = arrCertPath[arrCertPath.Length - 1];

                    string addChainString = fileName.Replace(".pfx", "") + "-WithChain.pfx";
                    // For C:\certs\site.pfx, fileName is site.pfx and addChainPath becomes
                    // C:\certs\site-WithChain.pfx.
                    string addChainPath = certPath.Replace(fileName, "") + addChainString;

                    // The completed chain is exported under the same password, so replacePFX can
                    // open the copy with it.
                    File.WriteAllBytes(addChainPath, completedChain.Export(X509ContentType.Pfx, password));
                    
                    main.replacePFX(addChainPath, password);
                    this.Close();
                    return;

                }
                    catch
                    {
                    // Any exception while building or saving the chain sends the file to the
                    // fix-up window with the original path and password.
                    main.FixCertificateAndImportIntoDualShield = new FixCertificateAndImportIntoDualShield(main, certPath, password);
                    main.FixCertificateAndImportIntoDualShield.Show();
                    this.Close();
                    return;
                }
            }

            main.replacePFX(certPath, password);
            this.Close();
        }
    }
}
