/*
 * Collects one or two certificate files and a password, then passes them to the owning Main
 * window's createPfx, closing this window when that call returns true. When opened with ds true,
 * both password boxes are disabled, so validation is skipped and whatever txt_Pass holds is passed
 * on. On close it clears Main's CompleteCSR reference and calls checkActiveStatus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for CompleteCSR.xaml
    /// </summary>
    public partial class CompleteCSR : Window
    {
        private Main main;
        private bool dualshield;

        public CompleteCSR(Main m, bool ds)
        {
            InitializeComponent();
            main = m;
            dualshield = ds;
            // Create stays disabled until a first certificate file is chosen in btn_browse_Click.
            btn_Create.IsEnabled = false;
            if (ds)
            {
                txt_Pass.IsEnabled = false;
                txt_Pass2.IsEnabled = false;
            }
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clears the reference Main holds to this window before asking it to recheck its
            // status.
            main.CompleteCSR = null;
            main.checkActiveStatus();
        }

        private void btn_browse_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Certificate Files|*.cer;*.crt;*.p7b";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txt_Cert.Text = openFileDialog.FileName;
                btn_Create.IsEnabled = true;
                // The second browse button becomes usable only after a first file has been picked.
                btn_browse2.IsEnabled = true;
            }
        }

        private void btn_Create_Click(object sender, RoutedEventArgs e)
        {
            // The array always has two slots; the second stays null when no second file was
            // chosen.
            var fileNames = new string[2];
            fileNames[0] = txt_Cert.Text;
            if (txt_Cert2.Text.Length > 0) fileNames[1] = txt_Cert2.Text;

            if (!isValidPass()) return;

            // The window stays open when createPfx returns false.
            if (main.createPfx(fileNames, dualshield, txt_Pass.Password)) this.Close();
        }

        private void btn_browse2_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.Filter = "Certificate Files|*.cer;*.crt;*.p7b";
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) txt_Cert2.Text = openFileDialog.FileName;
        }

        private bool isValidPass()
        {
            // A disabled password box, as in ds mode, skips both the blank check and the match
            // check.
            if (!txt_Pass.IsEnabled) return true;

            if (txt_Pass.Password.Length == 0)
            {
                MessageBox.Show("Password cannot be blank");
                return false;
            }

            if (!txt_Pass.Password.Equals(txt_Pass2.Password))
            {
                MessageBox.Show("Passwords do not Match!");
                return false;
            }

            return true;
        }
    }
}
