/*
 * Exposes appSettings values through a shared Instance, and each property reads its key when
 * called. AllowedOrigins splits on commas and spaces and drops empty entries. Two origins written
 * with a comma and a space give two entries, and a missing key gives an empty array.
 */
using System.Configuration;

namespace Caldania.SmartCardMaganer
{
    /// <summary>
    /// Impostazioni del programma (appSettings di App.config)
    /// </summary>
    public class Configuration
    {
        public static Configuration Instance { get; } = new Configuration();

        public string UpdateManifest => ConfigurationManager.AppSettings["UpdateManifest"];

        public string UpdatePakage => ConfigurationManager.AppSettings["UpdatePakage"];

        /// <summary>
        /// int.Parse throws ArgumentNullException when the key is missing and FormatException when
        /// the value is not a whole number.
        /// </summary>
        public int Port => int.Parse(ConfigurationManager.AppSettings["Port"]);

        /// <summary>Origini (separate da virgola) delle pagine del portale che possono chiamare il servizio</summary>
        public string[] AllowedOrigins => (ConfigurationManager.AppSettings["AllowedOrigins"] ?? "").Split(new[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Manifesto JSON della versione pubblicata
    /// </summary>
    public class UpdateManifest
    {
        public string Version { get; set; }

        /// <summary>SHA-256 (esadecimale) del pacchetto di aggiornamento</summary>
        public string Sha256 { get; set; }
    }
}
