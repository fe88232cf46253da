/*
 * Maps JSON from the server onto node and advertising models through Newtonsoft attributes, and
 * adds read-only properties derived from the mapped fields. Node holds connection settings and
 * location data, and builds a region label and a flag emoji from them. AdConfigData holds a list
 * of AdBanner entries, and each banner picks its media and target from alternative fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TELDALIO.Client.Models
{
    public class Node
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = null!;

        [JsonProperty("name_en")]
        public string NameEn { get; set; } = null!;

        [JsonProperty("server")]
        public string Server { get; set; } = null!;

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; } = null!;

        [JsonProperty("path")]
        public string Path { get; set; } = null!;

        [JsonProperty("insecure")]
        public bool Insecure { get; set; }

        [JsonProperty("is_warning")]
        public int IsWarning { get; set; }
        /// <summary>
        /// Only the exact value 1 counts as overloaded; any other number reads as false.
        /// </summary>
        public bool IsOverloaded => IsWarning == 1;

        [JsonProperty("country_code")]
        public string? CountryCode { get; set; }

        [JsonProperty("city_code")]
        public string? CityCode { get; set; }

        [JsonProperty("country_name")]
        public string? CountryName { get; set; }

        [JsonProperty("city_name")]
        public string? CityName { get; set; }

        public string RegionDisplayName
        {
            get
            {
                string c = CountryName;
                string cy = CityName;
                // With no country it falls back to the city alone, or to an empty string when both
                // are null.
                if (string.IsNullOrEmpty(c)) return cy ?? "";
                if (string.IsNullOrEmpty(cy)) return c;
                // Identical names show once: "Singapore"/"Singapore" gives "Singapore", while
                // "Japan"/"Tokyo" gives "Japan · Tokyo".
                if (c == cy) return c;
                return $"{c} · {cy}";
            }
        }

        public string Flag
        {
            get
            {
                // A missing code, or one not exactly two characters long, yields the globe emoji
                // instead of a flag.
                if (string.IsNullOrEmpty(CountryCode) || CountryCode.Length != 2) return "🌍";
                string code = CountryCode.ToUpper();
                string flag = string.Empty;
                foreach (char c in code)
                {
                    // Each letter is offset from the Unicode regional indicator A, so "us" becomes
                    // "US" and then U+1F1FA U+1F1F8, which renders as one flag.
                    flag += char.ConvertFromUtf32(0x1F1E6 + (c - 'A'));
                }
                return flag;
            }
        }

        /// <summary>
        /// Stays true when the payload omits the key, because Newtonsoft only assigns properties
        /// that are present in the JSON.
        /// </summary>
        [JsonProperty("tls")]
        public bool Tls { get; set; } = true;
    }

    public class AdConfigData
    {
        [JsonProperty("banners")]
        public List<AdBanner> Banners { get; set; } = new();

        [JsonProperty("rotation_interval")]
        public int RotationInterval { get; set; } = 5;
    }

    public class AdBanner
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("media_url")]
        public string MediaUrl { get; set; } = null!;

        [JsonProperty("media_type")]
        public string MediaType { get; set; } = "image";

        [JsonProperty("image_url")]
        public string? ImageUrl { get; set; }

        [JsonProperty("target_url")]
        public string? TargetUrl { get; set; }

        [JsonProperty("click_url")]
        public string? ClickUrl { get; set; }

        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }

        public string ActualMediaUrl => MediaUrl ?? ImageUrl ?? "";
        /// <summary>
        /// The URL is lowercased first, so the ".m3u8" check ignores case.
        /// </summary>
        public bool IsVideo => MediaType == "video" || ActualMediaUrl.ToLower().Contains(".m3u8");
        public string ActualTargetUrl => TargetUrl ?? ClickUrl!;
    }
}
