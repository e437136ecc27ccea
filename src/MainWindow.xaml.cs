/*
 * Runs the main WPF window for creating certificate signing requests and turning them into PFX
 * files. A request is entered in CSRDialog, collected by newCSR and passed through addCSR to
 * createCSRText, which generates an RSA key pair and a PKCS#10 request with BouncyCastle. Entries
 * are kept in step in CSRList and the list box, and after each change they are saved to a
 * BinaryFormatter file beside the executable. createPfx joins CA certificates with a stored key
 * and repairs the chain through CertificateChainHelper when needed. For the locally installed
 * service found through the registry, replacePFX swaps the keystore and rewrites server.xml, with
 * backups and rollback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.Win32;
using Org.BouncyCastle;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;




namespace DRAVAREL
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class Main : Window
    {

        /// <summary>
        /// Holds the same CSR objects as lst_Csrs.Items. Additions and removals update both, and
        /// autoSaveCSRS writes this list to disk.
        /// </summary>
        public List<CSR> CSRList = new List<CSR>();
        /// <summary>
        /// Base directory of the application; the save file sits directly under it.
        /// </summary>
        string Current_Location = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Child windows are tracked in these fields, and checkActiveStatus treats a non-null field
        /// as an open window.
        /// </summary>
        public CSRDialog CSRDialog;
        public CSRView CSRView;
        public CSRPKey CSRPKey;
        public CompleteCSR CompleteCSR;
        public ReplaceDialog ReplaceDialog;
        public FixCertificate FixCertificate;

        /// <summary>
        /// Set only by checkDualShieldisInstalled, as the lower-cased service path ending in
        /// tomcat. replacePFX, createPfx and FixDualShieldCertificate_Click build their paths from
        /// it, so they need a successful check first.
        /// </summary>
        private string DualShield_Dir;




        public Main()
        {

            InitializeComponent();

            // The logo is read from an embedded resource, so this name must match the resource's
            // manifest name.
            Bitmap logoBitmap = new Bitmap(Assembly.GetExecutingAssembly().GetManifestResourceStream("DRAVAREL.Resources.logo.png"));

            Logo.Source = BitmapToImageSource(logoBitmap);

            // Runs after InitializeComponent because readAutoSaveFile also adds each loaded entry
            // to lst_Csrs.
            CSRList = readAutoSaveFile();

            // When the registry value is missing, the service menu items are disabled and the
            // status label says so.
            if (!checkDualShieldisInstalled())
            {
                DSMenu.IsEnabled = false;
                CreatePFXDS.IsEnabled = false;
                DSSTATUS.Content = "DualShield not Detected.";
            }

        }

        public bool checkDualShieldisInstalled()
        {
            try
            {
                String folder = "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Apache Software Foundation\\Procrun 2.0\\DualShield\\Parameters\\Java";
                String keyName = "Jvm";

                // Registry.GetValue returns null when the key or value is absent; ToString then
                // throws, and the catch turns that into false. Example: a value of
                // C:\App\jre\bin\server\jvm.dll becomes c:\app\tomcat.
                object v = Microsoft.Win32.Registry.GetValue(folder, keyName, null);
                string dire = v.ToString();
                dire = dire.ToLower().Replace("jre\\bin\\server\\jvm.dll", "tomcat");
                DualShield_Dir = dire;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private BitmapImage BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                memory.Position = 0;
                BitmapImage bitmapimage = new BitmapImage();
                bitmapimage.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the image stays valid after the
                // MemoryStream is disposed. Freeze makes it read-only so it can be shared across
                // threads.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.StreamSource = memory;
                bitmapimage.EndInit();
                bitmapimage.Freeze();

                return bitmapimage;
            }
        }


        private void btn_Create_CSR_Click(object sender, RoutedEventArgs e)
        {
            // Opens the dialog only when none is tracked, so repeated clicks do not stack dialogs.
            if (CSRDialog == null)
            {
                CSRDialog = new CSRDialog(this);
                CSRDialog.Show();
                checkActiveStatus();

            }
        }

        /// <summary>
        /// The request and key text are generated before the CSR is added, so the autosave written
        /// next includes both PEM strings. Without them, as when no country is chosen, nothing is
        /// added.
        /// </summary>
        public void addCSR(CSR csr)
        {
            createCSRText(csr, CSRDialog.algCodes[CSRDialog.cmb_Algs.SelectedIndex]);
            if (csr.Request == null) return;

            CSRList.Add(csr);
            // The list box receives the same object, which lets RemoveCSR_Click find it in CSRList
            // with Equals.
            lst_Csrs.Items.Add(csr);
            autoSaveCSRS();


            displayCSR(csr);



        }

        public void displayCSR(CSR csr)
        {
            // One view window is reused: it is created on first use, and later calls replace its
            // text and bring it to the front.
            if (CSRView == null)
            {
                CSRView = new CSRView(this, csr.Request);
                CSRView.Show();
            }

            else
            {
                CSRView.setText(csr.Request);
                CSRView.Focus();
            }

            CSRView.Title = "CSR Text - " + csr.CN;
        }

        public void displayPKey(CSR csr)
        {

            // Like displayCSR, keeps a single key window and only swaps its text on later calls.
            if (CSRPKey == null)
            {
                CSRPKey = new CSRPKey(this, csr.privateKey);
                CSRPKey.Show();
            }
            else
            {
                CSRPKey.setText(csr.privateKey);
                CSRPKey.Focus();
            }

            // Unlike displayCSR, this method refreshes the main window's enabled state itself.
            checkActiveStatus();
            CSRPKey.Title = "CSR Private Key - " + csr.CN;


        }



        /// <summary>
        /// Fills csr.Request and csr.privateKey with PEM text, or leaves both untouched when no
        /// country is chosen. The subject fields and SANs come from csr, and the country, key size
        /// and algorithm come from CSRDialog, so the dialog must still be open.
        /// </summary>
        public void createCSRText(CSR csr, string alg)
        {

            // Declare the CSR object and Keypair objects.
            // These will be used to store the CSR PKCS#10 Request and also the corresponding PrivateKey, which will 
            // be used later
            Pkcs10CertificationRequest req = null;
            AsymmetricCipherKeyPair keyPair = null;

            //Create the required Generators

            // This Routine generates the Randomness for the private key.
            SecureRandom randomGenerator = new SecureRandom(new CryptoApiRandomGenerator());

            // Enter the Different CSR Fields
            var objectAttributes = new Dictionary<DerObjectIdentifier, string>()
            {
                { X509Name.CN, csr.CN},
                { X509Name.OU, csr.OU},
                { X509Name.O, csr.Org},
                { X509Name.L, csr.City},
                { X509Name.ST, csr.Region},
                { X509Name.E, csr.Email },
                { X509Name.Street, csr.Address },
                { X509Name.PostalCode, csr.Postcode }
            };

            // The country is checked after the subject map is built but before any key generation,
            // so a missing country returns with nothing generated.
            if (CSRDialog.getSelectedCountryCode() == null)
            {
                MessageBox.Show("Country Code is Mandatory!");
                return;
            }
            else
            {
                objectAttributes.Add(X509Name.C, CSRDialog.getSelectedCountryCode());
            }

            // Extensions collected here end up in a single PKCS#9 extension-request attribute. The
            // subject passed to X509Name orders the map's keys in reverse of their enumeration
            // order and looks up each value by key.
            var extensions = new Dictionary<DerObjectIdentifier, X509Extension>();

            // Generate a CSR name object - Pass all the information set by the User. This will provide
            // the actual Textual format used for Certificates
            X509Name subject = new X509Name(objectAttributes.Keys.Reverse().ToList(), objectAttributes);


            //Generate SANs
            String[] SANS = csr.SAN.Split(',');
            // The SAN text is split on commas and each part is trimmed, so "host1, host2" gives
            // DNS names host1 and host2. An empty field gives one empty DNS name.
            GeneralName[] altNames = new GeneralName[SANS.Length];
            int ln = 0;
            foreach (String s in SANS)
            {

                altNames[ln] = new GeneralName(GeneralName.DnsName, s.Trim());
                ln++;
            }

            // The SAN extension is marked non-critical.
            var sanext = new X509Extension(false, new DerOctetString(new GeneralNames(altNames)));
            extensions.Add(X509Extensions.SubjectAlternativeName, sanext);




            // The key size in bits from the dialog feeds the RSA generator together with the
            // CryptoAPI-backed random source.
            int keyStrength = CSRDialog.getSelectedKeySize();

            // Generate RSA Key per users value.

            var keyGenerator = new RsaKeyPairGenerator();
            //Enter key length

            var keyGenParam = new KeyGenerationParameters(randomGenerator, keyStrength);
            keyGenerator.Init(keyGenParam);
            keyPair = keyGenerator.GenerateKeyPair();


            // The signature algorithm name is read from the dialog, and the factory signs with the
            // new private key.
            Asn1SignatureFactory attFactory = new Asn1SignatureFactory(CSRDialog.getSelectedAlgorithm(), keyPair.Private);


            // The subject key identifier is derived from the new public key and is added as a
            // non-critical extension.
            var pkInform = new DerOctetString(new SubjectKeyIdentifierStructure(keyPair.Public));
            extensions.Add(X509Extensions.SubjectKeyIdentifier, new X509Extension(false, pkInform));



            // The request carries the subject, the public key and the extension-request attribute,
            // and is signed with the private key.
            req = new Pkcs10CertificationRequest(attFactory, subject, keyPair.Public, new DerSet(new AttributePkcs
            (PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(new X509Extensions(extensions)))), keyPair.Private);




            // Generate PEM request from CSR value from above.
            StringBuilder builder = new StringBuilder();
            PemWriter csrPEM = new PemWriter(new StringWriter(builder));
            csrPEM.WriteObject(req);
            csrPEM.Writer.Flush();


            //Generate PEM private key text
            StringBuilder builder2 = new StringBuilder();
            PemWriter keyPEM = new PemWriter(new StringWriter(builder2));
            // Writing the private key object gives the PEM that createPfx later reads back with
            // PemReader and casts to AsymmetricCipherKeyPair, so this output form and that cast
            // must stay in step.
            keyPEM.WriteObject(keyPair.Private);
            keyPEM.Writer.Flush();


            // A non-null Request is what addCSR checks before it stores and saves the entry.
            csr.Request = builder.ToString();
            csr.privateKey = builder2.ToString();



        }

        public void newCSR()
        {

            // Copies the dialog's fields into a new CSR. The country combo text is stored as
            // entered, while the code placed in the subject comes from getSelectedCountryCode.
            CSR csr = new CSR();
            csr.CN = CSRDialog.txt_CN.Text;
            csr.SAN = CSRDialog.txt_SAN.Text;
            csr.Org = CSRDialog.txt_Org.Text;
            csr.OU = CSRDialog.txt_OU.Text;
            csr.Email = CSRDialog.txt_Email.Text;

            csr.Country = CSRDialog.cmb_Country.Text;
            csr.Region = CSRDialog.txt_Region.Text;
            csr.City = CSRDialog.txt_City.Text;
            csr.Address = CSRDialog.txt_Address.Text;
            csr.Postcode = CSRDialog.txt_Postcode.Text;

            addCSR(csr);

        }




        /// <summary>
        /// Order: load server.xml into memory, back up server.xml and allinone.pfx, swap in the new
        /// pfx, delete and rewrite server.xml with the new keystorePass. On any exception, a copy of
        /// the document as loaded is written back and the pfx is restored from its backup.
        /// </summary>
        public bool replacePFX(string certPath, string password)
        {
            // The path comes from DualShield_Dir. origDoc is a separate deep copy, so the
            // connector edits below never reach the copy used for rollback.
            var doc = XDocument.Load(DualShield_Dir + "\\conf\\server.xml");
            var origDoc = new XDocument(doc);
            // Stays empty until the pfx backup name is set. The rollback checks File.Exists on it,
            // so a failure before that point leaves the pfx alone.
            string origFile = "";





            try
            {
                // Backup server.xml
                DateTime now = DateTime.Now;
                // The backup name carries a Y.M.D.H.M stamp with no zero padding, so the third
                // month is written as 3. Because overwrite is false, a second run within the same
                // minute throws and goes to the rollback.
                File.Copy(DualShield_Dir + "\\conf\\server.xml", DualShield_Dir + "\\conf\\server.xml.BAK " + now.Year + "." + now.Month + "." + now.Day + "." + now.Hour + "." + now.Minute, false);


                //Backup Old Certificate
                origFile = DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx" + ".BAK " + now.Year + "." + now.Month + "." + now.Day + "." + now.Hour + "." + now.Minute;
                // The certs folder is found by replacing tomcat in the service path, so
                // c:\app\tomcat becomes c:\app\certs.
                File.Copy(DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx", origFile, false);



                // The new pfx takes the name allinone.pfx only after the old file has been backed
                // up and removed.
                File.Delete(DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx");
                File.Copy(certPath, DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx");



                // server.xml is deleted before editing. doc already holds its content in memory
                // and is saved back under the same name below.
                File.Delete(DualShield_Dir + "\\conf\\server.xml");



                // Collects the Connector descendants of each Service element.
                List<IEnumerable<XElement>> serviceConnectors = doc.Descendants("Service").Select(service => new
                {
                    connectors = service.Descendants("Connector"),
                }).Select(x => x.connectors).ToList();


                // keystorePass
                foreach (var connectors in serviceConnectors)
                {
                    foreach (var connector in connectors)
                    {
                        // Only connectors whose keystoreFile mentions allinone, in any letter
                        // case, receive the new keystorePass.
                        if (connector.Name.LocalName.Equals("Connector") && connector.Attribute("keystoreFile") != null && connector.Attribute("keystoreFile").Value.ToLower().Contains("allinone"))
                        {
                            connector.Attribute("keystorePass").Value = password;
                        }
                    }
                }




                doc.Save(DualShield_Dir + "\\conf\\server.xml");

                MessageBox.Show("Successfully Replaced DualShield SSO Certificate, old files have been backed up.");
                return true;
            }
            catch (Exception ex)
            {
                // Rollback: restores server.xml from the unchanged copy, then replaces
                // allinone.pfx with the backup and removes the backup file.
                MessageBox.Show("There was an error Replacing the DualShield SSO Certificate, Press OK to Revert Changes: " + ex.Message, "Error Replacing SSO Certificate");
                // The rollback writes the copy taken before any edit, which restores server.xml
                // even if it had already been deleted.
                origDoc.Save(DualShield_Dir + "\\conf\\server.xml");

                //Restore .pfx
                if (File.Exists(origFile))
                {
                    // The backup is copied back over any pfx now in place and then deleted, so a
                    // later run can create a backup with the same stamp.
                    if (File.Exists(DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx"))
                    {
                        File.Delete(DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx");
                    }
                    File.Copy(origFile, DualShield_Dir.Replace("tomcat", "certs") + "\\allinone.pfx");
                    File.Delete(origFile);
                }

                MessageBox.Show("Original File States Restored");
                return false;
            }
        }

        /// <summary>
        /// Builds a PFX from the selected CSR's private key and the given certificate files and
        /// saves it. In service mode it then installs the file with replacePFX. It returns false
        /// when the service is missing, the save dialog is cancelled, the chain cannot be completed
        /// or any step throws.
        /// </summary>
        public bool createPfx(String[] files, bool dualshield, string pass)
        {
            try
            {

                //Declare and Get ready to create .pfx
                var fName = "";
                // A selected list entry is required: its CN names the output file and its OU
                // becomes the alias.
                CSR csr = (CSR)lst_Csrs.SelectedItem;

                if (dualshield)
                {
                    if (!checkDualShieldisInstalled())
                    {
                        MessageBox.Show("DualShield not found, please run this tool on your DualShield Server");
                        return (false);
                    }
                    // Example: c:\app\tomcat gives c:\app, so the file lands in c:\app\certs\
                    // followed by the CN and .pfx.
                    fName = DualShield_Dir.Replace("\\tomcat", "");


                    fName = fName + "\\certs\\" + csr.CN + ".pfx";

                    XDocument doc = XDocument.Load(DualShield_Dir + "\\conf\\server.xml");

                    List<IEnumerable<XElement>> serviceConnectors = doc.Descendants("Service").Select(service => new
                    {
                        connectors = service.Descendants("Connector"),
                    }).Select(x => x.connectors).ToList();

                    foreach (var connectors in serviceConnectors)
                    {
                        foreach (var connector in connectors)
                        {
                            if (connector.Name.LocalName.Equals("Connector"))
                            {
                                // In service mode, the pass argument is replaced by the
                                // keystorePass of the connector on port 8074. break leaves only
                                // the inner loop, so a later Service with such a connector
                                // overwrites the value.
                                if (connector.Attribute("port").Value.Equals("8074"))
                                {
                                    pass = connector.Attribute("keystorePass").Value;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    //If not DUALSHIELD ask string dir 
                    System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
                    saveFileDialog.FileName = csr.CN + ".pfx";


                    if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        fName = Path.GetFullPath(saveFileDialog.FileName);
                    }
                    else
                    {
                        return (false);
                    }
                }


                //Import Cert files and parse them into BC Aceptable format
                Org.BouncyCastle.Pkcs.X509CertificateEntry[] certificates = new Org.BouncyCastle.Pkcs.X509CertificateEntry[10];
                // Entries start in a 10-slot array that doubles when full.
                int certTotal = 0;
                foreach (string name in files)
                {

                    // Null names are skipped, so a file array with empty slots is accepted.
                    if (name != null)
                    {
                        // .p7b files can hold several certificates and are imported as a
                        // collection; any other file is loaded as one certificate.
                        if (name.ToLower().EndsWith(".p7b"))
                        {
                            X509Certificate2Collection c = new X509Certificate2Collection();
                            c.Import(name);

                            X509Certificate[] certs = new X509Certificate[c.Count];
                            c.CopyTo(certs, 0);

                            foreach (X509Certificate item in certs)
                            {
                                // Each certificate is re-parsed from its DER bytes into a
                                // BouncyCastle entry for the PKCS#12 store.
                                var certBC = new X509CertificateParser().ReadCertificate(item.GetRawCertData());
                                var certEntBC = new Org.BouncyCastle.Pkcs.X509CertificateEntry(certBC);
                                if (certTotal == certificates.Length) Array.Resize(ref certificates, certTotal * 2);
                                certificates[certTotal] = certEntBC;
                                certTotal++;
                            }
                        }
                        else
                        {
                            X509Certificate2 c = new X509Certificate2(name);
                            var certBC = new X509CertificateParser().ReadCertificate(c.GetRawCertData());
                            var certEntBC = new Org.BouncyCastle.Pkcs.X509CertificateEntry(certBC);
                            if (certTotal == certificates.Length) Array.Resize(ref certificates, certTotal * 2);
                            certificates[certTotal] = certEntBC;
                            certTotal++;
                        }
                    }
                }

                //Create Fixed Size array for Certificates (pfx requirement)
                Org.BouncyCastle.Pkcs.X509CertificateEntry[] finCert = new Org.BouncyCastle.Pkcs.X509CertificateEntry[certTotal];

                // Copies the non-null slots into an array of exactly certTotal entries, keeping
                // the order in which the files were given.
                int finCertCounter = 0;
                foreach (Org.BouncyCastle.Pkcs.X509CertificateEntry c in certificates)
                {
                    if (c != null)
                    {
                        finCert[finCertCounter] = c;
                        finCertCounter++;
                    }
                }

                //Prepare for PFX Creation with Alias, Key and Cert Chain.
                string alias = csr.OU; //Alias (Friendly Name)

                // The stored PEM private key is read back as a key pair, and only the private half
                // is kept.
                var target = ((Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)new PemReader(new StringReader(csr.privateKey)).ReadObject()).Private;


                var keyEncoded = PrivateKeyInfoFactory.CreatePrivateKeyInfo(target).ToAsn1Object().GetEncoded();
                var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder();
                store.SetUseDerEncoding(true);
                var pkcs12Store = store.Build();

                // The key entry carries the certificates in file order under the alias taken from
                // csr.OU.
                pkcs12Store.SetKeyEntry(alias, new AsymmetricKeyEntry(target), finCert);


                byte[] encoded = null;
                using (MemoryStream stream = new MemoryStream())
                {
                    pkcs12Store.Save(stream, pass.ToCharArray(), new SecureRandom());

                    encoded = stream.ToArray();

                }

                // The store is converted to definite-length encoding, and those bytes are what
                // gets written unless the chain is rebuilt.
                var correctcert = Pkcs12Utilities.ConvertToDefiniteLength(encoded);


                var cert2 = new X509Certificate2Collection();
                // The raw store bytes are imported so that the chain of every certificate in the
                // store can be tested.
                cert2.Import(encoded, pass, X509KeyStorageFlags.Exportable);
                if (!CertificateChainHelper.CanCompleteChainBeFormed(cert2))
                {
                    try
                    {
                        var completedChain = CertificateChainHelper.GetCompleteCertificateUsingWindows(new X509Certificate2(correctcert, pass, X509KeyStorageFlags.Exportable));
                        // The Windows-built chain is re-exported with the same password, so
                        // later steps can keep using pass.
                        correctcert = completedChain.Export(X509ContentType.Pfx, pass);
                    }
                    catch (Exception)
                    {
                        // On failure the check runs again with verbose set, which shows the
                        // subjects and the missing issuer, and then the method returns false
                        // without writing.
                        CertificateChainHelper.CanCompleteChainBeFormed(cert2, true);
                        return false;
                    }
                }




                MessageBox.Show("Path is " + fName);
                // The file is written only after the chain check passed or the chain was rebuilt,
                // and the rebuilt export uses the same password.
                File.WriteAllBytes(fName, correctcert);

                if (dualshield)
                {
                    MessageBox.Show("Pfx Certificate Generated and Saved to DualShield Directory:\n" + fName);
                }
                else
                {
                    MessageBox.Show("Pfx Saved: " + fName);
                }


                if (dualshield)
                    {
                    // replacePFX receives the password that protects the written file, so
                    // server.xml's keystorePass matches it.
                    replacePFX(fName, pass);
                }

                return true;

            }
            catch (Exception ex)
            {
                // Any exception is shown as its message and leads to the false return below.
                MessageBox.Show(ex.Message);
                ;
            }
            return false;
        }

        
        /// <summary>
        /// Disables the main window while any of these five tracked child windows is set, and
        /// enables it otherwise.
        /// </summary>
        public void checkActiveStatus()
        {
            if (CSRDialog != null || CSRPKey != null || CSRView != null || CompleteCSR != null || ReplaceDialog != null)
            {
                IsEnabled = false;
            }
            else
            {
                IsEnabled = true;
            }

        }

        /// <summary>
        /// Rewrites the save file from scratch: the old file is deleted with errors ignored, and
        /// CreateNew then throws if it still exists. Each CSR is turned into Base64 text by
        /// ObjectToString and written as its own string record, which readAutoSaveFile reads back
        /// until the end of the stream.
        /// </summary>
        public void autoSaveCSRS()
        {
            try
            {
                File.Delete(Current_Location + "\\DRAVAREL.sav");
            }
            catch { }

            IFormatter formatter = new BinaryFormatter();
            Stream stream = new FileStream(Current_Location + "\\DRAVAREL.sav", FileMode.CreateNew, FileAccess.Write, FileShare.None);

            foreach (CSR c in CSRList)
            {
                formatter.Serialize(stream, ObjectToString(c));
            }
            stream.Close();

        }

        /// <summary>
        /// Reads serialized strings until the end of the stream. A failure, such as a missing file
        /// or an entry that cannot be read, ends the reading; the entries read before it are kept.
        /// </summary>
        public List<CSR> readAutoSaveFile()
        {
            List<CSR> cs = new List<CSR>();
            try
            {
                // The binder limits deserialized types to the assembly that defines CSR.
                IFormatter formatter = new BinaryFormatter { Binder = new SaveFileBinder() };
                using (Stream stream = new FileStream(Current_Location + "\\DRAVAREL.sav", FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    while (stream.Position != stream.Length)
                    {
                        // Each record is a Base64 string, which StringToObject decodes with the
                        // same binder.
                        CSR c = (CSR)StringToObject((string)formatter.Deserialize(stream));
                        cs.Add(c);
                        // Entries also go straight into the list box, which is why the constructor
                        // calls this after InitializeComponent.
                        lst_Csrs.Items.Add(c);
                    }

                    stream.Close();
                }

                return cs;
            }
            catch
            {

            }
            return cs;


        }

        /// <summary>
        /// Serializes with BinaryFormatter and Base64-encodes the bytes, so the object's type must
        /// be serializable.
        /// </summary>
        public string ObjectToString(object csr)
        {
            using (var memoryStream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(memoryStream, csr);
                return Convert.ToBase64String(memoryStream.ToArray());
            }

        }

        public object StringToObject(string base64String)
        {
            byte[] bytes = Convert.FromBase64String(base64String);
            using (MemoryStream memoryStream = new MemoryStream(bytes, 0, bytes.Length))
            {
                // Writing the same bytes over the buffer leaves its content unchanged but moves
                // the position to the end, so Position is reset to 0 before deserializing.
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Position = 0;
                return new BinaryFormatter { Binder = new SaveFileBinder() }.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// Resolves each type named in the data only within the assembly that defines CSR,
        /// comparing the simple assembly name before the first comma. Any other type throws
        /// SerializationException, which ends readAutoSaveFile's loop and keeps the entries already
        /// read.
        /// </summary>
        private sealed class SaveFileBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName.Split(',')[0].Trim() == typeof(CSR).Assembly.GetName().Name)
                {
                    Type type = typeof(CSR).Assembly.GetType(typeName);
                    if (type != null)
                    {
                        return type;
                    }
                }
                throw new SerializationException("Unexpected type in save file: " + typeName);
            }
        }

        /// <summary>
        /// Environment.Exit ends the process, closing any child windows still open.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }

        /// <summary>
        /// The context menu is hidden when nothing is selected, which keeps its commands from
        /// running against a null SelectedItem.
        /// </summary>
        private void lst_Csrs_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (lst_Csrs.SelectedItem == null)
            {
                lst_Csrs.ContextMenu.Visibility = Visibility.Collapsed;
            }
            else
            {
                lst_Csrs.ContextMenu.Visibility = Visibility.Visible;
                lst_Csrs.ContextMenu.IsEnabled = true;
            }
        }

        /// <summary>
        /// Finds the entry's index in CSRList by Equals and removes it from both the list box and
        /// CSRList so they stay aligned. The save file is rewritten whether or not a match was
        /// found.
        /// </summary>
        private void RemoveCSR_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Are you Sure you want to Remove this Entry?", "Remove CSR", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result.Equals(MessageBoxResult.Cancel))
            {
                return;
            }
            CSR csr = (CSR)lst_Csrs.SelectedItem;
            bool found = false;
            int ln = 0;

            foreach (CSR c in CSRList)
            {
                if (csr.Equals(c))
                {
                    found = true;
                    break;
                }
                ln++;
            }

            if (found)
            {
                lst_Csrs.Items.Remove(csr);
                CSRList.RemoveAt(ln);
                Console.WriteLine("Removed CSR: " + csr.CN);
            }

            autoSaveCSRS();
        }

        private void ViewCSR_Click(object sender, RoutedEventArgs e)
        {
            CSR csr = (CSR)lst_Csrs.SelectedItem;
            displayCSR(csr);
            checkActiveStatus();

        }

        /// <summary>
        /// Always creates a new dialog and replaces any reference already held in ReplaceDialog.
        /// </summary>
        private void Replace_Click(object sender, RoutedEventArgs e)
        {
            ReplaceDialog = new ReplaceDialog(this);
            ReplaceDialog.Show();
            checkActiveStatus();

        }

        private void ViewPKey_Click(object sender, RoutedEventArgs e)
        {
            CSR csr = (CSR)lst_Csrs.SelectedItem;
            displayPKey(csr);
            checkActiveStatus();

        }

        private void CreatePFX_Click(object sender, RoutedEventArgs e)
        {
            createPFX(false);
        }

        /// <summary>
        /// Opens CompleteCSR for the selected entry. In service mode the password fields are hidden
        /// with zero opacity and the window is shortened, because createPfx then reads the keystore
        /// password from server.xml.
        /// </summary>
        private void createPFX(bool dualshield)
        {
            CompleteCSR = new CompleteCSR(this, dualshield);
            CompleteCSR.Show();
            CSR csr = (CSR)lst_Csrs.SelectedItem;
            if (dualshield)
            {
                CompleteCSR.Title = "Create PFX and Import into DualShield- " + csr.CN;
                CompleteCSR.lbl_Pass.Opacity = 0.0;
                CompleteCSR.lbl_Pass2.Opacity = 0.0;
                CompleteCSR.txt_Pass.Opacity = 0.0;
                CompleteCSR.txt_Pass2.Opacity = 0.0;
                CompleteCSR.Height = 210;
                CompleteCSR.btn_Create.Content = "Renew DS";
            }
            else
            {
                CompleteCSR.Title = "Create PFX from CA Cert - " + csr.CN;
            }

            checkActiveStatus();
        }

        private void btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CreatePFXDS_Click(object sender, RoutedEventArgs e)
        {
            createPFX(true);
        }


        /// <summary>
        /// Reads the service's working path from the registry and loads its server.xml. It takes
        /// the keystore file and password from the port 8074 connector and passes them to
        /// importPFX, which prefills a new CSR dialog.
        /// </summary>
        private void btn_RenewDS_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Started DualShield Renew");

            string dualshieldpath;
            string pfxpass;
            string pfxpath;
            try
            {
                String folder = "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Apache Software Foundation\\Procrun 2.0\\DualShield\\Parameters\\Start";
                String keyName = "WorkingPath";

                // A missing value gives null, and ToString then throws, which the catch reports.
                object v = Microsoft.Win32.Registry.GetValue(folder, keyName, null);
                dualshieldpath = v.ToString();


            }
            catch
            {
                MessageBox.Show("DualShield not found, please run this tool on your DualShield Server");
                return;
            }





            pfxpath = null;



            dualshieldpath = dualshieldpath + "\\conf\\server.xml";
            XDocument doc = XDocument.Load(dualshieldpath);

            pfxpass = null;

            List<IEnumerable<XElement>> serviceConnectors = doc.Descendants("Service").Select(service => new
            {
                connectors = service.Descendants("Connector"),
            }).Select(x => x.connectors).ToList();

            foreach (var connectors in serviceConnectors)
            {
                foreach (var connector in connectors)
                {
                    // break leaves only the inner loop, so the last Service with a port 8074
                    // connector supplies the values. Forward slashes in keystoreFile are turned
                    // into backslashes.
                    if (connector.Name.LocalName.Equals("Connector"))
                    {
                        //Check if 8074 Connector
                        if (connector.Attribute("port").Value.Equals("8074"))
                        {
                            //Get Password for Keystore.pfx
                            pfxpass = connector.Attribute("keystorePass").Value;
                            //Get Path for Keystore.pfx
                            pfxpath = connector.Attribute("keystoreFile").Value.Replace("/", "\\");
                            break;
                        }
                    }
                }
            }


            // If no connector matched, both values are still null here, and importPFX's catch
            // reports the resulting failure.
            importPFX(pfxpath, pfxpass);
        }


        /// <summary>
        /// Reports whether the file loads as a certificate with the password; a failure is shown
        /// and gives false. The FileStream opens before the try, so a missing file throws to the
        /// caller.
        /// </summary>
        public bool checkPFX(string certPath, string password)
        {
            FileStream fs;
            fs = new FileStream(certPath, FileMode.Open, FileAccess.Read);
            byte[] p12File = new byte[fs.Length];

            try
            {
                fs.Read(p12File, 0, p12File.Length);

                var cert = new X509Certificate2(p12File, password);
                fs.Close();

                return true;


            }
            catch (Exception ex)
            {

                MessageBox.Show(ex.Message, "Error Importing .PFX");
                fs.Close();
                return false;
            }

        }

        /// <summary>
        /// Opens a new CSR dialog first, then prefills it from the subject and SAN of the
        /// certificate in the PFX. On any failure the message is shown and the dialog is closed.
        /// </summary>
        private bool importPFX(string certPath, string password)
        {

            try
            {
                CSRDialog = new CSRDialog(this);
                CSRDialog.Show();
                checkActiveStatus();
                CSRDialog.Title = "Renew DualShield - Create CSR";


                var fs = new FileStream(certPath, FileMode.Open, FileAccess.Read);
                byte[] p12File = new byte[fs.Length];
                fs.Read(p12File, 0, p12File.Length);
                fs.Close();


                var cert = new X509Certificate2(p12File, password);
                // Each comma-separated part of the subject is matched by the text before its '='
                // and then stripped of its key prefix and trimmed.
                String[] splitName = cert.SubjectName.Name.Split(',');


                byte[] storedCert = cert.RawData;

                foreach (String s in splitName)
                {
                    // The tests use Contains and run in order, so a longer key must come before
                    // any single letter it contains: CN before C, STREET before S and E, OU before
                    // O, PostalCode before C.
                    if (s.Split('=')[0].Contains("CN"))
                    {
                        CSRDialog.txt_CN.Text = s.Replace("CN=", "").Trim();
                        // The SAN field receives the DNS name that GetNameInfo reports from the
                        // alternative names.
                        CSRDialog.txt_SAN.Text = cert.GetNameInfo(X509NameType.DnsFromAlternativeName, false).Trim();
                    }

                    else if (s.Split('=')[0].Contains("STREET"))
                    {
                        CSRDialog.txt_Address.Text = s.Replace("STREET=", "").Trim();
                    }
                    else if (s.Split('=')[0].Contains("PostalCode"))
                    {
                        CSRDialog.txt_Postcode.Text = s.Replace("PostalCode=", "").Trim();
                    }

                    else if (s.Split('=')[0].Contains("OU"))
                    {
                        CSRDialog.txt_OU.Text = s.Replace("OU=", "").Trim();
                    }

                    else if (s.Split('=')[0].Contains("O"))
                    {
                        CSRDialog.txt_Org.Text = s.Replace("O=", "").Trim();
                    }

                    else if (s.Split('=')[0].Contains("L"))
                    {
                        CSRDialog.txt_City.Text = s.Replace("L=", "").Trim();
                    }



                    else if (s.Split('=')[0].Contains("S"))
                    {
                        CSRDialog.txt_Region.Text = s.Replace("S=", "").Trim();
                    }

                    else if (s.Split('=')[0].Contains("C"))
                    {
                        try
                        {
                            // Array.IndexOf gives -1 when the code is not in the list, which
                            // leaves no country selected.
                            CSRDialog.cmb_Country.SelectedIndex = Array.IndexOf(CSRDialog.codes, s.Replace("C=", "").Trim());
                        }
                        catch { }

                    }

                    else if (s.Split('=')[0].Contains("E"))
                    {
                        CSRDialog.txt_Email.Text = s.Replace("E=", "").Trim();
                    }

                }

                return true;



            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error Reading DualShield Certificate");
                // The null-conditional call covers a failure that happens before the dialog was
                // assigned.
                CSRDialog?.Close();
            }
            // Reached after any exception, with the message shown and the CSR dialog closed.
            return false;

        }

        private void DSMenu_Click(object sender, RoutedEventArgs e)
        {

        }

        private void FixPfx_Click(object sender, RoutedEventArgs e)
        {
            // Opens a new fix window each time, and this window is not one of the fields
            // checkActiveStatus consults.
            FixCertificate = new FixCertificate();
            FixCertificate.Show();
        }


        public FixCertificateAndImportIntoDualShield FixCertificateAndImportIntoDualShield;

        /// <summary>
        /// The service check must pass first, since it also sets DualShield_Dir, which the import
        /// window's owner relies on.
        /// </summary>
        private void FixPfxAndImportIntoDualShield_Click(object sender, RoutedEventArgs e)
        {
            if(!checkDualShieldisInstalled())
            {
                MessageBox.Show("DualShield not found, please run this tool on your DualShield Server");
                return;
            }

            FixCertificateAndImportIntoDualShield = new FixCertificateAndImportIntoDualShield(this);
            FixCertificateAndImportIntoDualShield.Show();
        }

   
        /// <summary>
        /// Reads the port 8074 connector's keystore file and password from server.xml and asks
        /// CertificateChainHelper to rebuild the chain. On success, it installs the rebuilt
        /// temporary file with replacePFX. When the chain cannot be built, it opens the import
        /// window with the path and password.
        /// </summary>
        private void FixDualShieldCertificate_Click(object sender, RoutedEventArgs e)
        {

            if (!checkDualShieldisInstalled())
            {
                MessageBox.Show("DualShield not found, please run this tool on your DualShield Server");
                return;
            }

            string pfxpath = null;
            string pfxpass = null;

            var doc = XDocument.Load(DualShield_Dir + "\\conf\\server.xml");
            List<IEnumerable<XElement>> serviceConnectors = doc.Descendants("Service").Select(service => new
            {
                connectors = service.Descendants("Connector"),
            }).Select(x => x.connectors).ToList();

            foreach (var connectors in serviceConnectors)
            {
                foreach (var connector in connectors)
                    if (connector.Name.LocalName.Equals("Connector") && connector.Attribute("port").Value.Equals("8074"))
                    {
                        //Get Password for Keystore.pfx
                        pfxpass = connector.Attribute("keystorePass").Value;
                        //Get Path for Keystore.pfx
                        pfxpath = connector.Attribute("keystoreFile").Value;
                        break;
                    }
                // Unlike the other scans, the outer loop also stops once a password is found, so
                // the first matching Service wins.
                if (!string.IsNullOrWhiteSpace(pfxpass))
                {
                    break;
                }
            }

            if(string.IsNullOrWhiteSpace(pfxpass))
            {
                MessageBox.Show("DualShield certificate password not found");
                return;
            }

            if (string.IsNullOrWhiteSpace(pfxpath))
            {
                MessageBox.Show("DualShield certificate file name not found");
                return;
            }

            var fixPfxResult = CertificateChainHelper.FixPfxFileUsingWindows(pfxpath, pfxpass, null);
            switch (fixPfxResult.Item1)
            {
                case FixPfxResult.Success:
                    // Item2 is the temporary file exported with the original keystore password, so
                    // passing that same password keeps server.xml's keystorePass in step.
                    replacePFX(fixPfxResult.Item2, pfxpass);
                    break;
                case FixPfxResult.SelfSignedCertificate:
                    System.Windows.Forms.MessageBox.Show("Self-Signed certificates do not require fix");
                    break;
                case FixPfxResult.ErrorOpeningPfx:
                    System.Windows.Forms.MessageBox.Show("Unable to open DualShield Pfx file");
                    break;
                case FixPfxResult.ChainCouldNotBeBuilt:
                    FixCertificateAndImportIntoDualShield = new FixCertificateAndImportIntoDualShield(this, pfxpath, pfxpass);
                    FixCertificateAndImportIntoDualShield.Show();
                    break;
                case FixPfxResult.ChainAlreadyComplete:
                    System.Windows.Forms.MessageBox.Show("Certificate chain already complete");
                    break;
            }

        }

        private void CheckCertificate_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this window until the check dialog closes.
            var dialog = new CheckCertificateDialog();
            dialog.ShowDialog();
        }
    }
}
