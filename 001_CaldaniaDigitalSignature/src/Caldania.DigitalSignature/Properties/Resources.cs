/*
 * Reads the embedded manifest resources named ATR and pkcs11devices into byte arrays, and does so
 * afresh on every property access, with nothing cached.
 */
using System.IO;

namespace Caldania.DigitalSignature.Properties
{
    /// <summary>
    /// Mappe ATR - libreria PKCS#11 incluse nella libreria (Resources\ATR e Resources\pkcs11devices)
    /// </summary>
    internal static class Resources
    {
        internal static byte[] ATR => Read("ATR");

        internal static byte[] pkcs11devices => Read("pkcs11devices");

        private static byte[] Read(string name)
        {
            // GetManifestResourceStream returns null when no resource has that exact name, so
            // CopyTo then throws a NullReferenceException.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
