/*
 * Drives the chat stack against the shared StubFixture. It covers a conversation turn streamed
 * through ConversationService into the database, a tool round through ToolCallingChatClient, and
 * fact extraction and summarising into the repositories and on into the system prompt. It also
 * checks embedding similarity and maps a credential failure to a user-facing message. Each
 * database test builds its own TestDatabase and DbContext, while xunit shares the one stub fixture
 * across the class through IClassFixture. CreateChain always stacks tool calling outside the
 * resilient client, so every round the tool client sends passes through the retry layer.
 */
using DesktopMascot.Ai.Conversation;
using DesktopMascot.Ai.Memory;
using DesktopMascot.Ai.Prompting;
using DesktopMascot.Ai.Resilience;
using DesktopMascot.Ai.Streaming;
using DesktopMascot.Ai.Tools;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;
using DesktopMascot.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Tests;

public class ChatTests(StubFixture stub) : IClassFixture<StubFixture>
{
    /// <summary>
    /// Approves every confirmation request, so no tool call in these tests is refused and
    /// set_expression always runs.
    /// </summary>
    private sealed class Yes : IToolConfirmation
    {
        public Task<bool> ConfirmAsync(string toolName, string argumentsJson, CancellationToken cancellationToken) => Task.FromResult(true);
    }

    /// <summary>
    /// Builds a one-message request with a fixed model id and system prompt. The turn test expects
    /// that same model id on the stored assistant row, and the tool test copies the request with a
    /// Tools list added.
    /// </summary>
    private static ChatRequest Request(string text) => new()
    {
        ModelId = "gpt-5.6-sol",
        SystemPrompt = "あなたはマスコットです。",
        Messages = [new ChatMessage(MessageRole.User, text)],
    };

    /// <summary>The chain Startup builds: tool calls over retries over the OpenAI client.</summary>
    private IChatClient CreateChain(CharacterState state)
    {
        // One catalog is shared by the client, which advertises its definitions, and by the
        // dispatcher, which runs the calls. The tool writes into the given CharacterState, so a
        // test can read the outcome from it.
        var catalog = new ToolCatalog([new SetExpressionTool(state)]);
        return new ToolCallingChatClient(new ResilientChatClient(stub.CreateChatClient()), catalog, new ToolDispatcher(catalog, new Yes()));
    }

    [Fact]
    public async Task ChatTurnStreamsInBatchesAndIsStoredInOneTurn()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        // The pipeline gets TimeSpan.Zero. The assertions below rely only on the last batch being
        // terminal and on the joined text, not on how many batches arrive.
        var conversation = new ConversationService(CreateChain(new CharacterState()), new ConversationRepository(db), new StreamingChatPipeline(TimeSpan.Zero));
        var session = await conversation.StartSessionAsync(BuiltInCharacters.TokinoId);

        var batches = await conversation.SendAsync(session.Id, Request("今日はいい天気")).ToListAsync();

