/*
 * Turns a conversation into durable memory facts for a character. The conversation goes to the
 * chat client with a strict JSON schema, and the returned facts are parsed. New facts and the
 * character's active memories are embedded in one batch. Each new fact is then compared with its
 * most similar active memory. A near-duplicate refreshes the old memory instead of adding a new
 * one; a close match of the same kind expires the old memory before the new fact is stored. The
 * method returns every parsed fact, including those that only caused a refresh.
 */
using System.Text.Json;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Persistence;

namespace DesktopMascot.Ai.Memory;

public sealed class FactExtractor
{
    private const string Prompt = "会話から今後も役立つ事実だけを抽出してください。推測は避け、主語を省略しないでください。";
    private static readonly JsonSchema Schema = CreateSchema();
    private readonly IChatClient _client;
    private readonly IEmbedder _embedder;
    private readonly IMemoryRepository _memories;
    private readonly string _modelId;

    public FactExtractor(
        IChatClient client,
        IEmbedder embedder,
        IMemoryRepository memories,
        string modelId)
    {
        _client = client;
        _embedder = embedder;
        _memories = memories;
        _modelId = modelId;
    }

    public async Task<IReadOnlyList<ExtractedFact>> ExtractAsync(
        Guid characterId,
        IReadOnlyList<ChatMessage> messages,
        Guid? sourceMessageId = null,
        CancellationToken cancellationToken = default)
    {
        // The whole history is flattened into one user message of "Role: Content" lines, so the
        // model reads it as a transcript rather than as turns.
        var conversation = string.Join("\n", messages.Select(x => $"{x.Role}: {x.Content}"));
        var request = new ChatRequest
        {
            ModelId = _modelId,
            SystemPrompt = Prompt,
            Messages = [new ChatMessage(MessageRole.User, conversation)],
            ResponseSchema = Schema,
            Workload = ChatWorkload.Background,
            Effort = ReasoningEffort.Low,
            MaxOutputTokens = 1024,
        };
        var response = await _client.CompleteAsync(request, cancellationToken);
        // Parsing throws if the reply is not JSON, and GetProperty throws if a field is absent;
        // the strict schema is what keeps those fields present.
        using var document = JsonDocument.Parse(response.Text);
        var facts = document.RootElement.GetProperty("facts").EnumerateArray()
            .Select(item => new ExtractedFact(
                item.GetProperty("kind").GetString()!,
                item.GetProperty("content").GetString()!,
                item.GetProperty("importance").GetInt32(),
                item.GetProperty("confidence").GetDouble()))
            .ToArray();
        // With no facts there is nothing to embed or store, so the repository is never read.
        if (facts.Length == 0) return facts;
        var active = await _memories.GetActiveAsync(characterId, cancellationToken);
        // Embedding order matters: indices 0 to facts.Length-1 are the new facts, and active[i]
        // sits at facts.Length+i. With 2 facts and 3 active memories, active[1] is at index 3.
        var embeddings = await _embedder.EmbedAsync(
            facts.Select(x => x.Content).Concat(active.Select(x => x.Content)).ToArray(),
            cancellationToken);
        for (var factIndex = 0; factIndex < facts.Length; factIndex++)
        {
            var fact = facts[factIndex];
            // The active list is read once before the loop, so new facts are never compared with
            // each other, and a memory expired earlier in the loop can still be chosen as nearest.
            var nearest = active
                .Select((old, index) => new
                {
                    Old = old,
                    Score = Cosine(embeddings[factIndex].Vector, embeddings[facts.Length + index].Vector),
                })
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();
            // Thresholds: a score of 0.95 refreshes and skips the add; 0.88 with a matching kind
            // expires the old memory and then adds; 0.88 with a different kind only adds.
            if (nearest is not null && nearest.Score >= 0.92)
            {
                await _memories.RefreshAsync(nearest.Old.Id, cancellationToken);
                continue;
            }
            if (nearest is not null && nearest.Old.Kind == fact.Kind && nearest.Score >= 0.85)
            {
                await _memories.ExpireAsync(nearest.Old.Id, cancellationToken);
            }
            // The stored record keeps the fact's own vector and the embedder's model id.
            await _memories.AddAsync(new MemoryFactRecord(
                Guid.NewGuid(),
                characterId,
                fact.Kind,
                fact.Content,
                fact.Confidence,
                fact.Importance,
                false,
                sourceMessageId,
                null,
                embeddings[factIndex].Vector,
                _embedder.ModelId), cancellationToken);
        }
        return facts;
    }

    /// <summary>
    /// Cosine similarity, from -1 to 1; it returns 0 for vectors of different length, empty
    /// vectors, or any all-zero vector, so such pairs never reach either threshold.
    /// </summary>
    private static double Cosine(float[] left, float[] right)
    {
        if (left.Length != right.Length || left.Length == 0) return 0;
        double dot = 0, leftNorm = 0, rightNorm = 0;
        for (var index = 0; index < left.Length; index++)
        {
            dot += left[index] * right[index];
            leftNorm += left[index] * left[index];
            rightNorm += right[index] * right[index];
        }
        return leftNorm == 0 || rightNorm == 0 ? 0 : dot / Math.Sqrt(leftNorm * rightNorm);
    }

    /// <summary>
    /// The schema limits kind to four values, importance to 1–5 and confidence to 0–1, and it
    /// forbids extra properties.
    /// </summary>
    private static JsonSchema CreateSchema()
    {
        using var document = JsonDocument.Parse("""
            {"type":"object","properties":{"facts":{"type":"array",
            "items":{"type":"object","properties":{"kind":{"type":"string","enum":["profile","preference","event","instruction"]},
            "content":{"type":"string"},"importance":{"type":"integer","minimum":1,"maximum":5},
            "confidence":{"type":"number","minimum":0,"maximum":1}},"required":["kind","content","importance","confidence"],
            "additionalProperties":false}}},"required":["facts"],"additionalProperties":false}
            """);
        // Clone is required because the parsed document is disposed when this method returns.
        return new JsonSchema("fact_extraction", document.RootElement.Clone(), true);
    }
}
