/*
 * Maps a KVED item read from JSON, where the keys "KodKlasu" and "Назва" bind to the first two
 * properties.
 */
using System.Text.Json.Serialization;

namespace ElbeDor.Domain
{
    public class KvedJsonItem
    {
        [JsonPropertyName("KodKlasu")]
        public string KodKlasu { get; set; }

        [JsonPropertyName("Назва")]
        public string Назва { get; set; }

        /// <summary>
        /// These two properties have no JsonPropertyName attribute, so they bind to JSON keys named
        /// after the properties themselves.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
