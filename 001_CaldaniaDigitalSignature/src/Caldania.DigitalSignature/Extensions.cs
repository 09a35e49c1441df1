/*
 * Two helpers. One groups values under string keys in a dictionary of lists. The other turns each
 * [xx-yy] byte range in an ATR pattern into "__", so "3B[10-1F]00" becomes "3B__00". A bracket not
 * holding exactly two hex digits on each side is left as it is.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Caldania.DigitalSignature
{
    public static class Extensions
    {
        /// <summary>
        /// Aggiunge il valore alla lista della chiave, creandola se manca
        /// </summary>
        public static void AddToList(this Dictionary<string, List<string>> map, string key, string value)
        {
            // Duplicate values are kept, so adding the same pair twice lists the value twice.
            if (!map.TryGetValue(key, out var list))
            {
                map[key] = list = new List<string>();
            }
            list.Add(value);
        }

        /// <summary>
        /// Sostituisce ogni intervallo di byte [lo-hi] di un pattern ATR con il jolly "__"
        /// </summary>
        public static string ReplaceRange(this string atrPattern) =>
            Regex.Replace(atrPattern, @"\[[0-9A-Fa-f]{2}-[0-9A-Fa-f]{2}\]", "__");
    }
}
