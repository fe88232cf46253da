/*
 * Checks the display properties of Node, NodeRegion and AdBanner, built directly or from
 * snake_case JSON with Json.NET. Region names join country and city with " · " and drop a missing
 * or repeated part, flags come from two-letter country codes, a region's best node skips busy
 * nodes, and banners prefer media_url and target_url over image_url and click_url.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TELDALIO.Client.Models;
using Xunit;

namespace TELDALIO.Client.Tests
{
    public class ModelTests
    {
        [Theory]
        [InlineData("Japan", "Tokyo", "Japan · Tokyo")]
        [InlineData("Singapore", "Singapore", "Singapore")]
        [InlineData("Japan", null, "Japan")]
        [InlineData(null, "Tokyo", "Tokyo")]
        [InlineData(null, null, "")]
        public void NodeRegionNameDropsMissingAndRepeatedParts(string? country, string? city, string expected)
        {
            Assert.Equal(expected, new Node { CountryName = country, CityName = city }.RegionDisplayName);
        }

        [Fact]
        public void FlagsAreBuiltFromTwoLetterCodes()
        {
            // A two-letter code in either case becomes its pair of regional indicator symbols; any
            // other length, or no code, gives the globe.
            Assert.Equal("🇺🇸", new Node { CountryCode = "us" }.Flag);
            Assert.Equal("🌍", new Node { CountryCode = "USA" }.Flag);
            Assert.Equal("🇯🇵", new NodeRegion { CountryCode = "jp" }.Flag);
            Assert.Equal("🌍", new NodeRegion().Flag);
        }

        [Theory]
        [InlineData("China", "Hong Kong", "China · Hong Kong")]
        [InlineData("United States", "United States", "United States")]
        [InlineData("Japan", "", "Japan")]
        public void RegionDisplayName(string country, string city, string expected)
        {
            Assert.Equal(expected, new NodeRegion { CountryName = country, CityName = city }.DisplayName);
        }

        [Fact]
        public void RegionRecommendsTheFirstNodeThatIsNotOverloaded()
        {
            var region = JsonConvert.DeserializeObject<NodeRegion>(
                "{\"country_code\":\"JP\",\"nodes\":[{\"id\":1,\"is_warning\":1},{\"id\":2,\"is_warning\":0},{\"id\":3,\"is_warning\":2}]}")!;

            // With is_warning 1, 0 and 2, node 2 is best and two nodes count as normal, so only
            // the value 1 marks a node as busy here.
            Assert.Equal(2, region.BestNode!.Id);
            Assert.False(region.IsAllBusy);
            Assert.Equal(2, region.NormalNodeCount);

            // When every node has is_warning 1, BestNode falls back to the first node, 4, rather
            // than null, and IsAllBusy turns true.
            region.Nodes = new List<Node> { new Node { Id = 4, IsWarning = 1 }, new Node { Id = 5, IsWarning = 1 } };
            Assert.Equal(4, region.BestNode!.Id);
            Assert.True(region.IsAllBusy);
            Assert.Equal(0, region.NormalNodeCount);
        }

        [Fact]
        public void BannerFallsBackToTheOlderFields()
        {
            var banner = JsonConvert.DeserializeObject<AdBanner>(
                "{\"image_url\":\"http://127.0.0.1/live/INDEX.M3U8\",\"click_url\":\"http://127.0.0.1/click\"}")!;

            Assert.Equal("http://127.0.0.1/live/INDEX.M3U8", banner.ActualMediaUrl);
            // The upper-case .M3U8 path still counts as video, so the check ignores case.
            Assert.True(banner.IsVideo);
            Assert.Equal("http://127.0.0.1/click", banner.ActualTargetUrl);

            banner = JsonConvert.DeserializeObject<AdBanner>(
                "{\"media_url\":\"http://127.0.0.1/a.png\",\"target_url\":\"http://127.0.0.1/t\",\"click_url\":\"http://127.0.0.1/c\"}")!;
            Assert.False(banner.IsVideo);
            // With both present, target_url wins over click_url.
            Assert.Equal("http://127.0.0.1/t", banner.ActualTargetUrl);
            // A banner with no URL gives an empty string, not null.
            Assert.Equal("", new AdBanner().ActualMediaUrl);
        }
    }
}
