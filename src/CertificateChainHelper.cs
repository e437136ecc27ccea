/*
 * Checks whether a certificate's issuer chain can be walked up to a self-signed root. When it
 * cannot, it writes a new PFX next to the original that bundles the certificate with its issuers.
 * FixPfxFile opens the PFX and stops early for self-signed or already complete inputs, using
 * CanCompleteChainBeFormed for the second test. Otherwise it gathers issuers either from an
 * X509Chain build or from a supplied .p7b or PEM bundle, then exports them. The chain check finds
 * the single leaf in a collection and climbs by Authority Key Identifier, or by issuer name when
 * that extension is absent. At each step it looks first in the collection, then in the local
 * machine Root store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DRAVAREL
{
    public static partial class CertificateChainHelper
    {
        /// <summary>
        /// Returns a result code paired with a path only on Success; every other outcome pairs its
        /// code with null. The one password both opens the input and protects the exported PFX.
        /// </summary>
        public static Tuple<FixPfxResult, string> FixPfxFile(string pfxFilePath, string password,
            string intermediateCertsFilePath = null)
        {
            X509Certificate2 ourCert;
            try
            {
                // Exportable is needed so the Export to Pfx further down can write the private key
                // into the new file.
                ourCert = new X509Certificate2(pfxFilePath, password, X509KeyStorageFlags.Exportable);
            }
            catch
            {
                // Any load failure, such as a wrong password or an unreadable file, becomes
                // ErrorOpeningPfx and the exception is discarded.
                return new Tuple<FixPfxResult, string>(FixPfxResult.ErrorOpeningPfx, null);
            }

            // do not try and fix a self signed cert
            if (ourCert.Subject == ourCert.Issuer)
            {
                return new Tuple<FixPfxResult, string>(FixPfxResult.SelfSignedCertificate, null);
            }

            // do not try and do anything if we can already create a complete chain
            if (CanCompleteChainBeFormed(pfxFilePath, password, true, false))
            {
                // This probe re-reads the file from disk with the dialog turned off, so an already
                // complete chain returns silently.
                return new Tuple<FixPfxResult, string>(FixPfxResult.ChainAlreadyComplete, null);
            }

            // Holds the certificates exported into the new PFX; the PEM branch replaces it with a
            // fresh collection.
            var completedChain = new X509Certificate2Collection();
            if (string.IsNullOrWhiteSpace(intermediateCertsFilePath))
            {
                // if there's no file to import, then the only way we're going to fix things is to rely on windows maintaining 
                // the certificate chain
                var builtChain = new X509Chain();
                // With RevocationMode set to NoCheck no revocation lookups happen, so the build
                // depends only on which certificates the system stores hold.
                builtChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                builtChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // The bool returned by Build is ignored; only the PartialChain status is examined
                // below, so other statuses such as an untrusted root still let the chain be used.
                builtChain.Build(ourCert);

                // if there's an incomplete chain in Windows's store then we cannot fix this
                if (builtChain.ChainStatus.Any(x => x.Status == X509ChainStatusFlags.PartialChain))
                {
                    // run again with incomplete chain dialog to help user diagnose missing certificate
                    CanCompleteChainBeFormed(pfxFilePath, password, true, true);

                    // The second call above exists only to show which link is missing; its result
                    // is not used.
                    return new Tuple<FixPfxResult, string>(FixPfxResult.ChainCouldNotBeBuilt, null);
                }

                // if not, the chain is there somewhere, and presumably it's only the entry for our certificate that's missing
                foreach (var element in builtChain.ChainElements)
                {
                    // ChainElements runs from ourCert up through each issuer the build found, and
                    // all of them go into the export.
                    completedChain.Add(element.Certificate);
                }
            }
            else
            {
                // first try to read as p7b
                if (intermediateCertsFilePath.ToLower().EndsWith(".p7b"))
                {
                    // The extension test is case-insensitive because of ToLower, and Import loads
                    // every certificate in the PKCS#7 bundle.
                    completedChain.Import(intermediateCertsFilePath);
                }
                else
                {
                    // otherwise try to read as base64 encoded string delimited with ---BEGIN CERTIFICATE---
                    var fileContents = File.ReadAllText(intermediateCertsFilePath);
                    // Splitting on the BEGIN marker and dropping empty entries gives one piece per
                    // certificate, each still ending with its END marker. Any text before the
                    // first marker becomes a piece too, and a piece that does not parse makes the
                    // constructor throw out of FixPfxFile.
                    var fileContentsSplit =
                        fileContents.Split(new[] { "-----BEGIN CERTIFICATE-----" }, StringSplitOptions.RemoveEmptyEntries);
                    var chainCollection = new X509Certificate2Collection();
                    foreach (var split in fileContentsSplit)
                    {
                        // Restoring the removed header makes each piece a full PEM block again;
                        // for example, a file holding blocks A then B splits into "A…END" and
                        // "B…END", which become two complete blocks.
                        var converted = "-----BEGIN CERTIFICATE-----\n" + split;
                        chainCollection.Add(new X509Certificate2(Encoding.UTF8.GetBytes(converted)));
                    }
                    completedChain = chainCollection;
                }
                // The end certificate can go last because the chain walk locates it by
                // identifiers, not by position. A copy of it in the bundle gives way to ourCert,
                // which holds the key.
                if (completedChain.Contains(ourCert)) completedChain.Remove(ourCert);
                completedChain.Add(ourCert);


                // The in-memory collection is checked with the dialog enabled, so a failure shows
                // the missing link before ChainCouldNotBeBuilt is returned.
                if (!CanCompleteChainBeFormed(completedChain, true, true))
                {
                    return new Tuple<FixPfxResult, string>(FixPfxResult.ChainCouldNotBeBuilt, null);
                }
            }

            // Every collected certificate goes into a single PFX under the same password as the
            // input.
            var fixedPfx = completedChain.Export(X509ContentType.Pfx, password);

            // construct new file name and write out
            var split1 = pfxFilePath.Split("\\".ToCharArray());

            var file = split1[split1.Length - 1];
            // Replace is case-sensitive, so a name like site.PFX keeps its extension and becomes
            // site.PFX-WithChain.pfx.
            var fixedFilename = file.Replace(".pfx", "") + "-WithChain.pfx";
            var dir = pfxFilePath.Replace(file, "");
            // WriteAllBytes overwrites any existing file with the same name.
            File.WriteAllBytes(dir + fixedFilename, fixedPfx);

            return new Tuple<FixPfxResult, string>(FixPfxResult.Success, dir + fixedFilename);
        }

        /// <summary>
        /// Performs the same store-based build as the no-bundle branch of FixPfxFile, but reports
        /// failure by throwing rather than by returning a code.
        /// </summary>
        public static X509Certificate2Collection GetCompleteChainUsingWindows(X509Certificate2 certificate)
        {
            var completedChain = new X509Certificate2Collection();
            var builtChain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.EntireChain,
                    RevocationMode = X509RevocationMode.NoCheck
                }
            };
            builtChain.Build(certificate);

            // if there's an incomplete chain in Windows's store then we cannot fix this
            if (builtChain.ChainStatus.Any(x => x.Status == X509ChainStatusFlags.PartialChain))
            {
                // Only PartialChain triggers the throw; other status flags still return whatever
                // elements were built.
                throw new Exception("Unable to form certificate chain using Windows OS");
            }

            // if not, the chain is there somewhere, and presumably it's only the entry for our certificate that's missing
            foreach (var element in builtChain.ChainElements)
            {
                completedChain.Add(element.Certificate);
            }

            return completedChain;
        }

        /// <summary>
        /// Imports every certificate in the file, so the walk can use issuers bundled in the PFX.
        /// Any import failure is rethrown as a plain Exception, which CheckCertificateDialog shows
        /// as its message.
        /// </summary>
        public static bool CanCompleteChainBeFormed(string certFilePath, string password,
            bool onlyUseWindowsForRootCa, bool showIncompleteChainDialog)
        {
            var certCollection = new X509Certificate2Collection();

            try
            {
                certCollection.Import(certFilePath, password, X509KeyStorageFlags.Exportable);
            }
            catch
            {
                throw new Exception("Unable to open ceritificate");
            }

            return CanCompleteChainBeFormed(certCollection, onlyUseWindowsForRootCa, showIncompleteChainDialog);
        }

        /// <summary>
        /// Walks from the leaf upward, each time finding the current certificate's issuer in the
        /// collection or the local machine Root store, until one passes IsCertificateRootCa.
        /// certificateIdentifiers records the leaf, then each link found, with the missing link
        /// last. When onlyUseWindowsForRootCa is set, a store match that is not a root ends the
        /// walk as a failure, so intermediates must come from the collection.
        /// </summary>
        public static bool CanCompleteChainBeFormed(X509Certificate2Collection collection,
            bool onlyUseWindowsForRootCa, bool showIncompleteChainDialog)
        {
            // Of the four flag combinations, only false for Windows-root-only together with true
            // for the dialog throws.
            if (!onlyUseWindowsForRootCa & showIncompleteChainDialog)
            {
                throw new ArgumentException(
                    "Dialog box is only valid when Windows is only used for finding the root CA. Otherwise file with missing certs other then the CA will be reported as OK if certs are present in the Windows Cert Store.");
            }

            var certificateIdentifiers = new List<string>();
            X509Certificate2 endOfChain;
            try
            {
                // find first node in chain
                endOfChain = GetCertificateAtEndOfChain(collection);
            }
            catch
            {
                // An empty collection, a duplicate key identifier or two candidate leaves all
                // count as an incomplete chain rather than an error.
                return false;
            }

            var successful = false;
            var isFirstCert = true;
            do
            {
                var subjectKeyIDString = GetSubjectKeyIdentifierFromCert(endOfChain);
                // Only the leaf's label uses its subject key identifier; the labels added below
                // use the authority key identifier string instead.
                subjectKeyIDString = subjectKeyIDString != null ? "(" + subjectKeyIDString + ")" : "";

                if (isFirstCert)
                {
                    certificateIdentifiers.Add(endOfChain.Subject + " " + subjectKeyIDString);
                    isFirstCert = false;
                }

                // if certificate is root CA then construction is completed
                if (IsCertificateRootCa(endOfChain))
                {
                    // A self-signed leaf that passes the root test counts as complete straight
                    // away.
                    successful = true;
                    break;
                }

                // The formatted extension text, with its KeyID= prefix removed, is what the
                // collection and store searches below look for.
                var issuerKeyIDString = GetAuthorityKeyIdentifierFromCert(endOfChain);

                // look for issuer certificate
                if (issuerKeyIDString != null)
                {
                    // search the collection for the subject key identifier
                    var foundIssuerCert = GetCertificateFromCollectionBySubjectKeyIdentifier(issuerKeyIDString, collection);


                    // if issuer certificate cannot be found in the collection
                    if (foundIssuerCert == null)
                    {
                        // search the windows certificate store to see if the issuer is in there
                        foundIssuerCert = GetCertificateFromWindowsCertificateStoreBySubjectKeyIdentifier(issuerKeyIDString);

                        // check if certifcate is CA
                        if (foundIssuerCert != null && onlyUseWindowsForRootCa &&
                            !IsCertificateRootCa(foundIssuerCert))
                        {
                            // this means that the issuer is just an intermediate and not a root CA
                            certificateIdentifiers.Add(endOfChain.Issuer + " (" + issuerKeyIDString + ")");
                            // Records the issuer name and key identifier as the missing link,
                            // because a non-root store match is not accepted in this mode.
                            successful = false;
                            break;
                        }
                    }
                    else
                    {
                        certificateIdentifiers.Add(foundIssuerCert.Subject + " (" + issuerKeyIDString + ")");
                    }

                    // Null here means neither source gave a unique match; with
                    // onlyUseWindowsForRootCa off, an intermediate found in the store passes
                    // through and the walk continues from it.
                    if (foundIssuerCert == null)
                    {
                        certificateIdentifiers.Add(endOfChain.Issuer + " (" + issuerKeyIDString + ")");
                        successful = false;
                        break;
                    }

                    
                    // The walk ends only when a certificate passes the root test or an issuer
                    // cannot be found.
                    endOfChain = foundIssuerCert;
                }
                else
                {
                    // Without an AKI, the issuer's distinguished name is matched against subject
                    // names instead.
                    var foundIssuerCert = GetCertificateFromCollectionBySubject(endOfChain.Issuer, collection);


                    if (foundIssuerCert == null)
                    {
                        // Searches the store by subject name and then applies the same root-only
                        // rule as the key identifier branch.
                        foundIssuerCert = GetCertificateFromWindowsCertificateStoreBySubject(endOfChain.Issuer);

                        if (foundIssuerCert != null && onlyUseWindowsForRootCa &&
                            !IsCertificateRootCa(foundIssuerCert))
                        {
                            // Labels in this branch carry no key identifier, since the certificate
                            // has none.
                            certificateIdentifiers.Add(endOfChain.Issuer ?? "");
                            successful = false;
                            break;
                        }
                    }
                    else
                    {
                        certificateIdentifiers.Add(foundIssuerCert.Subject ?? "");
                    }

                    if (foundIssuerCert == null)
                    {
                        certificateIdentifiers.Add(endOfChain.Issuer ?? "");
                        successful = false;
                        break;
                    }

                    endOfChain = foundIssuerCert;
                }
            } while (successful == false);

            // The IncompleteChain window opens only when the walk fails and the dialog was
            // requested; it receives the recorded identifiers, and ShowDialog blocks until it
            // closes.
            if (!successful & showIncompleteChainDialog)
            {
                var form = new IncompleteChain(certificateIdentifiers);
                form.ShowDialog();
            }
            return successful;
        }

        /// <summary>
        /// Keys each certificate by its SKI, or by its subject when there is none, and collects the
        /// issuer keys from each AKI, or issuer name when there is none. The leaf is the one key no
        /// certificate names as its issuer. Example: leaf L (SKI l, AKI i), intermediate I (SKI i,
        /// AKI r), root R (SKI r, no AKI) give keys {l, i, r} and issuers {i, r, R's issuer name},
        /// so L is returned.
        /// </summary>
        private static X509Certificate2 GetCertificateAtEndOfChain(X509Certificate2Collection collection)
        {
            X509Certificate2 endOfChainCert = null;
            var certificates = new Dictionary<string, X509Certificate2>();
            var subjects = new HashSet<string>();
            foreach (var cert in collection)
            {
                var akid = GetAuthorityKeyIdentifierFromCert(cert);
                if (akid == null) // cert is the root CA
                {
                    akid = cert.Issuer;
                }
                var skid = GetSubjectKeyIdentifierFromCert(cert);
                if (skid == null) // cert is the root CA, so we replace the skid with the cert's subject
                {
                    skid = cert.Subject;
                }
                // Dictionary.Add throws on a duplicate key, such as the same certificate appearing
                // twice, and the caller turns that into false.
                certificates.Add(skid.ToLower(), cert);
                if (!subjects.Contains(akid.ToLower())) subjects.Add(akid.ToLower());
            }

            foreach (var skid in certificates.Keys)
            {
                if (!subjects.Contains(skid))
                {
                    if (endOfChainCert == null)
                    {
                        endOfChainCert = certificates[skid];
                    }
                    else
                    {
                        // Two or more candidates mean the collection holds separate chains or
                        // unrelated certificates, so no single leaf is chosen.
                        throw new Exception("Unable to find end of chain certificate in collection");
                    }
                }
            }

            if (endOfChainCert == null)
            {
                // No candidate arises with an empty collection, or with a lone self-signed
                // certificate lacking both identifiers, whose subject key equals its issuer name.
                throw new Exception("Unable to find end of chain certificate in collection");
            }

            return endOfChainCert;
        }

        /// <summary>
        /// Searches only the LocalMachine Root store, opened read-only.
        /// </summary>
        private static X509Certificate2 GetCertificateFromWindowsCertificateStoreBySubject(string subject)
        {
            // the root CA is in the local machines certificate store so search for it
            X509Certificate2 foundCertificate = null;
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                foundCertificate = GetCertificateFromCollectionBySubject(subject, store.Certificates);
              
                store.Close();
            }

            return foundCertificate;
        }

        private static X509Certificate2 GetCertificateFromCollectionBySubject(string subject,
            X509Certificate2Collection collection)
        {
            X509Certificate2 foundCertificate = null;
            var certCollection =
                collection.Find(X509FindType.FindBySubjectDistinguishedName,
                    subject, false);


            // Zero matches and several matches both give null, so a duplicated subject counts as
            // not found.
            if (certCollection.Count == 1) foundCertificate = certCollection[0];
            return foundCertificate;
        }

        private static X509Certificate2 GetCertificateFromWindowsCertificateStoreBySubjectKeyIdentifier(string subjectKeyIdentifier)
        {
            // the root CA is in the local machines certificate store so search for it
            X509Certificate2 foundCertificate = null;
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);

                foundCertificate = GetCertificateFromCollectionBySubjectKeyIdentifier(subjectKeyIdentifier, store.Certificates);

                store.Close();
            }

            return foundCertificate;
        }

        /// <summary>
        /// Counts a certificate as a root when its subject equals its issuer and it does not carry
        /// Basic Constraints with CA set to false. If it has both key identifiers, its AKI text
        /// must also start with its SKI, compared case-insensitively. A missing extension never
        /// disqualifies it.
        /// </summary>
        private static bool IsCertificateRootCa(X509Certificate2 cert)
        {
            // if it's its own issuer then it's the CA
            if (cert.Subject != cert.Issuer) return false;


            bool? basicConstraints = null;
            string subjectKeyIdentifier = null;
            string authorityKeyIdentifier = null;
            foreach (var extension in cert.Extensions)
            {
                if (extension.Oid.FriendlyName == "Basic Constraints")
                {
                    var basicConstraintsExt = (X509BasicConstraintsExtension) extension;
                    basicConstraints = basicConstraintsExt.CertificateAuthority;
                }
                if (extension.Oid.FriendlyName == "Subject Key Identifier")
                {
                    subjectKeyIdentifier = ((X509SubjectKeyIdentifierExtension) extension)
                        .SubjectKeyIdentifier;
                }
                if (extension.Oid.FriendlyName == "Authority Key Identifier")
                {
                    var data = new AsnEncodedData(extension.Oid, extension.RawData);
                    // StartsWith is used because the formatted AKI text can carry more than the
                    // key id after it.
                    authorityKeyIdentifier = data.Format(true).Replace("KeyID=", "").Trim();
                }
            }

            // if there is the attribute in the cert but it's not set for CA then return false
            if (basicConstraints.HasValue && !(bool)basicConstraints) return false;
            if (subjectKeyIdentifier != null && authorityKeyIdentifier != null)
                if (!authorityKeyIdentifier.ToLower().StartsWith(subjectKeyIdentifier.ToLower()))
                {
                    return false;
                }

            return true;
        }

        private static string GetAuthorityKeyIdentifierFromCert(X509Certificate2 cert)
        {
            foreach (var extension in cert.Extensions)
            {
                if (extension.Oid.FriendlyName == "Authority Key Identifier")
                {
                    var data = new AsnEncodedData(extension.Oid, extension.RawData);
                    // Returns the first AKI extension's formatted text without its KeyID= prefix;
                    // callers treat null as a signal to match by issuer name instead.
                    return data.Format(true).Replace("KeyID=", "").Trim();
                }
            }
            return null;
        }

        private static string GetSubjectKeyIdentifierFromCert(X509Certificate2 cert)
        {
            foreach (var extension in cert.Extensions)
            {
                if (extension.Oid.FriendlyName == "Subject Key Identifier")
                {
                    return ((X509SubjectKeyIdentifierExtension) extension).SubjectKeyIdentifier;
                }
            }
            return null;
        }

        private static X509Certificate2 GetCertificateFromCollectionBySubjectKeyIdentifier(
            string subjectKeyIdentifier, X509Certificate2Collection collection)
        {
            X509Certificate2 foundCertificate = null;
            var certCollection =
                collection.Find(X509FindType.FindBySubjectKeyIdentifier,
                    subjectKeyIdentifier, false);

            // A unique match is required; both no match and several matches return null.
            if (certCollection.Count == 1) foundCertificate = certCollection[0];
            return foundCertificate;
        }
    }
}
