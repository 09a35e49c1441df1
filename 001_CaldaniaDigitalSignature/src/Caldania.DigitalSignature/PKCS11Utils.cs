/*
 * Lists the certificates available through a PKCS#11 session and finds the RSA private key that
 * belongs to one of them. GetAllCerts keeps a process-wide cache of parsed certificates. The cache
 * is refreshed when older than 15 seconds, when empty, or after ATRUtils reports a reader or card
 * change. _getAllCerts runs the object search itself and builds one EcoSCMCert per certificate.
 * GetPrivateKey links a chosen certificate to its key by comparing the ASCII text of their CKA_ID
 * values.
 */
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Caldania.DigitalSignature
{
    public class PKCS11Utils
    {
        #region CachedCert Cache
        /// <summary>
        /// Shared by all sessions: a list read through one session goes to later callers with a
        /// different session until it expires or is invalidated.
        /// </summary>
        private static List<EcoSCMCert> _listCachedCerts = null;
        private static DateTime _lastTimeStampCert = DateTime.MinValue;
        /// <summary>
        /// Maximum age, in seconds, of the cached certificate list.
        /// </summary>
        private const int CERT_RETRIEVE_TIMEOUT = 15; // 15 secondi
        private static bool _NeedReload = true;
        #endregion
        #region static ctor
        /// <summary>
        /// Because of these subscriptions, any reader or card change reported through ATRUtils
        /// makes the next GetAllCerts call reload.
        /// </summary>
        static PKCS11Utils()
        {
            //Ricarica ogni 15 secondi
            //Ricarica At Watcher On Reload Event Readers
            ATRUtils.ReaderChangeEvent += (s, e) =>
            {
                _NeedReload = true;
            };
            ATRUtils.CardChangeEvent += (s, e) =>
            {
                _NeedReload = true;
            };
        }
        #endregion

        /// <summary>
        /// Values are X.509 KeyUsage bit positions, used as indexes into the bool array returned by
        /// GetKeyUsage.
        /// </summary>
        private enum KeyUsageEnum
        {
            digitalSignature = 0,
            nonRepudiation = 1,
            keyEncipherment = 2,
            dataEncipherment = 3,
            keyAgreement = 4,
            keyCertSign = 5,
            cRLSign = 6,
            encipherOnly = 7,
            decipherOnly = 8
        }

        #region Get certs + ExtendedKeyUsage
        /// <summary>
        /// Reloads under sm_Sync when the cache is missing, empty, older than CERT_RETRIEVE_TIMEOUT
        /// or flagged, then filters it into a new list outside the lock. With bOnlyNonRepudiation
        /// false every cached certificate is returned; with true, only those whose KeyUsage has
        /// nonRepudiation. Example: a call 5 s after a load, with no events, reuses the list and
        /// ignores session.
        /// </summary>
        public static List<EcoSCMCert> GetAllCerts(Session session, bool bOnlyNonRepudiation)
        {
            lock (sm_Sync)
            {
                if (_listCachedCerts == null || _listCachedCerts.Count == 0 || (DateTime.Now.Subtract(_lastTimeStampCert).TotalSeconds > CERT_RETRIEVE_TIMEOUT || _NeedReload))
                {
                    _listCachedCerts = _getAllCerts(session);
                    _lastTimeStampCert = DateTime.Now;
                    _NeedReload = false;
                }
            }
            return (from c in _listCachedCerts where !bOnlyNonRepudiation || c.IsNonRepudiation select c).ToList();
        }

        /// <summary>
        /// Guards the cache check and refresh in GetAllCerts.
        /// </summary>
        private static object sm_Sync = new object();

        /// <summary>
        /// Extended key usage OID searched for in each certificate's EKU list to set HasWebAuthExt.
        /// </summary>
        private const string TLSWebClientAuthentication = "1.3.6.1.5.5.7.3.2";
        private const string SmartCardLogon = "1.3.6.1.4.1.311.20.2.2";

        /// <summary>
        /// Searches every certificate object in the session, two at a time until a batch comes back
        /// empty, and parses each one into an EcoSCMCert. It bypasses the cache. FindObjectsFinal
        /// runs in finally because PKCS#11 allows only one active find per session, so a later
        /// FindObjectsInit would otherwise fail.
        /// </summary>
        public static List<EcoSCMCert> _getAllCerts(Session session)
        {
            var allCerts = new List<EcoSCMCert>();

            session.FindObjectsInit(new P11Attribute[] { new ObjectClassAttribute(CKO.CERTIFICATE) });
            try
            {
                for (P11Object[] found = session.FindObjects(2); found.Length > 0; found = session.FindObjects(2)) // fino all'ultimo certificato
                foreach (X509PublicKeyCertificate cert in found)
                {
                    // cert.Value holds the DER encoding, which is decoded into the X.509 structure
                    // that supplies names, dates and key usage.
                    var certObjNode = Asn1Object.FromByteArray(cert.Value.Value);

                    var x509CertStructure = X509CertificateStructure.GetInstance(certObjNode);
                    var x509Cert = new X509Certificate(x509CertStructure);

                    // CertId decodes the CKA_ID bytes as ASCII, the same decoding GetPrivateKey
                    // uses for matching. With no KeyUsage extension both usage flags are false.
                    // HasWebAuthExt is true only when the EKU list contains
                    // TLSWebClientAuthentication.
                    var ecoScmCert = new EcoSCMCert()
                    {
                        X509CertStruct = x509CertStructure,
                        Subject = new CertificateName(x509CertStructure.Subject).ToNormalizeDN(),
                        SubjectCN = new CertificateName(x509CertStructure.Subject).CommonName,
                        Issuer = new CertificateName(x509CertStructure.Issuer).ToNormalizeDN(),
                        IssuerCN = new CertificateName(x509CertStructure.Issuer).CommonName,
                        CertId = Encoding.ASCII.GetString(cert.Id.Value),
                        HObj = cert.hObj,
                        IsDigitalSignature = x509Cert.GetKeyUsage()?[(int)KeyUsageEnum.digitalSignature] ?? false,
                        IsNonRepudiation = x509Cert.GetKeyUsage()?[(int)KeyUsageEnum.nonRepudiation] ?? false,
                        HasWebAuthExt = (x509Cert.GetExtendedKeyUsage() != null? (from ext in x509Cert.GetExtendedKeyUsage().Cast<DerObjectIdentifier>()
                                                    where ext.Id.Equals(TLSWebClientAuthentication)
                                                    select true).Any() : false)
                    };


                    allCerts.Add(ecoScmCert);
                }
            }
            finally
            {
                session.FindObjectsFinal();
            }
            return allCerts;
        }
        #endregion

        #region GetPrivateKey

        /// <summary>
        /// Searches for RSA private keys and returns the first whose CKA_ID, decoded as ASCII,
        /// equals signerCert.CertId, or null if none does. Only one FindObjects call is made, so at
        /// most the first 10 keys returned are examined.
        /// </summary>
        public static RSAPrivateKey GetPrivateKey(Session session, EcoSCMCert signerCert)
        {
            Utils.Logger.Info("privateKey: " + signerCert.CertId);
            RSAPrivateKey signingKey = null;
            //Search the private key
            session.FindObjectsInit(new P11Attribute[] {
                                new ObjectClassAttribute(CKO.PRIVATE_KEY),
                                new KeyTypeAttribute(CKK.RSA)});
            foreach (RSAPrivateKey rsaKey in session.FindObjects(10))
            {

                var sKeyID = Encoding.ASCII.GetString(rsaKey.Id.Value);
                Utils.Logger.Info($"\trsaKey, Id: {sKeyID}, Label: {rsaKey.Label}, HKey: {rsaKey.hObj:X}");
                if (sKeyID.Equals(signerCert.CertId))
                {
                    signingKey = rsaKey;
                    break;
                }
            }
            session.FindObjectsFinal();

            return signingKey;
        }
        #endregion

    }
}
