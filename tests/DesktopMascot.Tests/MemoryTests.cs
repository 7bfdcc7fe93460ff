/*
 * Tests the memory path. FactExtractor reads a scripted JSON reply from QueuedChatClient, embeds
 * the facts with TableEmbedder and stores them through MemoryRepository, and MemoryService then
 * recalls them by vector or by full-text search. The hand-picked three-dimensional Vectors decide
 * which facts count as near-duplicates or replacements and which rank first on recall.
 * VectorIndexTests checks the index directly: one row per owner, and cosine ranking limited to the
 * embedder's model.
 */
using DesktopMascot.Ai;
using DesktopMascot.Ai.Memory;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;
using DesktopMascot.Core.Persistence;
using DesktopMascot.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace DesktopMascot.Tests;

public class MemoryTests
{
    private const string Cat = "ユーザーは猫を飼っている";
    private const string OneCat = "ユーザーは猫を一匹飼っている";
    private const string Dog = "ユーザーは犬を飼っている";
    private const string Coffee = "ユーザーはコーヒーが好き";
    private static readonly Guid Tokino = BuiltInCharacters.TokinoId;

    /// <summary>
    /// Cat and OneCat have cosine about 0.995, and Cat and Dog about 0.90. Coffee lies mostly on
    /// the second axis. The query "ペットは？" has cosine about 0.9998 with Dog and about 0.44 with
    /// Coffee.
    /// </summary>
    private static readonly Dictionary<string, float[]> Vectors = new()
    {
        [Cat] = [1, 0, 0],
        [OneCat] = [0.99f, 0.1f, 0],
        [Dog] = [0.9f, 0.43f, 0],
        [Coffee] = [0, 1, 0.2f],
        ["ペットは？"] = [0.9f, 0.45f, 0],
    };

    /// <summary>
    /// Builds the JSON reply that the extractor reads from the model, giving each fact importance 3
    /// and confidence 0.9.
    /// </summary>
    private static string Facts(params (string Kind, string Content)[] facts)
        => System.Text.Json.JsonSerializer.Serialize(new { facts = facts.Select(x => new { kind = x.Kind, content = x.Content, importance = 3, confidence = 0.9 }) });

    /// <summary>
    /// Runs one extraction with the given reply as the model's only answer, then reads the active
    /// facts through a new repository on the same context.
    /// </summary>
    private static async Task<IReadOnlyList<MemoryFactRecord>> ExtractAsync(TestDatabase database, string reply)
    {
        await using var db = database.CreateDbContext();
        var extractor = new FactExtractor(new QueuedChatClient(reply), new TableEmbedder(Vectors), new MemoryRepository(db, new FtsIndex(database)), "model");
        await extractor.ExtractAsync(Tokino, [new ChatMessage(MessageRole.User, "うちの子の話")]);
        return await new MemoryRepository(db, new FtsIndex(database)).GetActiveAsync(Tokino);
    }

    [Fact]
    public async Task ExtractedFactsAreAddedRefreshedOrReplacedAndThenRecalled()
    {
        using var database = await TestDatabase.CreateAsync();

        // With these vectors, OneCat does not add a fact and leaves the list as it was. Dog then
        // expires Cat and is listed after Coffee.
        Assert.Equal([Cat, Coffee], (await ExtractAsync(database, Facts(("profile", Cat), ("preference", Coffee)))).Select(x => x.Content));
        Assert.Equal([Cat, Coffee], (await ExtractAsync(database, Facts(("profile", OneCat)))).Select(x => x.Content));
        Assert.Equal([Coffee, Dog], (await ExtractAsync(database, Facts(("profile", Dog)))).Select(x => x.Content));

        await using (var db = database.CreateDbContext())
        {
            // Cat was marked as used during the passes and later expired, and it keeps its row.
            Assert.NotNull((await db.MemoryFacts.SingleAsync(x => x.Content == Cat)).LastUsedAt);
            Assert.NotNull((await db.MemoryFacts.SingleAsync(x => x.Content == Cat)).ExpiredAt);
            Assert.Equal(3, await db.Embeddings.CountAsync(x => x.OwnerType == MemoryRepository.OwnerType && x.ModelId == "table"));
        }

        var byVector = new MemoryService(database, new VectorIndex(database, new TableEmbedder(Vectors)), new FtsIndex(database));
        // By vector, Dog ranks before Coffee, and the expired Cat is absent even though its vector
        // is close to the query.
        Assert.Equal([Dog, Coffee], (await byVector.RecallAsync(Tokino, "ペットは？", 10, 800)).Select(x => x.Content));

        // With UnavailableEmbedder in the vector index, recall still finds Dog, the only active
        // fact that shares text with the query, so the full-text side supplies the result.
        var byText = new MemoryService(database, new VectorIndex(database, new UnavailableEmbedder("openai", "m", 3)), new FtsIndex(database));
        Assert.Equal([Dog], (await byText.RecallAsync(Tokino, "犬を飼っていたかな", 10, 800)).Select(x => x.Content));
    }

