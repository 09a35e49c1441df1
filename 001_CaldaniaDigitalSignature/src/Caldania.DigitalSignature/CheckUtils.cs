/*
 * Answers smart-card readiness questions for signing: whether a card answer-to-reset is present,
 * which PKCS#11 library maps to it, and how a PIN check ends. It also finds the authentication and
 * non-repudiation certificates and checks whether they are current, unrevoked, issued by a CA in a
 * downloaded trust service status list, and present in the Windows certificate stores. Every
 * certificate check flows from the ATR to DLLPath to the Certificati list, then into one of two
 * timed caches. The CA set is filled lazily from the trust list on the first read while it is
 * empty. All state is static, so every caller shares the same caches.
 */
using Caldania.DigitalSignature.Utils;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Caldania.DigitalSignature
{
    public class CheckUtils
    {
        #region Card - Readers
        /// <summary>
        /// DLLPath is lower-cased before its file name is compared with these entries, so they must
        /// stay lower case.
        /// </summary>
        private static List<string> _bit4IdDllList = new List<string> { "bit4opki.dll", "bit4ipki.dll", "bit4xpki.dll" };

        /// <summary>
        /// The app setting, when present, overrides the built-in base address of the trust list.
        /// </summary>
        private static readonly string BASE_URL_TSL = System.Configuration.ConfigurationManager.AppSettings["BASE_URL_TSL"] ?? "https://eidas.agid.gov.it";
        private const string PATH_TSL = "/TL/TSL-IT.xml";
        /// <summary>
        /// Seconds a found certificate is reused before the card is queried again.
        /// </summary>
        private const int CERT_RETRIEVE_TIMEOUT = 15;

        public static bool HasATR =>
            !string.IsNullOrEmpty(ATRUtils.ATR);

        /// <summary>
        /// Any exception while listing ATRs makes this read as false instead of propagating.
        /// </summary>
        public static bool HasMultipleATR
        {
            get
            {
                try
                {
                    return ATRUtils.GetATRs().Count > 1;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Pairs an ATR with the library path resolved for it, so DLLPath can tell whether a cached
        /// path still belongs to the card now inserted.
        /// </summary>
        public class AtrDllTuple : Tuple<string, string>
        {
            public AtrDllTuple(string atr, string dll) : base(atr, dll)
            {

            }

            public string ATR => Item1;

            public string DLLPath => Item2;
        }

        /// <summary>
        /// Stays null until a lookup first returns a non-empty path.
        /// </summary>
        private static AtrDllTuple _lastCheckedATRForDll = null;
        public static string DLLPath
        {
            get
            {
                try
                {
                    // Re-resolves when nothing is cached or the current ATR differs. Example: with
                    // ("A", "x.dll") cached and ATR "B" now present, the lookup runs; if it
                    // returns empty, the old pair is kept and the empty string is returned.
                    if (_lastCheckedATRForDll == null ||
                        string.IsNullOrEmpty(_lastCheckedATRForDll.ATR) ||
                        _lastCheckedATRForDll.ATR != ATRUtils.ATR)
                    {
                        string lastDll = ATRUtils.GetPkcs11DllPath(null);
                        if (!string.IsNullOrEmpty(lastDll))
                        {
                            _lastCheckedATRForDll = new AtrDllTuple(ATRUtils.ATR, lastDll);
                        }

                        return lastDll;
                    }
                    else
                    {
                        return _lastCheckedATRForDll.DLLPath;
                    }
                }
                catch (Exception)
                {
                    // A failing lookup reads as "no mapping", which HasMapping, HasDLL and
                    // IsBit4ID all depend on.
                    return string.Empty;
                }
            }
        }

        public static bool HasMapping =>
            !string.IsNullOrEmpty(DLLPath);

        public static bool HasDLL =>
            HasMapping && File.Exists(DLLPath);

        /// <summary>
        /// Example: a path ending in "BIT4XPKI.DLL" is lower-cased to "bit4xpki.dll", which matches
        /// the list.
        /// </summary>
        public static bool IsBit4ID =>
            HasMapping && _bit4IdDllList.Contains(Path.GetFileName(DLLPath.ToLower()));

        public static string SystemDLL =>
            ATRUtils.GetSystemPkcs11DllPath();

        /// <summary>
        /// Reads certificates only when an ATR is present and the mapped library file exists.
        /// Otherwise, or after a logged error, it returns an empty list, so the FirstOrDefault
        /// calls in the getters yield null.
        /// </summary>
        private static List<EcoSCMCert> Certificati
        {
            get
            {
                List<EcoSCMCert> lstCerti = new List<EcoSCMCert>();
                try
                {
                    if (HasATR)
                    {
                        if (HasDLL)
                        {
                            return SignatureUtils.GetCertificates(DLLPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.Error();
                }

                return lstCerti;
            }
        }
        #endregion

        #region KnownCAs
        /// <summary>
        /// Parses the body only when the status is 200 and the media type is application/xml or
        /// text/xml. Any other response yields null, and a logged parse error also yields null. The
        /// request is waited on through Result, and only the body read is awaited.
        /// </summary>
        public static async Task<XDocument> GetTrustServiceStatusListAsync()
        {
            using (var client = new HttpClient
            {
                BaseAddress = new Uri(BASE_URL_TSL),
            })
            {
                HttpResponseMessage response = client.GetAsync(PATH_TSL).Result;

                //Checking the response is successful or not which is sent using HttpClient    
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (response.Content.Headers.ContentType.MediaType == "application/xml" || response.Content.Headers.ContentType.MediaType == "text/xml")
                    {
                        try
                        {
                            //Read Content from Response Body  
                            string tsl = await response.Content.ReadAsStringAsync();
                            return XDocument.Parse(tsl);
                        }
                        catch (Exception ex)
                        {
                            ex.Error();
                            return null;
                        }                        
                    }                    
                }
            }

            return null;
        }        

        /// <summary>
        /// Replaces the CA set with the subject names of certificates nested under TSPService,
        /// ServiceInformation, ServiceDigitalIdentity and DigitalId. Elements are matched by local
        /// name, so any namespace works. A null document leaves the current set untouched.
        /// </summary>
        public static void LoadCAList(XDocument xDoc)
        {
            if (xDoc != null)
            {
                _mapCAs = new HashSet<X509Name>(
                    (
                        from tspService in xDoc.Descendants()
                        where tspService.Name.LocalName == "TSPService"
                        from serviceInfo in tspService.Descendants().Where(t => t.Name.LocalName == "ServiceInformation")
                        from serviceDigId in serviceInfo.Descendants().Where(i => i.Name.LocalName == "ServiceDigitalIdentity")
                        from digId in serviceDigId.Descendants().Where(i => i.Name.LocalName == "DigitalId")
                        from x509Cert in digId.Descendants().Where(i => i.Name.LocalName == "X509Certificate")
                        select x509Cert.Value
                    )
                    .Distinct()
                    .ToList()
                    .Select((cert) =>
                    {
                        // An entry that is not valid base64 or DER is logged and dropped instead
                        // of aborting the whole load.
                        try
                        {
                            return X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(Convert.FromBase64String(cert))).Subject;
                        } 
                        catch (Exception ex)
                        {
                            ex.Error();
                            return null;
                        }                        
                    })
                    .Where(dn => dn != null));
            }
        }

        public static bool HasKnownCAs =>
            KnownCAs.Count > 0;

        private static HashSet<X509Name> _mapCAs = new HashSet<X509Name>();
        /// <summary>
        /// Loads on the first read while the set is empty. If the download or parse fails, the set
        /// stays empty and the next read tries again.
        /// </summary>
        private static HashSet<X509Name> KnownCAs
        {
            get
            {
                if (_mapCAs.Count == 0)
                {
                    LoadCAList(GetTrustServiceStatusListAsync().Result);
                }
                return _mapCAs; 
            }
        }
        #endregion

        #region Certificato di autenticazione
        /// <summary>
        /// MinValue makes the first elapsed-time comparison exceed the window.
        /// </summary>
        private static DateTime _lastTimeStampAuthCert = DateTime.MinValue;
        private static EcoSCMCert _lastAuthCertCached = null;
        
        public static string AuthCertificateIssuer 
        {
            get
            {
                EcoSCMCert authCert = GetAuthCert();
                if (authCert != null)
                {
                    return authCert.Issuer;
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        public static X509Name AuthCertificateIssuerName
        {
            get
            {
                EcoSCMCert authCert = GetAuthCert();
                if (authCert != null)
                {
                    return authCert.X509CertStruct.Issuer;
                }
                else
                {
                    return null;
                }
            }
        }

        public static EcoSCMCert GetAuthCert()
        {
            // Example: a certificate found at 10:00:00 is returned from the cache at 10:00:10, and
            // at 10:00:16 (16 > 15) the card is queried again. The timestamp is set only on a hit,
            // so while nothing is found every call reads the card.
            if (_lastAuthCertCached == null || DateTime.Now.Subtract(_lastTimeStampAuthCert).TotalSeconds > CERT_RETRIEVE_TIMEOUT)
            {
                // The authentication certificate is the first one with the digital-signature usage
                // and the web-authentication extension.
                _lastAuthCertCached = Certificati.Where(c => c.IsDigitalSignature && c.HasWebAuthExt).FirstOrDefault();
                if (_lastAuthCertCached != null)
                {
                    _lastTimeStampAuthCert = DateTime.Now;
                }
            }

            return _lastAuthCertCached;
        }

        public static bool HasAuthCertificate =>
            GetAuthCert() != null;

        /// <summary>
        /// Both ends of the validity window are inclusive and compared against local time.
        /// </summary>
        public static bool IsAuthCertValid
        {
            get
            {
                EcoSCMCert authCert = GetAuthCert();
                return
                    authCert != null &&
                    authCert.X509CertStruct.EndDate.ToDateTime() >= DateTime.Now &&
                    authCert.X509CertStruct.StartDate.ToDateTime() <= DateTime.Now;
            }
        }

        /// <summary>
        /// The pattern match binds the certificate and short-circuits to false when there is none,
        /// so the CRL is consulted only for a present certificate.
        /// </summary>
        public static bool IsAuthCertRevoked =>
            GetAuthCert() is EcoSCMCert authCert && CRLUtil.IsRevoked(new X509Certificate(authCert.X509CertStruct));

        /// <summary>
        /// Matches either by an equivalent issuer name or by the upper-cased issuer string
        /// containing a fixed token. Both tests sit inside Any, so the result is false whenever the
        /// CA set is empty.
        /// </summary>
        public static bool IsAuthCertFromKnownCA =>
            KnownCAs.Any((ca) => ca.Equivalent(AuthCertificateIssuerName) || AuthCertificateIssuer.ToUpper().Contains("CALDANIA"));

        /// <summary>
        /// Requires a known-CA issuer and the certificate's subject in the personal store before
        /// looking for a root certificate whose subject equals the authentication certificate's
        /// issuer.
        /// </summary>
        public static bool IsAuthCertIssuerInStore
        {
            get
            {
                if (IsAuthCertFromKnownCA && IsAuthCertInStore)
                {
                    EcoSCMCert authCert = GetAuthCert();
                    if (authCert != null)
                    {
                        // The StoreName-only constructor opens the current user's store.
                        X509Store storeCAs = new X509Store(StoreName.Root);
                        storeCAs.Open(OpenFlags.ReadOnly);
                        foreach (var cert in storeCAs.Certificates)
                        {
                            var pCert = DotNetUtilities.FromX509Certificate(cert);
                            if (pCert.SubjectDN.Equivalent(authCert.X509CertStruct.Issuer))
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Matches by subject name only, comparing each certificate in the current user's personal
        /// store with the card certificate's subject.
        /// </summary>
        public static bool IsAuthCertInStore
        {
            get
            {
                EcoSCMCert authCert = GetAuthCert();
                if (authCert != null)
                {
                    X509Store storeCerts = new X509Store(StoreName.My);
                    storeCerts.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 certStore in storeCerts.Certificates)
                    {
                        var pCert = DotNetUtilities.FromX509Certificate(certStore);
                        if (pCert.SubjectDN.Equivalent(authCert.X509CertStruct.Subject))
                        {
                            return true;
                        }                            
                    }
                }
                return false;
            }           
        }
        #endregion

        #region Certificato di sottoscrizione
        private static DateTime _lastTimeStampSignCert = DateTime.MinValue;
        private static EcoSCMCert _lastSignCertCached = null;

        /// <summary>
        /// Uses the same timed caching as GetAuthCert, with its own timestamp, and picks the first
        /// certificate with the non-repudiation usage.
        /// </summary>
        public static EcoSCMCert GetSignCert()
        {
            if (_lastSignCertCached == null || DateTime.Now.Subtract(_lastTimeStampSignCert).TotalSeconds > CERT_RETRIEVE_TIMEOUT)
            {
                _lastSignCertCached = Certificati.Where(c => c.IsNonRepudiation).FirstOrDefault();
                if (_lastSignCertCached != null)
                {
                    _lastTimeStampSignCert = DateTime.Now;
                }
            }

            return _lastSignCertCached;
        }

        public static string SignCertificateIssuer
        {
            get
            {
                EcoSCMCert signCert = GetSignCert();
                if (signCert != null)
                {
                    return signCert.Issuer;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public static X509Name SignCertificateIssuerName
        {
            get
            {
                EcoSCMCert signCert = GetSignCert();
                if (signCert != null)
                {
                    return signCert.X509CertStruct.Issuer;
                }
                else
                {
                    return null;
                }
            }
        }

        public static bool HasSignCertificate =>
            GetSignCert() != null;

        /// <summary>
        /// Both ends of the window are inclusive, just as in IsAuthCertValid.
        /// </summary>
        public static bool IsSignCertValid
        {
            get
            {
                EcoSCMCert signCert = GetSignCert();
                return
                    signCert != null &&
                    signCert.X509CertStruct.EndDate.ToDateTime() >= DateTime.Now &&
                    signCert.X509CertStruct.StartDate.ToDateTime() <= DateTime.Now;
            }
        }

        public static bool IsSignCertRevoked =>
            GetSignCert() is EcoSCMCert signCert && CRLUtil.IsRevoked(new X509Certificate(signCert.X509CertStruct));

        /// <summary>
        /// Uses the same matching as IsAuthCertFromKnownCA, applied to the signing certificate's
        /// issuer, so it is also false when the CA set is empty.
        /// </summary>
        public static bool IsSignCertFromKnownCA =>
            KnownCAs.Any((ca) => ca.Equivalent(SignCertificateIssuerName) || SignCertificateIssuer.ToUpper().Contains("CALDANIA"));
        #endregion

        #region PIN
        /// <summary>
        /// Maps the PKCS#11 result of trying the PIN to a PINStatus. Any other return code, or a
        /// missing library file, gives ErroreGenerico.
        /// </summary>
        public static PINStatus CheckPINStatus(string PIN)
        {
            if (HasDLL)
            {
                CKR pinStatus = SignatureUtils.GetPINStatus(DLLPath, PIN);
                if (pinStatus == CKR.OK)
                {
                    return PINStatus.Ok;
                }
                else if (pinStatus == CKR.PIN_INCORRECT)
                {
                    return PINStatus.Errato;
                }
                else if (pinStatus == CKR.PIN_INVALID)
                {
                    return PINStatus.NonValido;
                }
                else if (pinStatus == CKR.PIN_LOCKED)
                {
                    return PINStatus.Bloccato;
                }
            }

            return PINStatus.ErroreGenerico;
        }
        #endregion
    }
}
