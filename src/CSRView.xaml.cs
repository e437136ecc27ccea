/*
 * Shows CSR text in a rich text box for a Main window, with buttons to copy it to the clipboard or
 * save it as a text file. The owner sets the first text through the constructor and can swap it
 * through setText. Closing the window nulls the owner's CSRView field and then calls
 * checkActiveStatus, so the owner can open a fresh view later. Status messages go to the CSRSTATUS
 * label.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.IO;

namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for CSRView.xaml
    /// </summary>
    public partial class CSRView : Window
    {
        /// <summary>
        /// Owner window. It is set once in the constructor and needed on close.
        /// </summary>
        Main main;

        public CSRView(Main m, string text)
        {
            InitializeComponent();
            this.main = m;
            txt_CSR.AppendText(text);
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The order matters: the owner's reference is already null when checkActiveStatus
            // runs.
            this.main.CSRView = null;
            this.main.checkActiveStatus();
        }

        public void setText(string s)
        {
            // Removes the old content so that the appended string replaces it instead of following
            // it.
            txt_CSR.Document.Blocks.Clear();
            txt_CSR.AppendText(s);
        }

        private void btn_Copy_Click(object sender, RoutedEventArgs e)
        {
            // The range spans the whole document, from its start to its end.
            TextRange tr = new TextRange(txt_CSR.Document.ContentStart, txt_CSR.Document.ContentEnd);
            System.Windows.Forms.Clipboard.SetDataObject(tr.Text);
            CSRSTATUS.Content = "CSR Copied to Clipboard.";
        }

        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            string Path;
            string[] titleParts;
            // The title must contain a '-'. The trimmed text after the first one becomes the
            // default name, so "CSR - web01" gives "web01.txt". Without a dash, titleParts[1]
            // throws.
            titleParts = this.Title.Split('-');
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "Text File|*.txt";
            saveFileDialog1.FileName = titleParts[1].Trim() + ".txt";
            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Path = System.IO.Path.GetFullPath(saveFileDialog1.FileName);
            }
            else { return; }
            TextRange tr = new TextRange(txt_CSR.Document.ContentStart, txt_CSR.Document.ContentEnd);
            FileStream fStream = new FileStream(Path, FileMode.Create, FileAccess.Write);
            // Each character becomes one ASCII byte, so the text length is also the number of
            // bytes to write. Any existing file is overwritten.
            fStream.Write(System.Text.Encoding.ASCII.GetBytes(tr.Text), 0, tr.Text.Length);
            fStream.Close();
            CSRSTATUS.Content = "CSR Saved to File.";
        }
    }
}
