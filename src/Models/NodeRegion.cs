/*
 * Holds one country and city group of nodes as read from JSON with Newtonsoft, and derives display
 * values from it. Id joins both codes with an underscore, and DisplayName shows only the country
 * when the city is empty or equals it. IsAllBusy, NormalNodeCount and BestNode all read each
 * node's IsOverloaded flag. BestNode picks the first node that is not overloaded, then the first
 * node, then null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace TELDALIO.Client.Models
{
    /// <summary>
    /// 国家/城市分组
    /// </summary>
    public class NodeRegion
    {
        [JsonProperty("country_code")]
        public string CountryCode { get; set; } = string.Empty;

        [JsonProperty("city_code")]
        public string CityCode { get; set; } = string.Empty;

        [JsonProperty("country_name")]
        public string CountryName { get; set; } = string.Empty;

        [JsonProperty("city_name")]
        public string CityName { get; set; } = string.Empty;

        [JsonProperty("nodes")]
        public List<Node> Nodes { get; set; } = new List<Node>();

        /// <summary>
        /// 分组 ID（国家码 + 城市码）
        /// </summary>
        public string Id => $"{CountryCode}_{CityCode}";

        /// <summary>
        /// 显示文本
        /// </summary>
        public string DisplayName => CountryName == CityName || string.IsNullOrEmpty(CityName)
            ? CountryName ?? ""
            : $"{CountryName} · {CityName}";

        /// <summary>
        /// 国旗 Emoji
        /// </summary>
        public string Flag
        {
            get
            {
                // Codes that are empty or not exactly two characters long get a globe instead of a
                // flag.
                if (string.IsNullOrEmpty(CountryCode) || CountryCode.Length != 2)
                    return "🌍";

                // Uppercasing lets lowercase codes land in the same symbol range as uppercase
                // ones.
                var code = CountryCode.ToUpper();
                var flag = string.Empty;
                foreach (var letter in code)
                {
                    // Each letter maps to its Unicode regional indicator symbol, which starts at
                    // U+1F1E6 for A. For "JP", J gives U+1F1EF and P gives U+1F1F5, and the pair
                    // renders as one flag.
                    flag += char.ConvertFromUtf32((letter - 'A') + 0x1F1E6);
                }
                return flag;
            }
        }

        /// <summary>
        /// 该国家下是否全部繁忙
        /// </summary>
        public bool IsAllBusy => Nodes?.All(n => n.IsOverloaded) ?? false;

        /// <summary>
        /// 该国家下正常节点数
        /// </summary>
        public int NormalNodeCount => Nodes?.Count(n => !n.IsOverloaded) ?? 0;

        /// <summary>
        /// 推荐节点（首个正常节点，否则首个节点）
        /// </summary>
        public Node? BestNode => (Nodes?.FirstOrDefault(n => !n.IsOverloaded) ?? Nodes?.FirstOrDefault());
    }
}
