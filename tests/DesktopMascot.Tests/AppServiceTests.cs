/*
 * Tests the app services against a test database: conversation log listing, search, export and
 * deletion, retention rules, per-day usage cost, window position storage, memory editing with its
 * full-text and vector indexes, settings round-trips and launch argument parsing. Several tests
 * first write data through the repositories, then act through a service and check tables or
 * indexes through a fresh DbContext. WriteSessionsAsync supplies a shared fixture of two sessions
 * for the Tokino character whose start times are a day apart.
 */
using System.Text.Json;
using DesktopMascot.App.Infrastructure;
using DesktopMascot.App.Services;
using DesktopMascot.App.ViewModels;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;
using DesktopMascot.Core.Settings;
using DesktopMascot.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Tests;

public class AppServiceTests
{
    private static readonly Guid Tokino = BuiltInCharacters.TokinoId;

    /// <summary>Two sessions written as the program writes them, the older started a day earlier.</summary>
    private static async Task<(Guid Older, Guid Newer)> WriteSessionsAsync(TestDatabase database)
    {
        await using var db = database.CreateDbContext();
        var repository = new ConversationRepository(db);
        var older = await repository.StartSessionAsync(Tokino);
        await ConversationRepositoryTests.AddTurnAsync(repository, older.Id, "天気はどう？", "晴れです");
        await ConversationRepositoryTests.AddTurnAsync(repository, older.Id, "傘はいる？", "いりません");
        // Only the older session gets a title and summary; the newer one stays untitled, which the
        // log viewer test relies on for its time-based label.
        await repository.UpdateSummaryAsync(older.Id, "天気の話", "晴れ");
        var newer = await repository.StartSessionAsync(Tokino);
        await ConversationRepositoryTests.AddTurnAsync(repository, newer.Id, "猫の名前は？", "ミケです");
        // Both sessions start moments apart, so moving the older one back a day makes the
        // newest-first order checked by the tests deterministic.
        var stored = await db.Sessions.SingleAsync(x => x.Id == older.Id);
        stored.StartedAt = stored.StartedAt.AddDays(-1);
        await db.SaveChangesAsync();
        return (older.Id, newer.Id);
    }

    [Fact]
    public async Task LogViewerListsSearchesOpensAndDeletesSessions()
    {
        using var database = await TestDatabase.CreateAsync();
        var (older, newer) = await WriteSessionsAsync(database);
        var logs = new ConversationLogService(database);

        var listed = await logs.ListSessionsAsync();
        // Sessions list newest first.
        Assert.Equal([newer, older], listed.Select(x => x.Id));
        // An untitled session is labelled with its start in local time (CI runs in Asia/Tokyo).
        Assert.Equal(TimeZoneInfo.ConvertTime(listed[0].StartedAt, TimeZoneInfo.Local).ToString("yyyy/MM/dd HH:mm"), listed[0].Title);
        // Search matches title or summary text as well as message content: 天気の occurs only in the
        // older title, while ミケ occurs only in a reply of the newer session.
        Assert.Equal([older], (await logs.ListSessionsAsync("天気の")).Select(x => x.Id));
        Assert.Equal([newer], (await logs.ListSessionsAsync("ミケ")).Select(x => x.Id));
        // Messages load in turn order, the user labelled あなた and the character by its display
        // name.
        Assert.Equal([("あなた", "天気はどう？"), ("ときの", "晴れです"), ("あなた", "傘はいる？"), ("ときの", "いりません")],
            (await logs.LoadMessagesAsync(older)).Select(x => (x.Speaker, x.Content)));

        // After deletion the session leaves the list and its messages no longer load.
        await logs.DeleteSessionAsync(older);

        Assert.Equal([newer], (await logs.ListSessionsAsync()).Select(x => x.Id));
        Assert.Empty(await logs.LoadMessagesAsync(older));
    }

