/*
 * Checks whether the certificates in a PFX chain up to a trusted root through the Windows chain
 * engine and, when they do not, rebuilds the chain and writes a new PFX. FixPfxFileUsingWindows
 * drives the flow. It imports the file, asks CanCompleteChainBeFormed, and then calls
 * GetCompleteCertificateUsingWindows. Both of those judge completeness through the ChainIsComplete
 * extension method. A second path, ExportCertificate to getSystemCertificates to
 * CreateRecursiveChain, walks issuers one at a time and writes the PFX with BouncyCastle. Results
 * reach the user through message boxes and reach callers as a FixPfxResult.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace DRAVAREL
{
    static partial class CertificateChainHelper
    {
        /// <summary>
        /// Returns the outcome with a file path in Item2, which is non-null only for Success. The
        /// temporary name is chosen up front, but a file is written only on the Success path, so
        /// every other outcome leaves nothing on disk.
        /// </summary>
        public static Tuple<FixPfxResult,string> FixPfxFileUsingWindows(string certSourcePath, string certPassword, string privateKeyPem)
        {

            // Random name under the user's temp folder. GetRandomFileName already includes an
            // extension, so the final name ends in a second extension, .pfx.
            var workPath = System.IO.Path.GetTempPath() + System.IO.Path.GetRandomFileName() + ".pfx";
            var certData = System.IO.File.ReadAllBytes(certSourcePath);

            var cert2 = new X509Certificate2Collection();
            try
            {
                // A wrong password or an unreadable file throws here and is reported as
                // ErrorOpeningPfx before any chain work starts.
                cert2.Import(certData, certPassword, X509KeyStorageFlags.Exportable);
            }
            catch(Exception ex)
            {
                System.Windows.MessageBox.Show("Error Opening PFX\n" + ex.Message);
                return new Tuple<FixPfxResult, string>(FixPfxResult.ErrorOpeningPfx, null);
            }
            // Every certificate in the file must chain completely; a single incomplete chain is
            // enough to enter the repair path. Revocation is checked online, so this step can wait
            // on network retrieval.
            if (!CertificateChainHelper.CanCompleteChainBeFormed(cert2))
            {
                // Only the first certificate of the imported collection is tested. Equal Subject
                // and Issuer strings mark it as self-signed, which no issuer lookup can extend.
                if (cert2[0].Subject == cert2[0].Issuer)
                {
                    System.Windows.MessageBox.Show("Unable to complete the certificate chain because the certificate is self-signed \n" + certSourcePath + " seems to be self-signed, please use a PFX file with a full certificate-chain");
                    
                    return new Tuple<FixPfxResult, string>(FixPfxResult.SelfSignedCertificate, null);
                }
                else
                {
                    try
                    {
                        // The source file is loaded again as a single Exportable certificate. It
                        // seeds the chain build, and Exportable lets the resulting collection be
                        // exported below.
                        var completedChain = CertificateChainHelper.GetCompleteCertificateUsingWindows(new X509Certificate2(certSourcePath, certPassword, X509KeyStorageFlags.Exportable));
                        // The chain elements are written as one PFX protected by the same password
                        // as the source file.
                        System.IO.File.WriteAllBytes(workPath, completedChain.Export(X509ContentType.Pfx, certPassword));
                        return new Tuple<FixPfxResult, string>(FixPfxResult.Success, workPath);
                    }
                    catch (Exception ex)
                    {
                        // GetCompleteCertificateUsingWindows throws when the chain stays
                        // incomplete. That failure, and any export or write failure, becomes
                        // ChainCouldNotBeBuilt with no path.
                        System.Windows.Forms.MessageBox.Show("Unable to complete the certificate chain.\nPlease ask the CA for a certificate-chain (PKCS#7 or Full-chain PFX), install it on the host, and leave de \"name\" provide in the SERVER.PFX field blank\n"
                            + ex.Message);
                        return new Tuple<FixPfxResult, string>(FixPfxResult.ChainCouldNotBeBuilt, null);
                    }
                }
            }
            else
            {
                // Reached when every certificate already chains to a trusted root; nothing is
                // written.
                System.Windows.Forms.MessageBox.Show("Certificate Chain already complete (check us:101)");
                return new Tuple<FixPfxResult, string>(FixPfxResult.ChainAlreadyComplete, null);
            }
        }

        /// <summary>
        /// Returns false at the first certificate whose chain is incomplete and true otherwise,
        /// including for an empty collection. With verbose set, ChainIsComplete shows the subjects
        /// and the missing issuer.
        /// </summary>
        public static bool CanCompleteChainBeFormed(X509Certificate2Collection cert2, bool verbose = false)
        {
            foreach (X509Certificate2 cert in cert2)
            {
                var chain = new X509Chain();
                // Revocation is checked for every element over the network, with up to two minutes
                // for URL retrieval. Revocation problems alone never make the result false,
                // because ChainIsComplete looks only at PartialChain and UntrustedRoot.
                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 2, 0);

                // The Boolean returned by Build is not used; completeness is read from ChainStatus
                // afterwards.
                chain.Build(cert);

                if (!chain.ChainIsComplete(verbose))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// This method tries to rebuild the chain files alternatively. The result runs from the
        /// given certificate up to the root.
        /// </summary>
        /// <param name="orig"></param>
        /// <returns></returns>
        public static X509Certificate2Collection GetCompleteCertificateUsingWindows(X509Certificate2 orig)
        {
            // Adding orig to ExtraStore lets the engine use it even though it is in no system
            // store. Intermediates and the root must come from the system stores or be retrieved
            // by the chain engine.
            var result = new X509Certificate2Collection();
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.Add(orig);
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 2, 0);

            chain.Build(orig);
            // Elements are collected before the completeness check, but on failure the throw
            // discards the partial collection.
            foreach (var element in chain.ChainElements) result.Add(element.Certificate);

            if (!chain.ChainIsComplete())
            {
                // Both callers in this document catch this as a plain Exception.
                // FixPfxFileUsingWindows turns it into ChainCouldNotBeBuilt, and createPfx returns
                // false.
                throw new Exception("Unable to complete certificate chain");
            }

            return result;
        }

        #region Helpers
        /// <summary>
        /// True when no chain status entry is PartialChain or UntrustedRoot. With verbose, an
        /// incomplete chain is described in a message box: each element's subject, then the issuer
        /// that was not found or is not trusted.
        /// </summary>
        public static bool ChainIsComplete(this X509Chain chain, bool verbose = false)
        {
            // Any other status flag, such as a revocation or time-validity error, does not count
            // against completeness.
            if (!chain.ChainStatus.Any(x => x.Status == X509ChainStatusFlags.PartialChain
                || x.Status == X509ChainStatusFlags.UntrustedRoot))
            {
                return true;
            }

            if (verbose)
            {
                var details = "Unable to complete the certificate chain\n";
                foreach (var element in chain.ChainElements)
                {
                    details += element.Certificate.Subject + "\n";
                }
                // The last element is the highest certificate the engine reached, so its Issuer is
                // the one that is missing or untrusted. Example: if only a leaf and one
                // intermediate were found, the message lists both subjects, then the
                // intermediate's issuer.
                details += "Missing or untrusted issuer: " + chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Issuer;
                System.Windows.Forms.MessageBox.Show(details);
            }
            return false;
        }

        public static byte[] ReadFileBytes(string path)
        {
            return null;
        }



        /// <summary>
        /// This method tries to rebuild the chain files manually
        /// </summary>
        /// <param name="cert2"></param>
        /// <param name="outPath"></param>
        /// <param name="password">protects the written pfx</param>
        public static void ExportCertificate(X509Certificate2Collection cert2, string outPath, string password)
        {
            //Backup incomplete bundle
            if (System.IO.File.Exists(outPath))
            {
                // An existing output file is first copied to ".BAK", replacing an older backup.
                try
                {
                    // Copy with overwrite true replaces any earlier .BAK, and then the original is
                    // deleted so WriteAllBytes starts with no file. If either step fails, the
                    // method returns without writing anything.
                    System.IO.File.Copy(outPath, outPath + ".BAK", true);
                    System.IO.File.Delete(outPath);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Please restart Zero-to-CMD, unable to delete file");
                    return;
                }
            }

            // Exceptions from building or encoding the PFX are not caught here and reach the
            // caller. By then the backup exists and the old output file has already been deleted.
            var certificate = getSystemCertificates(cert2, password);

            System.IO.File.WriteAllBytes(outPath, certificate);

            System.Windows.MessageBox.Show("Success, pfx written to disk");
        }

        /// <summary>
        /// This method rebuilds chain manually and returns a byte array of the .pfx file
        /// </summary>
        /// <param name="cert2"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static byte[] getSystemCertificates(X509Certificate2Collection cert2, string password)
        {
            // The certificate entries come from walking each certificate up its chain. 147 only
            // sets the starting capacity of the working array, which doubles when full.
            var x509certificates = CreateRecursiveChain(cert2,147);

            // Exporting the first certificate and importing it again as Exportable gives an
            // instance whose private key can be read. The key must be an RSACryptoServiceProvider,
            // since the as cast yields null for any other type.
            var keyCertificate = new X509Certificate2(cert2[0].Export(X509ContentType.Pfx, password), password, X509KeyStorageFlags.Exportable);
            // DotNetUtilities turns the .NET RSA key into BouncyCastle parameters. The private
            // half then goes through its PKCS#8 PrivateKeyInfo encoding and is parsed back by
            // PrivateKeyFactory for the store entry.
            var info = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(DotNetUtilities.GetRsaKeyPair(keyCertificate.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider).Private);
            var keyEncoded = info.ToAsn1Object().GetEncoded();

            var certificateKeyEntry = new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(keyEncoded));
            // The PKCS#12 store is built with DER encoding requested.
            var store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
            // The key entry is stored under a fixed alias together with the whole array from
            // CreateRecursiveChain, in the order it was collected.
            store.SetKeyEntry("importedkey", certificateKeyEntry, x509certificates);

            byte[] encoded = null;
            using (var stream = new System.IO.MemoryStream())
            {
                // The password protects the saved store, and a fresh SecureRandom supplies the
                // random salts for its encryption.
                store.Save(stream, password.ToCharArray(), new SecureRandom());
                encoded = stream.ToArray();
            }
            return encoded;
        }

        /// <summary>
        /// This function implements the recursive fetching of certificates.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="maxCertificates"></param>
        /// <returns></returns>
        private static X509CertificateEntry[] CreateRecursiveChain(X509Certificate2Collection collection, int? maxCertificates = null)
        {
            // total counts entries across all walks, not per starting certificate.
            var total = 0;
            var certificates = new X509CertificateEntry[maxCertificates.HasValue ? maxCertificates.Value : 10];

            foreach (X509Certificate2 x509 in collection)
            {
                var reference = x509;
                var bouncyCastleCertificate = new X509CertificateParser().ReadCertificate(reference.RawData);
                var subjectDN = bouncyCastleCertificate.SubjectDN;

                // A certificate whose subject DN equals this one fixed string is skipped entirely
                // and starts no walk.
                if (subjectDN.ToString() != "E=support@vendor.example, CN=passport.vendor.example, OU=IT, O=Sample Innovations PTY LTD, L=AU, ST=AU, C=AU")
                {
                    // The do-while adds the starting certificate before any check. It repeats
                    // while total is at most 100 and the next certificate has a simple name, so
                    // once total passes 100 each later walk adds only its starting certificate.
                    // Walks are independent: a leaf and its intermediate, both carrying the
                    // extension, give leaf, intermediate, root, intermediate, root.
                    do
                    {
                        // Grows by doubling. For example, a capacity of 147 becomes 294 when the
                        // 148th entry arrives.
                        if (total >= certificates.Length)
                        {
                            var expand = new X509CertificateEntry[certificates.Length * 2];
                            Array.Copy(certificates, 0, expand, 0, certificates.Length);
                            certificates = expand;
                        }

                        // Each step re-parses the raw DER into a BouncyCastle certificate, while
                        // reference keeps the .NET instance for the name and extension checks.
                        certificates[total++] = new X509CertificateEntry(new X509CertificateParser().ReadCertificate(reference.RawData));
                        // A certificate whose subject equals its issuer ends the walk after being
                        // added, since it has no higher issuer.
                        if (reference.SubjectName.Name == reference.IssuerName.Name)
                        {
                            break;
                        }

                        var hasAuthorityInformationAccess = false;
                        // If no extension has the friendly name Authority Information Access, the
                        // walk stops after adding the current certificate.
                        foreach (X509Extension extension in reference.Extensions)
                        {
                            if (extension.Oid.FriendlyName != "Authority Information Access")
                            {
                                continue;
                            }
                            hasAuthorityInformationAccess = true;
                            break;
                        }
                        if (!hasAuthorityInformationAccess)
                        {
                            break;
                        }
                        // The chain is built without the machine context and without revocation
                        // checking, so only the issuer lookup matters here.
                        var chain = new X509Chain(false)
                        {
                            ChainPolicy =
                            {
                                RevocationMode = X509RevocationMode.NoCheck
                            }
                        };
                        chain.Build(reference);
                        chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 2, 0);

                        var enumerator = chain.ChainElements.Cast<X509ChainElement>().GetEnumerator();

                        // The first element is reference itself, and the second, if present, is
                        // its issuer and becomes the next certificate to add. A one-element chain
                        // ends the walk.
                        if (enumerator.MoveNext() && enumerator.MoveNext())
                        {
                            reference = enumerator.Current.Certificate;
                        }
                        else
                        {
                            break;
                        }
                    }
                    while (total <= 100 && !string.IsNullOrEmpty(reference.GetNameInfo(X509NameType.SimpleName, true)));
                }
            }
            // Copies the used prefix into an array of exactly total entries, filling from the last
            // index down to 0.
            var final = new X509CertificateEntry[total];
            while (total-- > 0)
            {
                final[total] = certificates[total];
            }
            return final;
        }
        #endregion
    }

    /// <summary>
    /// Outcomes of FixPfxFileUsingWindows. FixDualShieldCertificate_Click switches on each value,
    /// and only Success comes with a file path.
    /// </summary>
    public enum FixPfxResult
    {
        Success,
        SelfSignedCertificate,
        ErrorOpeningPfx,
        ChainAlreadyComplete,
        ChainCouldNotBeBuilt
    }
}
