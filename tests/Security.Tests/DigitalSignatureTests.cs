/*
 * Tests the smart-card signing library end to end against the card that Card sets up. The covered
 * steps are reading the ATR and following reader changes, mapping an ATR to a PKCS#11 library
 * path, reading and checking the token's certificates, CRL revocation, loading the trusted CA
 * list, PIN checks and a full signing session. Several tests change shared static state: the
 * reader list through Card.SetReaders, the cached certificates in CheckUtils, the loaded CA list
 * and the hub singleton's session. Each of them puts that state back in a finally block so that
 * later tests see the default card again. This only works because the assembly attribute in
 * INIFileTests runs the tests one at a time.
 */
using Caldania.DigitalSignature;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Security.Tests
{
    public class DigitalSignatureTests
    {
        /// <summary>
        /// Builds the full path of a library under the card folder's lib subfolder, which is the
        /// form GetPkcs11DllPath and DLLPath return for a mapped library, not the bare file name.
        /// </summary>
        static string CardLib(string dll) => Path.Combine(Card.Dir, "lib", dll);

        [Fact]
        public void ReadsTheATRAndFollowsTheReaderEvents()
        {
            try
            {
                // With the default readers there is exactly one card, and its ATR equals Card.ATR,
                // so HasATR holds and HasMultipleATR does not.
                Assert.Equal(Card.ATR, ATRUtils.ATR);
                Assert.True(CheckUtils.HasATR);
                Assert.False(CheckUtils.HasMultipleATR);

                // Readers are given as "name=ATR" strings; two readers with ATRs make GetATRs
                // return two entries and turn HasMultipleATR true.
                Card.SetReaders("Stand-in Reader 0=" + Card.ATR, "Stand-in Reader 1=3BD218008131FE58C90114");
                Assert.Equal(2, ATRUtils.GetATRs().Count);
                Assert.True(CheckUtils.HasMultipleATR);

                // With one reader left, ATRUtils.ATR reports the new card, so the value follows
                // each reader change rather than keeping the first one read.
                Card.SetReaders("Stand-in Reader 0=3BD218008131FE58C90114");
                Assert.Equal("3BD218008131FE58C90114", ATRUtils.ATR);

                // A reader with an empty ATR counts as no card present.
                Card.SetReaders("Stand-in Reader 0=");
                Assert.False(CheckUtils.HasATR);
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the changed readers
                // to other tests; the assertion after the block confirms the default ATR is back.
                Card.Restore();
            }
            Assert.Equal(Card.ATR, ATRUtils.ATR);
        }

        /// <summary>
        /// Each case pairs an ATR with the library it must map to, and the trailing comments name
        /// the map and matching rule being exercised. A null library means no map matches, and then
        /// GetPkcs11DllPath returns an empty string, not null. The "shorter" ATR drops the last
        /// byte of the [08-0d] case and no longer maps, so a pattern has to match the whole ATR,
        /// not just a prefix.
        /// </summary>
        [Theory]
        [InlineData("3BFF1800008131FE55006B02090703010101434E5310318066", "bit4p11.dll")] // private map
        [InlineData(Card.ATR, "bit4ipki.dll")] // ATR INI map, '_' wildcards
        [InlineData("3BDF18008131FE7D006B150C0180011101434E5310318050", "bit4opki.dll")] // pkcs11devices, '..'
        [InlineData("3BF2180002C10A31FE58C80D51", "siecap11.dll")] // pkcs11devices, [08-0d]
        [InlineData("3BF2180002C10A31FE58C80D", null)] // shorter
        [InlineData("3B00000000000000000000000000", null)] // in no map
        public void MapsTheATRToTheLibraryInTheSystemPath(string atr, string dll)
        {
            Assert.Equal(dll == null ? "" : CardLib(dll), ATRUtils.GetPkcs11DllPath(atr));
        }

        [Fact]
        public void FindsTheLibraryInTheDikeAndBusinessKeyFolders()
        {
            // on Linux these Windows paths are plain file names in the current folder
            string dike = @"C:\Program Files\Infocert\DiKe 6\bit4p11.dll", key = @"E:\InfoCert\bit4p11.dll";
            // Empty files are enough because the test only looks at the Name of the file getPKCS11
            // returns. They are created before the lookups and removed in finally.
            File.WriteAllText(dike, "");
            File.WriteAllText(key, "");
            try
            {
                const string atr = "3BFF1800008131FE55006B02090703010101434E5310318066";
                // The same ATR resolves to a different folder for each SearchLocation, and an ATR
                // with no library in that folder gives null.
                Assert.Equal(dike, ATRUtils.getPKCS11(atr, ATRUtils.SearchLocation.Dike).Name);
                Assert.Equal(key, ATRUtils.getPKCS11(atr, ATRUtils.SearchLocation.BusinessKey).Name);
                Assert.Null(ATRUtils.getPKCS11("3BD218008131FE58C90114", ATRUtils.SearchLocation.Dike));
            }
            finally
            {
                File.Delete(dike);
                File.Delete(key);
            }
        }

        [Fact]
        public void FindsTheCardLibrary()
        {
            // DLLPath and GetSystemPkcs11DllPath both take the default card's ATR to the same
            // library path; the flags report that the mapping exists, that its file exists, and
            // that IsBit4ID holds.
            Assert.Equal(CardLib("bit4ipki.dll"), CheckUtils.DLLPath);
            Assert.Equal(CardLib("bit4ipki.dll"), ATRUtils.GetSystemPkcs11DllPath());
            Assert.True(CheckUtils.HasMapping);
            Assert.True(CheckUtils.HasDLL);
            Assert.True(CheckUtils.IsBit4ID);
        }

        [Fact]
        public void ReadsTheCertificatesOnTheToken()
        {
            // Sorting the subject names makes the comparison independent of the order in which
            // GetCertificates returns the token's three certificates.
            var certs = SignatureUtils.GetCertificates(CheckUtils.DLLPath);
            Assert.Equal(new[] { "Mario Rossi", "Mario Rossi Auth", "Mario Rossi Servizi" }, certs.Select(c => c.SubjectCN).OrderBy(n => n));
            // A certificate without key usage sets none of the three usage flags.
            var plain = certs.Single(c => c.SubjectCN == "Mario Rossi Servizi"); // no key usage
            Assert.False(plain.IsDigitalSignature || plain.IsNonRepudiation || plain.HasWebAuthExt);

            // The authentication certificate has digital signature and the web authentication
            // extension but not non-repudiation; the signing certificate checked below has
            // non-repudiation and lacks the extension.
            var auth = CheckUtils.GetAuthCert();
            Assert.Equal("CN=Mario Rossi Auth, O=Stand-in, C=IT", auth.Subject);
            Assert.Equal("CN=Stand-in CA, O=Stand-in Trust Services, C=IT", auth.Issuer);
            Assert.Equal("Stand-in CA", auth.IssuerCN);
            Assert.Equal("AUTH", auth.CertId);
            Assert.True(auth.IsDigitalSignature && auth.HasWebAuthExt && !auth.IsNonRepudiation);
            // Validity is formatted as "[from, to]" in dd/MM/yyyy, and the expected range is today
            // through today plus 730 days.
            Assert.Equal($"[{DateTime.Now:dd/MM/yyyy}, {DateTime.Now.AddDays(730):dd/MM/yyyy}]", auth.Validity);

            var sign = CheckUtils.GetSignCert();
            Assert.Equal("Mario Rossi", sign.SubjectCN);
            Assert.Equal("SIGN", sign.CertId);
            Assert.True(sign.IsNonRepudiation && !sign.HasWebAuthExt);
        }

        [Fact]
        public void ChecksTheCertificates()
        {
            // With the default card, both certificates are valid, not revoked and issued by a CA
            // in the loaded list, and both the auth certificate and its issuer are found in the
            // store.
            Assert.True(CheckUtils.IsAuthCertValid);
            Assert.True(CheckUtils.IsSignCertValid);
            Assert.False(CheckUtils.IsAuthCertRevoked);
            Assert.False(CheckUtils.IsSignCertRevoked);
            Assert.True(CheckUtils.HasKnownCAs);
            Assert.True(CheckUtils.IsAuthCertFromKnownCA);
            Assert.True(CheckUtils.IsSignCertFromKnownCA);
            Assert.True(CheckUtils.IsAuthCertInStore);
            Assert.True(CheckUtils.IsAuthCertIssuerInStore);
            try
            {
                // Removing the card is not enough on its own, because CheckUtils keeps the last
                // certificates it read in private static fields. The loop clears those fields by
                // reflection so that the next checks read again with no card, and with no card the
                // revocation checks return false rather than throw.
                Card.SetReaders("Stand-in Reader 0=");
                // These names must match CheckUtils' private static fields: if a field is renamed,
                // GetField returns null and the test fails on SetValue.
                foreach (var cached in new[] { "_lastAuthCertCached", "_lastSignCertCached" })
                    typeof(CheckUtils).GetField(cached, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                Assert.False(CheckUtils.IsAuthCertRevoked);
                Assert.False(CheckUtils.IsSignCertRevoked);
            }
            finally
            {
                Card.Restore();
            }
        }

        [Fact]
        public void RevocationComesFromTheCRL()
        {
            // IsRevoked checks a certificate against the CRL it points to; the revoked certificate
            // is listed there and the signing one is not.
            var parser = new X509CertificateParser();
            Assert.True(CRLUtil.IsRevoked(parser.ReadCertificate(File.ReadAllBytes(Path.Combine(Card.Dir, "revoked.der")))));
            Assert.False(CRLUtil.IsRevoked(parser.ReadCertificate(File.ReadAllBytes(Path.Combine(Card.Dir, "sign.der")))));
            // the CA names no CRL
            Assert.ThrowsAny<Exception>(() => CRLUtil.IsRevoked(parser.ReadCertificate(File.OpenRead(Path.Combine(Card.Dir, "ca.crt")))));
        }

        [Fact]
        public async Task ACAOutsideTheTrustedListIsNotKnown()
        {
            // A non-CA certificate becomes the only entry of the trusted list, so the list is not
            // empty but holds neither card certificate's issuer.
            var other = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Card.Dir, "revoked.der")));
            try
            {
                // A minimal trusted-list document: each trusted certificate is base64 DER inside
                // X509Certificate, nested under TSPService, ServiceInformation,
                // ServiceDigitalIdentity and DigitalId.
                CheckUtils.LoadCAList(XDocument.Parse(
                    $"<TrustServiceStatusList><TSPService><ServiceInformation><ServiceDigitalIdentity><DigitalId><X509Certificate>{other}</X509Certificate></DigitalId></ServiceDigitalIdentity></ServiceInformation></TSPService></TrustServiceStatusList>"));
                Assert.True(CheckUtils.HasKnownCAs);
                Assert.False(CheckUtils.IsAuthCertFromKnownCA);
                Assert.False(CheckUtils.IsSignCertFromKnownCA);
                // IsAuthCertIssuerInStore also turns false, so it depends on the loaded list and
                // not only on the store.
                Assert.False(CheckUtils.IsAuthCertIssuerInStore);
            }
            finally
            {
                // Reloading the list from GetTrustServiceStatusListAsync in finally puts the
                // regular CA list back for later tests, and the assertion after the block confirms
                // it.
                CheckUtils.LoadCAList(await CheckUtils.GetTrustServiceStatusListAsync());
            }
            Assert.True(CheckUtils.IsAuthCertFromKnownCA);
        }

        [Fact]
        public void ChecksThePIN()
        {
            // CheckPINStatus turns the token's login result into PINStatus: Ok for the right PIN,
            // Errato for a wrong one and ErroreGenerico with no card. GetPINStatus instead returns
            // the raw CKR code.
            Assert.Equal(PINStatus.Ok, CheckUtils.CheckPINStatus(Card.Pin));
            Assert.Equal(PINStatus.Errato, CheckUtils.CheckPINStatus("00000000"));
            Assert.Equal(CKR.PIN_INCORRECT, SignatureUtils.GetPINStatus(CheckUtils.DLLPath, "00000000"));
            try
            {
                Card.SetReaders("Stand-in Reader 0=");
                Assert.Equal(PINStatus.ErroreGenerico, CheckUtils.CheckPINStatus(Card.Pin));
            }
            finally
            {
                Card.Restore();
            }
        }

        [Fact]
        public void SignsInASession()
        {
            // FirmaHubImpl is a singleton, so its session state carries across tests. Init comes
            // before OpenSessionAndLogin.
            var hub = FirmaHubImpl.Instance;
            hub.Init();
            Assert.True(hub.IsInit);
            // A wrong PIN throws PKCS11Exception carrying CKR.PIN_INCORRECT and leaves IsPINOK
            // false.
            Assert.Equal(CKR.PIN_INCORRECT, Assert.Throws<PKCS11Exception>(() => hub.OpenSessionAndLogin("00000000")).ErrorCode);
            Assert.False(hub.IsPINOK);
            try
            {
                // Logging in with the right PIN returns the token's three certificates.
                Assert.Equal(3, hub.OpenSessionAndLogin(Card.Pin).Count);
                Assert.True(hub.IsPINOK);

                byte[] data = Encoding.UTF8.GetBytes("documento da firmare");
                // GetSignature takes the base64 of a SHA-256 digest, not the data itself. It
                // returns a base64 signature, puts the signing certificate's base64 DER in crt and
                // the signing time in UTC in utc.
                string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(data));
                string signature = hub.GetSignature("Mario Rossi", hash, out string crt, out DateTime utc);

                var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(crt));
                Assert.Equal("Mario Rossi", new CertificateName(cert.SubjectDN).CommonName);
                // Verifying SHA256withRSA over the raw data succeeds only if the card signed the
                // digest in the same PKCS#1 v1.5 form a signer builds from the data.
                var verifier = SignerUtilities.GetSigner("SHA256withRSA");
                verifier.Init(false, cert.GetPublicKey());
                verifier.BlockUpdate(data, 0, data.Length);
                Assert.True(verifier.VerifySignature(Convert.FromBase64String(signature)));
                // The reported signing time must be within one minute of the current UTC time.
                Assert.True(Math.Abs((DateTime.UtcNow - utc).TotalMinutes) < 1);

                // A common name that matches no certificate on the token throws.
                Assert.ThrowsAny<Exception>(() => hub.GetSignature("Nessuno", hash, out crt, out utc));
            }
            finally
            {
                // Logging out in finally ends the session even if an assertion fails, and IsPINOK
                // is false afterwards.
                hub.CloseSessionAndLogout();
            }
            Assert.False(hub.IsPINOK);
        }

        [Fact]
        public void SetATREntryMapsAnUnknownCard()
        {
            // An ATR in no map gives an empty path until SetATREntry adds it, after which it
            // resolves to the full library path; the test leaves the entry in place.
            const string atr = "3B8F8001804F0CA0000003060300030000000068";
            Assert.Equal("", ATRUtils.GetPkcs11DllPath(atr));
            FirmaHubImpl.Instance.SetATREntry(atr, "bit4ipki.dll");
            Assert.Equal(CardLib("bit4ipki.dll"), ATRUtils.GetPkcs11DllPath(atr));
        }
    }
}
