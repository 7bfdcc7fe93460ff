/*
 * Starts the OpenAI stub server in-process and builds chat and embedding clients aimed at it;
 * InitializeAsync must finish before either factory is used, since Endpoint is set only there.
 */
using DesktopMascot.Ai.OpenAI;
using DesktopMascot.Core.Ai;
using Microsoft.AspNetCore.Builder;
using OpenAiStub;

namespace DesktopMascot.Tests;

/// <summary>The OpenAI stand-in, started in-process on a free loopback port.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public const string ApiKey = "sk-test";
    private WebApplication? _app;

    public Uri Endpoint { get; private set; } = null!;

    public OpenAIChatClient CreateChatClient(string apiKey = ApiKey) => new(apiKey, [], Endpoint);
    public OpenAIEmbedder CreateEmbedder() => new(ApiKey, "text-embedding-3-small", 256, Endpoint);

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the real address is read from Urls after the
        // start.
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0"], ApiKey);
        await _app.StartAsync();
        Endpoint = new Uri(_app.Urls.First() + "/v1");
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}
