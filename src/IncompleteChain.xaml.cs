/*
 * Shows which certificates form a chain that could not be completed, from an ordered list where
 * the first entry is the leaf and the last is the missing certificate.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for IncompleteChain.xaml
    /// </summary>
    public partial class IncompleteChain : Window
    {
        public IncompleteChain(List<string> certificateIdentifiers)
        {
            InitializeComponent();
            string message = "CHAIN: \r\n";

            message += "Leaf Cert        : " + certificateIdentifiers[0] + "\r\n\r\n";

            if (certificateIdentifiers.Count > 2)
            {
                // The loop stops before the last index so the missing certificate is never also
                // listed as an intermediate; with four entries, indices 1 and 2 print as
                // intermediates and index 3 as missing.
                for (int i = 1; i < (certificateIdentifiers.Count - 1); i++)
                {
                    message = message + "Intermediate Cert: " + certificateIdentifiers[i] + "\r\n\r\n";
                }
            }
            message = message + "Missing Cert     : " + certificateIdentifiers[(certificateIdentifiers.Count - 1)] + "";

            txt_message.Text = message;
        }

        private void btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
