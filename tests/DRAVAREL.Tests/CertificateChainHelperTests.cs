/*
 * Tests CertificateChainHelper against certificates that BouncyCastle generates for each test
 * instance. The constructor makes a CA key, a leaf certificate signed by it and a self-signed
 * certificate, and saves the two end certificates as PFX files in a temporary folder. The tests
 * cover FixPfxFile stopping early, the error for a PFX that cannot be opened, and chain checks
 * against the store's roots. The Windows chain-building test adds the CA to the CurrentUser Root
 * store only for its own duration. xUnit creates a new instance for each test and calls Dispose
 * afterwards, which deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace DRAVAREL.Tests
{
    /// <summary>
    /// Certificates are made fresh for each run: a leaf signed by a CA key, and a self-signed
    /// certificate, each written as a password-protected .pfx in a temporary folder. The CA's
    /// certificate is in no file, and in a store only while a test trusts it.
    /// </summary>
    public class CertificateChainHelperTests : IDisposable
    {
        /// <summary>
        /// Every PFX is written and opened with this; the tests pass "wrong" to make opening fail.
        /// </summary>
        const string Password = "secret";
        static readonly SecureRandom Random = new SecureRandom();

        /// <summary>
        /// A random folder name keeps concurrent or repeated runs from sharing files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string leafPfx;
        readonly string selfSignedPfx;
        /// <summary>
        /// Holds only the CA's DER-encoded certificate, without its private key.
        /// </summary>
        readonly X509Certificate2 caCertificate;

        public CertificateChainHelperTests()
        {
            Directory.CreateDirectory(folder);
            var caKey = NewKeyPair();
            var leafKey = NewKeyPair();
            // Subject and issuer are the same and the CA signs with its own key, making the
            // certificate self-signed.
            caCertificate = new X509Certificate2(NewCertificate("CN=Test CA", caKey, "CN=Test CA", caKey).GetEncoded());
            // The leaf's issuer matches the CA's subject and is signed with the CA's private key,
            // so a chain links up once the CA is found in a store.
            leafPfx = WritePfx("leaf.pfx", NewCertificate("CN=leaf.test", leafKey, "CN=Test CA", caKey), leafKey);
            var selfKey = NewKeyPair();
            selfSignedPfx = WritePfx("self.pfx", NewCertificate("CN=self.test", selfKey, "CN=self.test", selfKey), selfKey);
        }

        public void Dispose()
        {
            // The recursive flag also removes the PFX files inside.
            Directory.Delete(folder, true);
        }

        static AsymmetricCipherKeyPair NewKeyPair()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(Random, 2048));
            return generator.GenerateKeyPair();
        }

        static BcCertificate NewCertificate(string subject, AsymmetricCipherKeyPair subjectKey, string issuer, AsymmetricCipherKeyPair issuerKey)
        {
            var generator = new X509V3CertificateGenerator();
            // A 64-bit probable prime gives a positive, random serial number for every
            // certificate.
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, Random));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetIssuerDN(new X509Name(issuer));
            // Starting a day back means the certificate is already valid when the tests run.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(30));
            generator.SetPublicKey(subjectKey.Public);
            // The CA flag is set only when subject equals issuer, so the CA and self-signed
            // certificates are marked as CAs and the leaf is not; the extension is critical.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(subject == issuer));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey.Private, Random));
        }

        string WritePfx(string name, BcCertificate certificate, AsymmetricCipherKeyPair key)
        {
            var store = new Pkcs12StoreBuilder().Build();
            // The entry's chain holds only the certificate itself, so the PFX never includes the
            // issuing CA.
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(certificate) });
            var path = Path.Combine(folder, name);
            using (var stream = File.Create(path))
            {
                store.Save(stream, Password.ToCharArray(), Random);
            }
            return path;
        }

        X509Certificate2 Open(string path)
        {
            return new X509Certificate2(path, Password, X509KeyStorageFlags.Exportable);
        }

        [Fact]
        public void FixPfxFile_StopsBeforeRepairOnWrongPasswordOrSelfSignedCertificate()
        {
            // Item1 carries the status, and Item2 stays null when the helper stops early.
            var wrongPassword = CertificateChainHelper.FixPfxFile(leafPfx, "wrong");
            Assert.Equal(FixPfxResult.ErrorOpeningPfx, wrongPassword.Item1);
            Assert.Null(wrongPassword.Item2);

            var selfSigned = CertificateChainHelper.FixPfxFile(selfSignedPfx, Password);
            Assert.Equal(FixPfxResult.SelfSignedCertificate, selfSigned.Item1);
            Assert.Null(selfSigned.Item2);
        }

        [Fact]
        public void CheckCertificate_ReportsAFileThatCannotBeOpened()
        {
            var error = Assert.Throws<Exception>(() =>
                CertificateChainHelper.CanCompleteChainBeFormed(leafPfx, "wrong", true, true));
            // The message is compared exactly as the helper writes it, so changing the text there
            // breaks this test.
            Assert.Equal("Unable to open ceritificate", error.Message);
        }

        [Fact]
        public void CanCompleteChainBeFormed_TrueOnlyForAChainEndingInATrustedRoot()
        {
            // The self-signed certificate is in no trusted store, and the leaf's CA is not trusted
            // yet, so both fail.
            Assert.False(CertificateChainHelper.CanCompleteChainBeFormed(new X509Certificate2Collection(Open(selfSignedPfx))));
            Assert.False(CertificateChainHelper.CanCompleteChainBeFormed(new X509Certificate2Collection(Open(leafPfx))));

            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // Picks the first LocalMachine root with that key algorithm OID that is currently
            // valid; First throws if the store has none.
            var trustedRoot = store.Certificates.Cast<X509Certificate2>().First(certificate =>
                certificate.PublicKey.Oid.Value == "1.2.840.113549.1.1.1"
                && certificate.NotBefore < DateTime.Now && certificate.NotAfter > DateTime.Now);
            store.Close();
            Assert.True(CertificateChainHelper.CanCompleteChainBeFormed(new X509Certificate2Collection(trustedRoot)));
        }

        [Fact]
        public void WindowsChainBuilding_GivesTheWholeChainOrThrowsWhenTheIssuerIsInNoStore()
        {
            // Before the CA is added its certificate is in no store, so both methods throw.
            Assert.Throws<Exception>(() => CertificateChainHelper.GetCompleteChainUsingWindows(Open(leafPfx)));
            Assert.Throws<Exception>(() => CertificateChainHelper.GetCompleteCertificateUsingWindows(Open(leafPfx)));

            // Under Mono the CurrentUser Root store is a folder in the home directory.
            var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Adding the CA lets chain building find the leaf's issuer.
            store.Add(caCertificate);
            try
            {
                var chain = CertificateChainHelper.GetCompleteCertificateUsingWindows(Open(leafPfx));
                // The chain lists the leaf first, then its CA.
                Assert.Equal(new[] { "CN=leaf.test", "CN=Test CA" }, chain.Cast<X509Certificate2>().Select(certificate => certificate.Subject));
                // The first element keeps the private key that the PFX supplied.
                Assert.True(chain[0].HasPrivateKey);
            }
            finally
            {
                // Runs even when an assertion fails, so the test CA never stays trusted after the
                // test.
                store.Remove(caCertificate);
                store.Close();
            }
        }
    }
}
