namespace CityLens.Tests
{
    using CityLens.I18N;
    using Xunit;

    /// <summary>The strings library: texts and format strings come from the packaged resources.</summary>
    public class StringResourcesTests
    {
        [Fact]
        public void TextsAndFormatStringsComeFromTheResources()
        {
            Assert.Equal("3 places", string.Format(StringResources.wp_ARSDK_MultiplePlacesSummaryLabel, 3));
            Assert.Equal("12 km", "12" + StringResources.wp_ARSDK_KilometersAbbreviation);
            Assert.NotEqual(StringResources.wpcl_SettingsPageDistanceUnitMetric, StringResources.wpcl_SettingsPageDistanceUnitImperial);
        }
    }
}
