/*
 * Password prompt for the PFX file chosen in a ReplaceDialog: it disables that dialog while open,
 * and on submit stores the password there and has the dialog check the file.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for PFXPass.xaml
    /// </summary>
    public partial class PFXPass : Window
    {
        ReplaceDialog parent;

        public PFXPass(ReplaceDialog rp)
        {
            parent = rp;
            parent.IsEnabled = false;

            InitializeComponent();
        }

        private void btn_Submit_Click(object sender, RoutedEventArgs e)
        {
            parent.password = txt_Password.Password;
            parent.IsEnabled = true;
            this.Close();

            // Runs after the parent is re-enabled and this prompt is closed, so the check's
            // outcome lands on an active dialog.
            parent.checkPFX();
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            parent.IsEnabled = true;
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Also covers closing through the title bar, which would otherwise leave the parent
            // disabled.
            parent.IsEnabled = true;
        }
    }
}
