/*
 * Checks AppSettings.Normalize: settings whose active provider and provider list name only "other"
 * come back on the openai provider and its default model while the embedding model is kept, and
 * the user's call name is trimmed, replaced when blank, and cut to its first 30 characters.
 */
using DesktopMascot.Core.Settings;

namespace DesktopMascot.Tests;

public class AppSettingsTests
{
    [Fact]
    public void NormalizeRepairsAStaleProviderAndKeepsTheEmbeddingModel()
    {
        var stale = new AppSettings
        {
            Ai = new AiSettings(ActiveProviderId: "other", ActiveModelId: "x", EmbeddingModelId: "my-embedding"),
            Providers = [new ProviderSettings("other", [])],
        };

        var normalized = stale.Normalize();

        Assert.Equal("openai", normalized.Ai.ActiveProviderId);
        Assert.Equal("gpt-5.6-sol", normalized.Ai.ActiveModelId);
        Assert.Equal("my-embedding", normalized.Ai.EmbeddingModelId);
        Assert.Equal("openai", Assert.Single(normalized.Providers).Id);
    }

    /// <summary>
    /// The 35-character input keeps only its first 30 characters.
    /// </summary>
    [Theory]
    [InlineData("  パパ  ", "パパ")]
    [InlineData("   ", "お父さん")]
    [InlineData("123456789012345678901234567890ABCDE", "123456789012345678901234567890")]
    public void NormalizeTrimsAndCutsTheCallName(string name, string expected)
    {
        var settings = new AppSettings { Character = new CharacterSettings() with { UserCallName = name } };

        Assert.Equal(expected, settings.Normalize().Character.UserCallName);
    }
}
