/*
 * Wraps a BouncyCastle X509Name and exposes its first common name and a readable string of all its
 * attributes in reverse stored order.
 */
using Org.BouncyCastle.Asn1.X509;
using System.Collections.Generic;
using System.Linq;

namespace Caldania.DigitalSignature
{
    /// <summary>
    /// Nome distinto di un certificato
    /// </summary>
    public class CertificateName
    {
        private readonly X509Name _name;

        public CertificateName(X509Name name)
        {
            _name = name;
        }

        /// <summary>
        /// Valore del campo CN=
        /// </summary>
        public string CommonName => _name.GetValueList(X509Name.CN).FirstOrDefault();

        /// <summary>
        /// Il DN nella forma "CN=..., O=..., C=...", dal campo più specifico
        /// </summary>
        public string ToNormalizeDN()
        {
            var oids = _name.GetOidList();
            var values = _name.GetValueList();
            var parts = new List<string>();
            // Walks the attributes from last to first. A name stored as C=IT, O=Test, CN=Test
            // comes out as "CN=Test, O=Test, C=IT".
            for (int i = oids.Count - 1; i >= 0; i--)
            {
                // Attributes whose OID has no short symbol in DefaultSymbols are written with
                // their dotted OID string instead.
                string symbol = X509Name.DefaultSymbols.TryGetValue(oids[i], out var name) ? name : oids[i].Id;
                parts.Add($"{symbol}={values[i]}");
            }
            return string.Join(", ", parts);
        }
    }
}
