/*
 * Holds what the certificate search in PKCS11Utils extracts from one token certificate. That is
 * the parsed X.509 structure, normalised subject and issuer names with their CN values, the CKA_ID
 * as text, two key-usage flags, the TLS client-auth flag and the token object handle. Validity
 * formats the start and end dates as [dd/MM/yyyy, dd/MM/yyyy] and needs X509CertStruct to be set.
 */
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Org.BouncyCastle.Asn1.X509;

namespace Caldania.DigitalSignature
{
    public class EcoSCMCert
    {
        /// <summary>
        /// Dati di contenuto del certificato importati direttamente dal string
        /// </summary>
        public X509CertificateStructure X509CertStruct { get; set; }
        /// <summary>
        /// Soggetto del certificato formatato normalizzato
        /// </summary>
        public string Subject { get; internal set; }
        /// <summary>
        /// Soggetto del certificato prendo solo il valore del campo CN=
        /// </summary>
        public string SubjectCN { get; internal set; }
        /// <summary>
        /// Autorità di certificazione formatato normalizzato
        /// </summary>
        public string Issuer { get; internal set; }
        /// <summary>
        /// Autorità di certificazione prendo solo il valore del campo CN=
        /// </summary>
        public string IssuerCN { get; internal set; }
        /// <summary>
        /// CKA_ID
        /// </summary>
        public string CertId { get; internal set; }

        /// <summary>
        /// KeyUsage DigitalSignature flag
        /// </summary>
        public bool IsDigitalSignature { get; internal set; }
        /// <summary>
        /// KeyUsage NonRepudiation flag
        /// </summary>
        public bool IsNonRepudiation { get; internal set; }

        /// <summary>
        /// ExtendedKeyUsage TLSWebAuthentication flag
        /// </summary>
        public bool HasWebAuthExt { get; internal set; }

        /// <summary>
        /// Numeric object handle copied from the token object in _getAllCerts. GetPrivateKey
        /// matches keys on the CertId text, not on this handle.
        /// </summary>
        public uint HObj { get; internal set; }

        /// <summary>
        /// Validità del certificato
        /// </summary>
        public string Validity => $"[{X509CertStruct.StartDate.ToDateTime():dd/MM/yyyy}, {X509CertStruct.EndDate.ToDateTime():dd/MM/yyyy}]";
    }
}