        // Exactly one batch, the last, is terminal.
        Assert.True(batches[^1].IsTerminal);
        Assert.All(batches[..^1], x => Assert.False(x.IsTerminal));
        Assert.Equal("「今日はいい天気」ですね。わかりました。", string.Concat(batches.Select(x => x.Text)));
        var messages = await db.Messages.OrderBy(x => x.Seq).ToListAsync();
        // Role 1 is the user row and 2 the reply. The user row stores no model id, while the reply
        // stores the request's model id.
        Assert.Equal([(1, "今日はいい天気", null), (2, "「今日はいい天気」ですね。わかりました。", "gpt-5.6-sol")], messages.Select(x => (x.Role, x.Content, x.ModelId)));
        // Both rows share one TurnId, so the message and its reply were stored as a single turn.
        Assert.Single(messages.Select(x => x.TurnId).Distinct());
        Assert.Equal("openai", messages[1].ProviderId);
    }

    [Fact]
    public async Task ToolRoundChangesTheExpressionAndSumsTheUsage()
    {
        var state = new CharacterState();

        // The chain is streamed directly, without ConversationService, so nothing is stored. The
        // assertions show the stub answering this text with a set_expression call.
        var deltas = await CreateChain(state).StreamAsync(Request("set_expression で smile にして"), CancellationToken.None).ToListAsync();

        Assert.Equal(Expression.Smile, state.Expression);
        var completed = Assert.IsType<ChatDelta.Completed>(deltas[^1]);
        Assert.Equal("結果: 表情を smile にしました。", completed.Result.Text);
        Assert.Contains(deltas, x => x is ChatDelta.ToolCallStarted { Name: "set_expression" });
        // A lone call to a fresh stub client with the same tools gives a first-round baseline. The
        // completed usage exceeds it on both counts, so usage from the rounds after the tool call
        // is added in.
        var firstRound = await stub.CreateChatClient().CompleteAsync(Request("set_expression で smile にして") with { Tools = new ToolCatalog([new SetExpressionTool(state)]).Definitions }, default);
        Assert.True(completed.Result.Usage.OutputTokens > firstRound.Usage.OutputTokens);
        Assert.True(completed.Result.Usage.InputTokens > firstRound.Usage.InputTokens);
    }

    [Fact]
    public async Task FactsAndSummaryComeFromTheServiceIntoTheRepositories()
    {
        using var database = await TestDatabase.CreateAsync();
        await using var db = database.CreateDbContext();
        var conversations = new ConversationRepository(db);
        var session = await conversations.StartSessionAsync(BuiltInCharacters.TokinoId);
        // Seeds one complete turn, so the summary has both a user message and a reply to read.
        await ConversationRepositoryTests.AddTurnAsync(conversations, session.Id, "私は猫が好き。毎朝コーヒーを飲む", "いいですね");
        var memories = new MemoryRepository(db, new FtsIndex(database));
        var client = new ResilientChatClient(stub.CreateChatClient());

        var facts = await new FactExtractor(client, stub.CreateEmbedder(), memories, "gpt-5.6-sol")
            .ExtractAsync(BuiltInCharacters.TokinoId, [new ChatMessage(MessageRole.User, "私は猫が好き。毎朝コーヒーを飲む")]);
        var summary = await new SummaryGenerator(client, conversations, "gpt-5.6-sol").GenerateAsync(session.Id);

        // One user message yields two facts, and both land in the repository as active memories.
        Assert.Equal(["User: 私は猫が好き", "毎朝コーヒーを飲む"], facts.Select(x => x.Content));
        Assert.Equal(2, (await memories.GetActiveAsync(BuiltInCharacters.TokinoId)).Count);
        // The expected title is the first 20 characters of the role-labelled transcript, and the
        // next check shows it is written back to the session row.
        Assert.Equal("ユーザ: 私は猫が好き。毎朝コーヒーを飲む\nマスコット: いいですね"[..20], summary.Title);
        Assert.Equal(summary.Title, (await db.Sessions.AsNoTracking().SingleAsync()).Title);

        // The session is ended first, because the repository tests show that recent summaries come
        // only from ended sessions.
        await conversations.EndSessionAsync(session.Id);
        var prompt = new PromptBuilder().BuildSystemPrompt(new PromptContext
        {
            CharacterDisplayName = "ときの",
            Persona = "",
            Now = DateTimeOffset.Now,
            SessionSummaries = await conversations.GetRecentSummariesAsync(BuiltInCharacters.TokinoId, 3),
        });
        // The heading and the "- title: summary" line are joined with Environment.NewLine, so the
        // check matches the prompt on any platform.
        Assert.Contains($"# 前回までの会話の要約{Environment.NewLine}- {summary.Title}: {summary.Summary}", prompt);
    }

    [Fact]
    public async Task EmbeddingsOfSimilarTextsScoreCloser()
    {
        var vectors = await stub.CreateEmbedder().EmbedAsync(["猫が好きです", "猫が大好きです", "明日は雨"]);
        var single = await stub.CreateEmbedder().EmbedAsync("猫が好きです");

        // Products are summed as doubles. Getting 1.0 for the same text embedded alone and in a
        // batch shows the vectors are unit length and identical, so this dot product acts as
        // cosine similarity.
        static double Dot(float[] a, float[] b) => a.Zip(b, (x, y) => (double)x * y).Sum();
        Assert.Equal(256, vectors[0].Vector.Length);
        Assert.Equal(1.0, Dot(vectors[0].Vector, single.Vector), 4);
        Assert.True(Dot(vectors[0].Vector, vectors[1].Vector) > Dot(vectors[0].Vector, vectors[2].Vector));
    }

    [Fact]
    public async Task WrongKeyFailsValidationAndShowsTheKeyMessage()
    {
        // The default key validates. A client with another key reports false from validation
        // instead of throwing, while its completion call does throw.
        Assert.True(await stub.CreateChatClient().ValidateCredentialAsync(default));
        var wrong = new ResilientChatClient(stub.CreateChatClient("sk-wrong"));
        Assert.False(await wrong.ValidateCredentialAsync(default));

        var error = await Assert.ThrowsAnyAsync<Exception>(() => wrong.CompleteAsync(Request("こんにちは"), default));

        // The presenter maps that exception to the key message, the Sweat expression and a true
        // flag.
        var shown = new ChatErrorPresenter().Present(error, "abc");
        Assert.Equal(new ChatErrorPresentation("API キーが正しくないようです", Expression.Sweat, true), shown);
    }
}
