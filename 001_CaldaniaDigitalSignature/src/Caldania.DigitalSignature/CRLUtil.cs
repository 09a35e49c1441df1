using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using System;
using System.Linq;
using System.Net;

namespace Caldania.DigitalSignature
{
    public static class CRLUtil
    {
        /// <summary>
        /// Scarica la CRL indicata nel punto di distribuzione del certificato e verifica se il certificato vi compare
        /// </summary>
        public static bool IsRevoked(X509Certificate cert)
        {
            var ext = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints)
                ?? throw new Exception("Il certificato non indica una CRL");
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
                return crl.IsRevoked(cert);
            }
        }
    }
}
