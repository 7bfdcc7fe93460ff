/*
 * Tests the chat client layers and helpers with a scripted IChatClient: retry rules of
 * ResilientChatClient, mapping a real connection failure to the network message, idle detection on
 * streams, tool dispatch errors, the tool-loop limit, stream batching, error presentation and
 * system prompt layout. ScriptedClient counts its calls so each test can check how many attempts a
 * wrapper made.
 */
using System.ClientModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DesktopMascot.Ai.OpenAI;
using DesktopMascot.Ai.Prompting;
using DesktopMascot.Ai.Resilience;
using DesktopMascot.Ai.Streaming;
using DesktopMascot.Ai.Tools;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;

namespace DesktopMascot.Tests;

public class ChatRuleTests
{
    private static readonly ChatRequest Request = new() { ModelId = "m", SystemPrompt = "s", Messages = [new ChatMessage(MessageRole.User, "u")] };
    private static readonly ChatResult Done = new("ok", [], new TokenUsage(2, 3), "stop", "m");

    /// <summary>Fails or streams as each test scripts it.</summary>
    private sealed class ScriptedClient(Func<int, ChatResult> complete, Func<CancellationToken, IAsyncEnumerable<ChatDelta>>? stream = null) : IChatClient
    {
        public int Calls { get; private set; }
        public string ProviderId => "scripted";
        public IReadOnlyList<ModelDescriptor> AvailableModels => [];
        /// <summary>
        /// The callback gets the 1-based call number, so a test can fail the first calls and then
        /// succeed; StreamAsync needs the stream callback to have been supplied.
        /// </summary>
        public Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken cancellationToken) => Task.FromResult(complete(++Calls));
        public IAsyncEnumerable<ChatDelta> StreamAsync(ChatRequest request, CancellationToken cancellationToken) => stream!(cancellationToken);
        public Task<bool> ValidateCredentialAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    }

    [Fact]
    public async Task ResilientClientRetriesTransientFailuresOnly()
    {
        // Calls 1 and 2 throw a 503 with a 1 ms retry delay and call 3 succeeds, so the wrapper
        // makes three calls in all.
        var transient = new ScriptedClient(call => call < 3 ? throw new ChatClientException("busy", "混雑", 503, retryAfter: TimeSpan.FromMilliseconds(1)) : Done);
        Assert.Equal(Done, await new ResilientChatClient(transient).CompleteAsync(Request, default));
        Assert.Equal(3, transient.Calls);

        // Client errors such as 400 and 401 are not retried, leaving exactly one call.
        foreach (var status in new[] { 400, 401 })
        {
            var rejected = new ScriptedClient(_ => throw new ChatClientException("bad", "不正", status));
            await Assert.ThrowsAsync<ChatClientException>(() => new ResilientChatClient(rejected).CompleteAsync(Request, default));
            Assert.Equal(1, rejected.Calls);
        }
    }

    [Fact]
    public async Task NetworkFailureFromTheOpenAiClientShowsTheNetworkMessageAndIsRetried()
    {
        // Port 0 gets a free port from the operating system; stopping the listener leaves that
        // port closed, so the real OpenAI client fails to connect without any outside network.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v1");
        listener.Stop();
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new OpenAIChatClient("sk-test", [], closed).CompleteAsync(Request, default));

        // The exception from that failed connection is presented as the network message with a
        // sweat face, then thrown once by a scripted client to show the wrapper retries it.
        Assert.Equal(new ChatErrorPresentation("インターネットにつながらないみたい…", Expression.Sweat), new ChatErrorPresenter().Present(error, "id"));
        var flaky = new ScriptedClient(call => call == 1 ? throw error : Done);
        Assert.Equal(Done, await new ResilientChatClient(flaky).CompleteAsync(Request, default));
        Assert.Equal(2, flaky.Calls);
    }

    [Fact]
    public async Task StalledStreamBecomesATransientError()
    {
        static async IAsyncEnumerable<ChatDelta> Stall([EnumeratorCancellation] CancellationToken ct)
        {
            yield return new ChatDelta.TextDelta("はじめ");
            await Task.Delay(Timeout.Infinite, ct);
        }
        // Stall yields one delta and then waits forever; with a 100 ms idle timeout the wrapper
        // throws a transient ChatClientException after passing the first delta through.
        var client = new ResilientChatClient(new ScriptedClient(_ => Done, Stall)) { IdleTimeout = TimeSpan.FromMilliseconds(100) };
        var received = new List<ChatDelta>();

        var error = await Assert.ThrowsAsync<ChatClientException>(async () =>
        {
            await foreach (var delta in client.StreamAsync(Request, default)) received.Add(delta);
        });

        Assert.True(error.IsTransient);
        Assert.Single(received);
    }

    [Fact]
    public async Task DispatcherTurnsFailuresIntoErrorResults()
    {
        var state = new CharacterState();
        var dispatcher = new ToolDispatcher(new ToolCatalog([new SetExpressionTool(state)]), null!);

        // Failures come back as a ToolResult with true as its second value instead of an
        // exception: unknown tool, malformed JSON, unknown expression and missing argument.
        Assert.Equal(new ToolResult("不明なツールです: nope", true), (await dispatcher.DispatchAsync(new ToolCall("1", "nope", "{}"))).Result);
        Assert.StartsWith("引数 JSON が不正です", (await dispatcher.DispatchAsync(new ToolCall("2", "set_expression", "{"))).Result.Content);
        Assert.Equal(new ToolResult("不明な表情です: grin", true), (await dispatcher.DispatchAsync(new ToolCall("3", "set_expression", """{"expression":"grin"}"""))).Result);
        Assert.StartsWith("ツール実行に失敗しました", (await dispatcher.DispatchAsync(new ToolCall("4", "set_expression", "{}"))).Result.Content);
        // Batch dispatch returns results in the order of the calls, and a failing call does not
        // stop the others, so Blush is still applied.
        var results = await dispatcher.DispatchAllAsync([new ToolCall("5", "set_expression", """{"expression":"Blush"}"""), new ToolCall("6", "nope", "{}")]);
        Assert.Equal(["5", "6"], results.Select(x => x.ToolCallId));
        Assert.Equal(Expression.Blush, state.Expression);
    }

    [Fact]
    public async Task ToolLoopStopsAtTheIterationLimit()
    {
        // Every reply asks for another tool call, so the loop never ends on its own; with
        // maxIterations 2 the wrapped client is called 3 times before the tool_iteration_limit
        // error.
        var looping = new ScriptedClient(_ => Done with { ToolCalls = [new ToolCall("c", "set_expression", """{"expression":"smile"}""")] });
        var catalog = new ToolCatalog([new SetExpressionTool(new CharacterState())]);
        var client = new ToolCallingChatClient(looping, catalog, new ToolDispatcher(catalog, null!), maxIterations: 2);

        var error = await Assert.ThrowsAsync<ChatClientException>(() => client.CompleteAsync(Request, default));

        Assert.Equal("tool_iteration_limit", error.Code);
        Assert.Equal(3, looping.Calls);
    }

    [Fact]
    public async Task PipelineKeepsOrderAndEndsOnTheTerminalBatch()
    {
        static async IAsyncEnumerable<ChatDelta> Deltas([EnumeratorCancellation] CancellationToken ct)
        {
            foreach (var text in new[] { "あ", "い", "う" })
            {
                await Task.Delay(5, ct);
                yield return new ChatDelta.TextDelta(text);
            }
            yield return new ChatDelta.Completed(Done);
        }

        // However the deltas are grouped, the joined text must read あいう in order and exactly one
        // batch, the last, is terminal.
        var batches = await new StreamingChatPipeline(TimeSpan.FromMilliseconds(1)).StreamAsync(new ScriptedClient(_ => Done, Deltas), Request).ToListAsync();

        Assert.Equal("あいう", string.Concat(batches.Select(x => x.Text)));
        Assert.True(batches[^1].IsTerminal);
        Assert.Single(batches, x => x.IsTerminal);
    }

    [Fact]
    public void ErrorPresenterPicksMessageAndFaceByCause()
    {
        var presenter = new ChatErrorPresenter();

        Assert.Equal(new ChatErrorPresentation("まだお話しする準備ができていません。設定から API キーを登録してください", Expression.Sleep, true),
            presenter.Present(new ChatClientException("missing_api_key", "x", 401), "id"));
        // A retry-after of 1.2 seconds is shown as 2 seconds, rounded up.
        Assert.Equal("少し混み合っています。2 秒後にもう一度試します",
            presenter.Present(new ChatClientException("rate", "x", 429, retryAfter: TimeSpan.FromSeconds(1.2)), "id").Message);
        Assert.Equal(Expression.Sweat, presenter.Present(new HttpRequestException(), "id").Expression);
        // A 429 without retry-after falls back to the generic message carrying the log id, with a
        // sad face.
        Assert.Equal(new ChatErrorPresentation("うまくお返事できませんでした（ログ ID: 1a2b）", Expression.Sad),
            presenter.Present(new ChatClientException("rate", "x", 429), "1a2b"));
    }

    [Fact]
    public void PromptMarksEmptySectionsAndEndsWithDateAndMachine()
    {
        // Persona whitespace is trimmed, the empty related-memory section is shown as (なし), and
        // the prompt ends with the date, 3 May 2024 being a Friday (金), and the machine name.
        var prompt = new PromptBuilder().BuildSystemPrompt(new PromptContext
        {
            CharacterDisplayName = "ときの",
            Persona = "  明るい  ",
            PinnedFacts = ["名前で呼ぶ", "  "],
            Now = new DateTimeOffset(2024, 5, 3, 9, 5, 0, TimeSpan.FromHours(9)),
            MachineName = "PC1",
        });

        Assert.StartsWith("あなたは「ときの」という名前のデスクトップマスコットです。" + Environment.NewLine + "明るい" + Environment.NewLine, prompt);
        Assert.Contains("# ユーザについて覚えていること" + Environment.NewLine + "- 名前で呼ぶ" + Environment.NewLine, prompt);
        Assert.Contains("# 今の話題に関連する記憶" + Environment.NewLine + "（なし）", prompt);
        Assert.EndsWith("現在日時: 2024年5月3日(金) 09:05" + Environment.NewLine + "PC名: PC1", prompt);
    }
}
