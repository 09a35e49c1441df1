/*
 * Decides whether a BouncyCastle certificate is revoked: it takes the first http or https URI
 * among the certificate's full-name CRL distribution points, downloads and parses that CRL, and
 * trusts it only if the current user's Root store holds a certificate whose subject matches the
 * certificate's issuer and whose key verifies the CRL signature. Every failure throws instead of
 * returning false. That covers a missing extension, no http URI, a download or parse error, and no
 * root that verifies.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Caldania.DigitalSignature
{
    public static class CRLUtil
    {
        /// <summary>
        /// Scarica la CRL indicata nel punto di distribuzione del certificato e verifica se il certificato vi compare;
        /// la CRL vale solo se firmata dalla CA emittente, tra le CA attendibili dell'utente (StoreName.Root)
        /// </summary>
        public static bool IsRevoked(X509Certificate cert)
        {
            var ext = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints)
                ?? throw new Exception("Il certificato non indica una CRL");
            // Relative-name distribution points are skipped, and so are non-URI general names such
            // as directory names. The case-insensitive "http" prefix also accepts https URIs, and
            // an ldap URI is passed over.
            var url = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext)).GetDistributionPoints()
                .Where(dp => dp.DistributionPointName?.Type == DistributionPointName.FullName)
                .SelectMany(dp => GeneralNames.GetInstance(dp.DistributionPointName.Name).GetNames())
                .Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                .Select(n => n.Name.ToString())
                .FirstOrDefault(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("Il certificato non indica una CRL scaricabile");

            using (var client = new WebClient())
            {
                var crl = new X509CrlParser().ReadCrl(client.DownloadData(url));
                var storeCAs = new X509Store(StoreName.Root);
                storeCAs.Open(OpenFlags.ReadOnly);
                try
                {
                    // Both tests must hold for the same root certificate, so a root with the right
                    // subject but a different key does not validate the CRL.
                    if (!storeCAs.Certificates.Cast<X509Certificate2>().Select(DotNetUtilities.FromX509Certificate)
                        .Any(ca => ca.SubjectDN.Equivalent(cert.IssuerDN) && crl.IsSignatureValid(ca.GetPublicKey())))
                        throw new Exception("La CRL non è firmata dalla CA del certificato");
                }
                finally
                {
                    // The store is closed in finally, so it is released even when no matching root
                    // is found and the exception propagates.
                    storeCAs.Close();
                }
                return crl.IsRevoked(cert);
            }
        }
    }
}
