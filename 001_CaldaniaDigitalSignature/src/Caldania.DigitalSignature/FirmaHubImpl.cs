/*
 * Holds one PKCS#11 signing session for the whole process through the static Instance. Init finds
 * the token slot using the library path from CheckUtils. OpenSessionAndLogin opens a read-only
 * session, logs in with the PIN and caches the token's certificates. GetSignature signs with the
 * private key of one of those cached certificates, and CloseSessionAndLogout ends the session.
 * Each step reads fields set by the one before, so they must run in that order: login needs Init's
 * slot, and signing needs the session and the certificate list from login.
 */
using Net.Sf.Pkcs11;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caldania.DigitalSignature
{
    /// <summary>
    /// Sessione di firma sul token della smart card inserita
    /// </summary>
    public class FirmaHubImpl
    {
        public static FirmaHubImpl Instance { get; } = new FirmaHubImpl();

        private Slot _slot;
        private Session _session;
        private List<EcoSCMCert> _certs;

        public bool IsInit { get; private set; }

        public bool IsPINOK { get; private set; }

        public void Init()
        {
            string dllPath = CheckUtils.DLLPath;
            // Both a null path and an empty path stop initialisation before any module is loaded.
            if (string.IsNullOrEmpty(dllPath)) throw new Exception("Libreria PKCS#11 della smart card non trovata");

            _slot = SignatureUtils.GetTokenSlot(dllPath);
            IsInit = true;
        }

        public List<EcoSCMCert> OpenSessionAndLogin(string PIN)
        {
            _session = _slot.OpenSession(true);
            try
            {
                _session.Login(PIN);
            }
            catch (Exception)
            {
                _session.CloseSession();
                _session = null;
                throw;
            }
            IsPINOK = true;
            _certs = PKCS11Utils.GetAllCerts(_session, false);
            return _certs;
        }

        /// <summary>
        /// Firma (CKM_RSA_PKCS) il DigestInfo SHA-256 dell'hash in base64 con la chiave del certificato CommonName
        /// </summary>
        public string GetSignature(string CommonName, string hash, out string crt, out DateTime utc)
        {
            // The certificate is matched by exact, case-sensitive equality of the subject CN. If
            // two certificates share a CN, the first cached one wins.
            EcoSCMCert cert = _certs.FirstOrDefault(c => c.SubjectCN == CommonName)
                ?? throw new Exception($"Certificato {CommonName} non trovato");
            var key = PKCS11Utils.GetPrivateKey(_session, cert)
                ?? throw new Exception($"Chiave privata del certificato {CommonName} non trovata");

            // The hash must be the base64 of an already computed SHA-256 digest. CKM_RSA_PKCS only
            // pads and does not hash, so wrapping the digest in a DigestInfo with the SHA-256
            // identifier is what yields a standard PKCS#1 v1.5 SHA-256 signature.
            var digestInfo = new DigestInfo(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance), Convert.FromBase64String(hash));
            byte[] signature = _session.Sign(key, digestInfo.GetDerEncoded());

            crt = Convert.ToBase64String(cert.X509CertStruct.GetDerEncoded());
            // The timestamp is taken after the token has signed, in UTC.
            utc = DateTime.UtcNow;
            return Convert.ToBase64String(signature);
        }

        public void CloseSessionAndLogout()
        {
            // It can be called without a login or more than once, and later calls only reset
            // IsPINOK.
            if (_session != null)
            {
                _session.Logout();
                _session.CloseSession();
                _session = null;
            }
            IsPINOK = false;
        }

        public void SetATREntry(string atrPattern, string dllName)
        {
            ATRUtils.AddPrivateATRMapping(atrPattern, dllName);
        }
    }
}
