using ScreenViewer.Agent.Configuration;

namespace ScreenViewer.Tests;

/// <summary>
/// The broker URL rules of EnterpriseConfiguration.Validate, which the Settings form applies before
/// it saves: only errors starting with "Broker URL" refuse a save.
/// </summary>
public class SettingsValidationTests
{
    [Theory]
    [InlineData("https://broker.example.com:5001", new string[0])]
    [InlineData("", new[] { "Broker URL is required", "Broker URL must be a valid URL" })]
    [InlineData("broker.example.com", new[] { "Broker URL must be a valid URL" })]
    public void BrokerUrlRulesAcceptAWellFormedUrlAndRefuseEmptyOrMalformedOnes(string brokerUrl, string[] expected)
    {
        var config = new EnterpriseConfiguration { BrokerUrl = brokerUrl };

        var brokerErrors = config.Validate()
            .Where(error => error.StartsWith("Broker URL", StringComparison.Ordinal))
            .ToArray();

        Assert.Equal(expected, brokerErrors);
    }
}