    [Fact]
    public async Task PinnedFactsComeFirstAndLimitAndBudgetCutTheList()
    {
        using var database = await TestDatabase.CreateAsync();
        await ExtractAsync(database, Facts(("profile", Dog)));
        await using (var db = database.CreateDbContext())
            await new MemoryRepository(db, new FtsIndex(database)).AddAsync(new MemoryFactRecord(Guid.NewGuid(), Tokino, "instruction", "名前で呼ぶ", 1.0, 3, true));
        var memory = new MemoryService(database, new VectorIndex(database, new TableEmbedder(Vectors)), new FtsIndex(database));

        // The pinned fact leads even though the query is exactly Dog's text.
        Assert.Equal(["名前で呼ぶ", Dog], (await memory.RecallAsync(Tokino, Dog, 10, 800)).Select(x => x.Content));
        // Limit 1 keeps only the pinned fact, and a budget of 10 drops Dog while keeping the
        // pinned fact.
        Assert.Equal(["名前で呼ぶ"], (await memory.RecallAsync(Tokino, Dog, 1, 800)).Select(x => x.Content));
        Assert.Equal(["名前で呼ぶ"], (await memory.RecallAsync(Tokino, Dog, 10, 10)).Select(x => x.Content));
        // Every stored fact was returned by at least one recall above, and each now has LastUsedAt
        // set.
        await using (var db = database.CreateDbContext())
            Assert.All(await db.MemoryFacts.ToListAsync(), x => Assert.NotNull(x.LastUsedAt));
    }

    [Fact]
    public async Task SoftDeletedFactsLeaveTheActiveSet()
    {
        using var database = await TestDatabase.CreateAsync();
        var facts = await ExtractAsync(database, Facts(("profile", Dog)));
        await using var db = database.CreateDbContext();
        var repository = new MemoryRepository(db, new FtsIndex(database));

        // Soft delete removes the fact from the active set, while its row stays with DeletedAt
        // set.
        await repository.SoftDeleteAsync(facts[0].Id);

        Assert.Empty(await repository.GetActiveAsync(Tokino));
        Assert.NotNull((await db.MemoryFacts.SingleAsync()).DeletedAt);
    }
}

public class VectorIndexTests
{
    [Fact]
    public async Task IndexingTheSameOwnerUpdatesOneRowAndSearchRanksByCosineWithinTheModel()
    {
        using var database = await TestDatabase.CreateAsync();
        // q equals a2, so first, re-indexed from a to a2, scores 1.0, and second, b = [0.6, 0.8,
        // 0], scores 0.8.
        var vectors = new Dictionary<string, float[]> { ["a"] = [1, 0, 0], ["b"] = [0.6f, 0.8f, 0], ["a2"] = [0, 1, 0], ["q"] = [0, 1, 0] };
        var index = new VectorIndex(database, new TableEmbedder(vectors));
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        await index.IndexAsync("note", first, "a");
        await index.IndexAsync("note", second, "b");
        // Re-indexing the same owner replaces its vector instead of adding a row, as the count of
        // 2 below confirms.
        await index.IndexAsync("note", first, "a2");
        await using (var db = database.CreateDbContext())
        {
            // A row under the same owner type but another model must not appear in the results,
            // which hold only the two owners from the table model.
            db.Embeddings.Add(new() { Id = Guid.NewGuid(), OwnerType = "note", OwnerId = Guid.NewGuid(), ModelId = "other", Dimension = 3, Vector = new byte[12], Norm = 1 });
            await db.SaveChangesAsync();
            Assert.Equal(2, await db.Embeddings.CountAsync(x => x.ModelId == "table"));
        }

        var results = await index.SearchAsync("note", "q", 10);

        Assert.Equal([first, second], results.Select(x => x.OwnerId));
        Assert.Equal(1.0, results[0].Score, 5);
        Assert.Equal(0.8, results[1].Score, 5);
    }
}
