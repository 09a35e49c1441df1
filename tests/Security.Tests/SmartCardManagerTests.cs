/*
 * Tests the SmartCardManager HTTP service, which takes a JSON POST with Action and Params.
 * SCMActionRouter sends each action to a class chosen by its name prefix, and the answer is JSON
 * with a StatusCode and, on failure, a Message. One fixture listening on 18181 serves every test
 * in the class; it is started after the router is given the manager and stopped when the class
 * ends. One test instead launches the built program, which answers on 8181. Signing goes through
 * SignInit, login, signature and logout in that order, status actions return a list of named
 * checks, and tests that change the readers restore them in finally.
 */
using Caldania.SmartCardMaganer;
using Caldania.SmartCardMaganer.SCMActions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    public class SmartCardManagerTests : IClassFixture<SmartCardManagerTests.Service>
    {
        /// <summary>SCMManager joined to the action router as the start joins them.</summary>
        public class Service : IDisposable
        {
            /// <summary>
            /// Port 18181 differs from the 8181 the launched program listens on, so the fixture and
            /// the program do not collide.
            /// </summary>
            readonly SCMManager manager = new SCMManager(18181);

            public Service()
            {
                SCMActionRouter.Init(manager);
                manager.Start();
            }

            public void Dispose() => manager.Stop();
        }

        /// <summary>
        /// One HttpClient is shared by every request in the class.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Anonymous-object property names become the JSON Params names. Blocking on Result wraps a
        /// refused connection in AggregateException, which the startup poll catches. The HTTP
        /// status is asserted before the body is parsed.
        /// </summary>
        static JObject Post(string action, object pars = null, int port = 18181, HttpStatusCode status = HttpStatusCode.OK)
        {
            var body = JsonConvert.SerializeObject(new { Action = action, Params = pars });
            var response = client.PostAsync($"http://localhost:{port}/", new StringContent(body)).Result;
            Assert.Equal(status, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Returns the single entry in Checks whose Check name matches, and throws if there is none
        /// or more than one.
        /// </summary>
        static JObject Check(JObject status, string name) => status["Checks"].Cast<JObject>().Single(c => (string)c["Check"] == name);

        [Fact]
        public void TheProgramStartsServesAndLogs()
        {
            // bin/<Configuration>/net48 of the tests, then the program's own
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Five Parent steps climb from the tests' net48 output folder to the folder holding
            // the program's project. bin.Parent.Name is the build configuration, so the program is
            // taken from the same configuration as the tests.
            string root = bin.Parent.Parent.Parent.Parent.Parent.FullName;
            string exe = Path.Combine(root, "002_CaldaniaSmartCardMaganer", "src", "SmartCardMaganer", "bin", bin.Parent.Name, "net48", "SmartCardMaganer.exe");
            var program = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            try
            {
                JObject version = null;
                // Polls up to 100 times, 200 ms apart, so about 20 seconds, until the program
                // answers GetVersion.
                for (int i = 0; i < 100 && version == null; i++)
                {
                    try { version = Post("GetVersion", port: 8181); }
                    catch (AggregateException) { Thread.Sleep(200); }
                }
                // The reported version equals App.Version and must be above 0.0.
                Assert.Equal(App.Version, (string)version["Version"]);
                Assert.True(new Version((string)version["Version"]) > new Version(0, 0));

                // Without SignInit, asking for a signature answers 99 with "Inizializzazione
                // necessaria".
                var signature = Post("SignGetSignature", new { CommonName = "Mario Rossi", hash = "" }, 8181);
                Assert.Equal(99, (int)signature["StatusCode"]);
                Assert.Equal("Inizializzazione necessaria", (string)signature["Message"]);

                string log = (string)Post("GetLog", port: 8181)["Log"];
                // The log also holds earlier runs, so it is cut from the last start line for this
                // version onward, and only this run's entries are checked.
                string thisRun = log.Substring(log.LastIndexOf($"SmartCardManager {App.Version} avviato"));
                Assert.Contains("PresentationFramework", thisRun); // the update window needs WPF, which Mono lacks
                Assert.Contains("Inizializzazione necessaria", thisRun);
            }
            finally
            {
                // Kill in finally keeps the program from outliving the test.
                program.Kill();
            }
        }

        [Fact]
        public void SignsThroughTheService()
        {
            // SignInit answers 0; a signature requested before login is refused with
            // "Autenticazione necessaria".
            Assert.Equal(0, (int)Post("SignInit")["StatusCode"]);
            Assert.Equal("Autenticazione necessaria", (string)Post("SignGetSignature", new { CommonName = "Mario Rossi", hash = "" })["Message"]);

            // A wrong PIN answers 99 with the CKR error name in the message.
            var wrong = Post("SignOpenSessionAndLogin", new { PIN = "00000000" });
            Assert.Equal(99, (int)wrong["StatusCode"]);
            Assert.Contains("CKR_PIN_INCORRECT", (string)wrong["Message"]);

            var login = Post("SignOpenSessionAndLogin", new { PIN = Card.Pin });
            try
            {
                // After sorting by name, index 0 is the signing certificate (IsSottoscrizione) and
                // index 1 the authentication one.
                var certs = login["Certificates"].OrderBy(c => (string)c["CommonName"]).ToList();
                Assert.Equal(new[] { "Mario Rossi", "Mario Rossi Auth", "Mario Rossi Servizi" }, certs.Select(c => (string)c["CommonName"]));
                Assert.True((bool)certs[0]["IsSottoscrizione"] && !(bool)certs[0]["IsAutenticazione"]);
                Assert.True((bool)certs[1]["IsAutenticazione"] && !(bool)certs[1]["IsSottoscrizione"]);
                Assert.True((DateTime)certs[0]["NotBefore"] < DateTime.UtcNow && (DateTime)certs[0]["NotAfter"] > DateTime.UtcNow);

                byte[] data = Encoding.UTF8.GetBytes("pratica 42");
                // The hash parameter is the base64 SHA-256 digest of the data. The reply carries
                // the base64 Signature and the signing Certificate, and the signature is verified
                // against the original data.
                var signature = Post("SignGetSignature", new { CommonName = "Mario Rossi", hash = Convert.ToBase64String(SHA256.Create().ComputeHash(data)) });
                Assert.Equal(0, (int)signature["StatusCode"]);
                var verifier = SignerUtilities.GetSigner("SHA256withRSA");
                verifier.Init(false, new X509CertificateParser().ReadCertificate(Convert.FromBase64String((string)signature["Certificate"])).GetPublicKey());
                verifier.BlockUpdate(data, 0, data.Length);
                Assert.True(verifier.VerifySignature(Convert.FromBase64String((string)signature["Signature"])));
            }
            finally
            {
                // Logging out in finally must answer Result true, so the fixture's session is
                // closed for the tests that follow.
                Assert.True((bool)Post("SignCloseSessionAndLogout")["Result"]);
            }
        }

        [Fact]
        public void SignGetStatusPassesOnTheCardAndWarnsWithoutOne()
        {
            // SignGetStatus lists six checks in a fixed order, and with the default card each one
            // and the overall CheckStatusCode are 0.
            var status = Post("SignGetStatus");
            Assert.Equal(new[] { "Dispositivo", "Librerie di supporto", "Certificato di firma", "Scadenza del certificato di firma", "CA del certificato di firma", "Revoca del certificato di firma" },
                status["Checks"].Select(c => (string)c["Check"]));
            Assert.All(status["Checks"], c => Assert.Equal(0, (int)c["StatusCode"]));
            Assert.Equal(0, (int)status["CheckStatusCode"]);
            try
            {
                // With no card, the device check answers 1 and the other checks are left out, so
                // one entry remains.
                Card.SetReaders("Stand-in Reader 0=");
                status = Post("SignGetStatus");
                Assert.Equal(1, (int)Check(status, "Dispositivo")["StatusCode"]);
                Assert.Single(status["Checks"]);
            }
            finally
            {
                Card.Restore();
            }
        }

        [Fact]
        public void SignSetATREntryMapsACardInNoMap()
        {
            // An ATR in no map makes the device check answer 2, and the overall code equals it.
            // After SignSetATREntry maps the ATR, all six checks run and the overall code is 0;
            // the entry is left in place.
            const string atr = "3B7D96000080318065B0831111E583009000";
            try
            {
                Card.SetReaders("Stand-in Reader 0=" + atr);
                var status = Post("SignGetStatus");
                Assert.Equal(2, (int)Check(status, "Dispositivo")["StatusCode"]);
                Assert.Equal(2, (int)status["CheckStatusCode"]);

                Assert.Equal(0, (int)Post("SignSetATREntry", new { atrPattern = atr, dllName = "bit4ipki.dll" })["StatusCode"]);
                status = Post("SignGetStatus");
                Assert.Equal(6, status["Checks"].Count());
                Assert.Equal(0, (int)status["CheckStatusCode"]);
            }
            finally
            {
                Card.Restore();
            }
        }

        [Fact]
        public void AuthGetStatusForFirefoxAndForTheUserStore()
        {
            // With isFirefox false, SmartCardData reports the library file name, the certificate
            // CN and the issuer CN, and the checks include store import but not the browser
            // module.
            var store = Post("AuthGetStatus", new { isFirefox = false });
            Assert.Equal("bit4ipki.dll", (string)store["SmartCardData"]["Libreria"]);
            Assert.Equal("Mario Rossi Auth", (string)store["SmartCardData"]["Certificato"]);
            Assert.Equal("Stand-in CA", (string)store["SmartCardData"]["CA"]);
            Assert.Equal(0, (int)Check(store, "Revoca del certificato di autenticazione")["StatusCode"]);
            Assert.Equal(0, (int)Check(store, "Importazione del certificato di autenticazione")["StatusCode"]);
            Assert.DoesNotContain(store["Checks"], c => (string)c["Check"] == "Modulo CNS su browser Firefox");

            // With isFirefox true it is the reverse: the browser module check answers 1, and its
            // first solution names the library.
            var firefox = Post("AuthGetStatus", new { isFirefox = true });
            Assert.Equal(1, (int)Check(firefox, "Modulo CNS su browser Firefox")["StatusCode"]);
            Assert.Contains("bit4ipki.dll", (string)Check(firefox, "Modulo CNS su browser Firefox")["Solutions"][0]);
            Assert.DoesNotContain(firefox["Checks"], c => (string)c["Check"] == "Importazione del certificato di autenticazione");
        }

        [Fact]
        public void AuthPINStatusBindsTheParameterWhateverItsCase()
        {
            // The PIN parameter binds whether it is sent as pin or PIN; the right PIN gives 0 and
            // a wrong one gives 1.
            Assert.Equal(0, (int)Post("AuthPINStatus", new { pin = Card.Pin })["PinStatusCode"]);
            Assert.Equal(1, (int)Post("AuthPINStatus", new { PIN = "00000000" })["PinStatusCode"]);
        }

        [Fact]
        public async Task ThePreflightAndAWrongCallAreAnswered()
        {
            const string portal = "https://portale.example.it"; // AllowedOrigins in App.config
            // The preflight answers 200, echoes the allowed origin and lists POST among the
            // allowed methods.
            var preflight = new HttpRequestMessage(HttpMethod.Options, "http://localhost:18181/");
            preflight.Headers.Add("Origin", portal);
            var answer = await client.SendAsync(preflight);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal(portal, answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("POST", answer.Headers.GetValues("Access-Control-Allow-Methods").Single());

            // a page of another site may not call it
            var foreign = new HttpRequestMessage(HttpMethod.Post, "http://localhost:18181/") { Content = new StringContent("{\"Action\":\"SignInit\"}") };
            // A request from an origin outside the allowed list is answered 403 with an empty
            // body.
            foreign.Headers.Add("Origin", "https://altro.example.com");
            answer = await client.SendAsync(foreign);
            Assert.Equal(HttpStatusCode.Forbidden, answer.StatusCode);
            Assert.Equal("", await answer.Content.ReadAsStringAsync());

            // An unknown action and a missing required parameter both answer 400 with StatusCode
            // 99. Post sends no Origin header, and these requests are still handled.
            Assert.Equal(99, (int)Post("Nothing", status: HttpStatusCode.BadRequest)["StatusCode"]);
            Assert.Equal(99, (int)Post("AuthGetStatus", status: HttpStatusCode.BadRequest)["StatusCode"]); // isFirefox missing
        }

        [Fact]
        public void ThePrefixPicksTheActionClass()
        {
            // CreateActionRouter chooses the class from the action name: the Sign prefix goes to
            // SCMSignActions, the Auth prefix to SCMAuthActions, and names with neither prefix,
            // such as GetVersion, go to SCMCommonActions.
            Assert.IsType<SCMSignActions>(SCMActionRouter.CreateActionRouter(SCMActions.SignGetStatus));
            Assert.IsType<SCMAuthActions>(SCMActionRouter.CreateActionRouter(SCMActions.AuthGetStatus));
            Assert.IsType<SCMCommonActions>(SCMActionRouter.CreateActionRouter(SCMActions.GetVersion));
        }
    }
}