    [Fact]
    public async Task ExportWritesMarkdownAndJsonThatReadsBack()
    {
        using var database = await TestDatabase.CreateAsync();
        var (older, _) = await WriteSessionsAsync(database);
        var logs = new ConversationLogService(database);
        var session = (await logs.ListSessionsAsync()).Single(x => x.Id == older);
        var exporter = new ConversationExporter(logs);

        // Markdown starts with the session title as a heading and gives each message a level-two
        // speaker heading followed by its content; the JSON holds the title and the message
        // contents in LoadMessagesAsync order.
        await exporter.ExportMarkdownAsync(session, Path.Combine(database.Folder, "log.md"));
        await exporter.ExportJsonAsync(session, Path.Combine(database.Folder, "log.json"));

        var markdown = await File.ReadAllTextAsync(Path.Combine(database.Folder, "log.md"));
        Assert.StartsWith("# 天気の話\n", markdown);
        Assert.Contains("## あなた\n\n傘はいる？\n", markdown);
        Assert.Contains("## ときの\n\nいりません\n", markdown);
        using var json = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(database.Folder, "log.json")));
        Assert.Equal("天気の話", json.RootElement.GetProperty("title").GetString());
        Assert.Equal((await logs.LoadMessagesAsync(older)).Select(x => x.Content),
            json.RootElement.GetProperty("messages").EnumerateArray().Select(x => x.GetProperty("content").GetString()));
    }

    [Fact]
    public async Task RetentionRemovesOldTrashAndBlanksContentsWhenRawResponsesAreNotStored()
    {
        using var database = await TestDatabase.CreateAsync();
        var (older, newer) = await WriteSessionsAsync(database);
        await using (var db = database.CreateDbContext())
        {
            var repository = new ConversationRepository(db);
            await repository.SoftDeleteSessionAsync(older);
            await repository.SoftDeleteSessionAsync(newer);
            var stored = await db.Sessions.SingleAsync(x => x.Id == older);
            // Both sessions are soft-deleted, but only the older one is backdated ten days, past
            // the seven-day trash retention set below; the newer one stays in the trash.
            stored.DeletedAt = DateTimeOffset.UtcNow.AddDays(-10);
            await db.SaveChangesAsync();
            // A soft-deleted fact with an embedding, also ten days old, checks that purging
            // reaches the fact row, its vector and its full-text entry.
            await new MemoryRepository(db, new FtsIndex(database)).AddAsync(new(Guid.NewGuid(), Tokino, "profile", "ユーザーは猫を飼っている", 0.9, 3, false,
                DeletedAt: DateTimeOffset.UtcNow.AddDays(-10), Embedding: [1, 0, 0], EmbeddingModelId: "table"));
        }
        // With raw responses not stored, retention blanks message contents rather than deleting
        // the messages of sessions it keeps.
        var settings = new AppSettings { Privacy = new PrivacySettings(StoreRawResponses: false, TrashRetentionDays: 7) };

        await new RetentionService(database, settings).RunAsync();

        await using var check = database.CreateDbContext();
        Assert.Equal([newer], await check.Sessions.Select(x => x.Id).ToListAsync());
        // Two messages remain, the newer session's turn, each with empty content; the older
        // session's messages went with it.
        Assert.Equal(2, await check.Messages.CountAsync());
        Assert.All(await check.Messages.ToListAsync(), x => Assert.Equal("", x.Content));
        Assert.Empty(await check.MemoryFacts.ToListAsync());
        Assert.Empty(await check.Embeddings.ToListAsync());
        Assert.Empty(await new FtsIndex(database).SearchAsync("猫を飼", 5));
    }

    [Fact]
    public async Task LogsOlderThanTheAutoDeleteDaysAreRemovedOnlyWhenItIsSet()
    {
        using var database = await TestDatabase.CreateAsync();
        var (older, newer) = await WriteSessionsAsync(database);
        await using (var db = database.CreateDbContext())
        {
            var stored = await db.Sessions.SingleAsync(x => x.Id == older);
            // Forty days old: the default settings set no auto-delete age, so the first run keeps
            // both sessions, and only the thirty-day run below removes this one.
            stored.StartedAt = DateTimeOffset.UtcNow.AddDays(-40);
            await db.SaveChangesAsync();
        }

        await new RetentionService(database, new AppSettings()).RunAsync();
        await using var check = database.CreateDbContext();
        Assert.Equal(2, await check.Sessions.CountAsync());

        await new RetentionService(database, new AppSettings { Privacy = new PrivacySettings(AutoDeleteLogsAfterDays: 30) }).RunAsync();
        // The same check context sees the second run's deletion because each query goes to the
        // database again.
        Assert.Equal([newer], await check.Sessions.Select(x => x.Id).ToListAsync());
        // Contents stay intact here because the default privacy settings do not blank them.
        Assert.Equal(["猫の名前は？", "ミケです"], await check.Messages.OrderBy(x => x.Seq).Select(x => x.Content).ToListAsync());
    }

    [Fact]
    public async Task UsageAddsUpPerDayWithCostFromTheModelPrices()
    {
        using var database = await TestDatabase.CreateAsync();
        var tracker = new UsageTracker(database, new AppSettings());

        // Two requests to the same model on one day merge into one row: 2 requests and 1,000,000 +
        // 200,000 = 1,200,000 input tokens.
        await tracker.RecordAsync("openai", "gpt-5.6-sol", new TokenUsage(1_000_000, 100_000, 200_000));
        await tracker.RecordAsync("openai", "gpt-5.6-sol", new TokenUsage(200_000, 0));
        await tracker.RecordAsync("openai", "unknown", new TokenUsage(10, 20));

        await using var db = database.CreateDbContext();
        var known = await db.UsageRecords.SingleAsync(x => x.ModelId == "gpt-5.6-sol");
        Assert.Equal((2, 1_200_000L, 100_000L, 200_000L), (known.RequestCount, known.InputTokens, known.OutputTokens, known.CacheReadTokens));
        // The expected cost, priced per million tokens, is 1.25 + 1.0 = 2.25 US dollars, to six
        // decimal places.
        Assert.Equal(1_000_000 * 1.25 / 1_000_000 + 100_000 * 10.0 / 1_000_000, known.EstimatedCostUsd, 6);
        var unknown = await db.UsageRecords.SingleAsync(x => x.ModelId == "unknown");
        // A model without a known price still counts its 10 + 20 = 30 tokens but costs 0.
        Assert.Equal((30L, 0.0), (unknown.InputTokens + unknown.OutputTokens, unknown.EstimatedCostUsd));
    }

    [Fact]
    public async Task WindowPositionIsInsertedThenUpdatedAndLoadedBack()
    {
        using var database = await TestDatabase.CreateAsync();
        var states = new WindowStateService(database);

        Assert.Null(await states.LoadAsync("tokino"));
        // Saving twice for one key updates the same row rather than adding a second, and the later
        // values win.
        await states.SaveAsync("tokino", 10, 20, true);
        await states.SaveAsync("tokino", 300, 400, false);

        var saved = await states.LoadAsync("tokino");
        Assert.Equal((300, 400, false), (saved!.X, saved.Y, saved.IsVisible));
        await using var db = database.CreateDbContext();
        Assert.Equal(1, await db.WindowStates.CountAsync());
    }

    [Fact]
    public async Task MemoryPaneListsEditsAndDeletesFacts()
    {
        using var database = await TestDatabase.CreateAsync();
        await using (var db = database.CreateDbContext())
        {
            var repository = new MemoryRepository(db, new FtsIndex(database));
            await repository.AddAsync(new(Guid.NewGuid(), Tokino, "profile", "ユーザーは猫を飼っている", 0.9, 3, false));
            // This fact carries a stored embedding, so the edit below has an old vector to
            // replace.
            await repository.AddAsync(new(Guid.NewGuid(), Tokino, "preference", "ユーザーは紅茶が好き", 0.9, 2, false, Embedding: [1, 0, 0], EmbeddingModelId: "table"));
        }
        // The table embedder gives the edited content and 珈琲 the same vector [0, 1, 0] and 紅茶 the
        // vector [1, 0, 0], so after the edit a 珈琲 search scores 1 and a 紅茶 search scores 0,
        // showing the fact was re-embedded from its new content.
        var vectors = new VectorIndex(database, new TableEmbedder(new() { ["紅茶"] = [1, 0, 0], ["ユーザーはコーヒーが好き"] = [0, 1, 0], ["珈琲"] = [0, 1, 0] }));
        var memory = new MemoryManagementService(database, new FtsIndex(database), vectors);

        var items = await memory.ListAsync(Tokino);
        Assert.Equal(["ユーザーは猫を飼っている", "ユーザーは紅茶が好き"], items.Select(x => x.Content));
        items[1].Content = "ユーザーはコーヒーが好き";
        items[1].Pinned = true;
        await memory.UpdateAsync(items[1]);
        // Deleting the first fact leaves only the edited one in the list and in both indexes.
        await memory.DeleteAsync(items[0].Id);

        var after = Assert.Single(await memory.ListAsync(Tokino));
        Assert.Equal(("ユーザーはコーヒーが好き", true), (after.Content, after.Pinned));
        Assert.Equal([after.Id], await new FtsIndex(database).SearchAsync("コーヒー", 5));
        Assert.Equal(new VectorSearchResult(after.Id, 1), Assert.Single(await vectors.SearchAsync(MemoryRepository.OwnerType, "珈琲", 5)));
        Assert.Equal(0, Assert.Single(await vectors.SearchAsync(MemoryRepository.OwnerType, "紅茶", 5)).Score);
    }

    [Fact]
    public async Task SettingsLoadBackAsSaved()
    {
        // Only this database's folder is used, as a place for settings.json.
        using var database = new TestDatabase();
        var store = new SettingsStore(Path.Combine(database.Folder, "settings.json"));
        Assert.False(store.Exists);
        var settings = new AppSettings
        {
            Character = new CharacterSettings() with { UserCallName = "パパ", RegisterMctFileType = true },
            Plugins = new PluginSettings { GrantedPermissions = new Dictionary<string, string> { ["clock"] = "network" } },
            Providers = [DefaultProviders.Create()[0] with { Endpoint = "http://127.0.0.1:5199/v1" }],
        };

        await store.SaveAsync(settings);
        var loaded = await store.LoadAsync();

        Assert.True(store.Exists);
        // Comparing serialized forms checks every nested setting at once, including the provider
        // endpoint and granted plugin permissions.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        Assert.Equal(settings.Character, loaded.Character);
    }

    [Fact]
    public void LaunchOptionsReadFlagsAndTheScriptPath()
    {
        // Each flag sets its boolean wherever it appears and the one non-flag argument becomes the
        // script path; with no arguments both flags are false and the path is null.
        Assert.Equal(new AppLaunchOptions(true, true, @"C:\scripts\hello.mct"),
            AppLaunchOptions.Parse(["--show-in-taskbar", @"C:\scripts\hello.mct", "--no-transparency"]));
        Assert.Equal(new AppLaunchOptions(false, false, null), AppLaunchOptions.Parse([]));
    }
}
