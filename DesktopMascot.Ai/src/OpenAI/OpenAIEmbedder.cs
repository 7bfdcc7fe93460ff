/*
 * Turns text into embedding vectors through OpenAI's embeddings endpoint for a model fixed when
 * the object is built. Both overloads return float arrays wrapped in EmbeddingResult, in a single
 * call or as a batch.
 */
using DesktopMascot.Core.Ai;
using OpenAI;
using OpenAI.Embeddings;

namespace DesktopMascot.Ai.OpenAI;

public sealed class OpenAIEmbedder : IEmbedder
{
    private readonly EmbeddingClient _client;
    public OpenAIEmbedder(string apiKey, string modelId, int dimension, Uri? endpoint = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        ModelId = modelId;
        Dimension = dimension;
        // A retry policy with zero retries makes a failed embedding call surface at once.
        var api = new OpenAIClient(new System.ClientModel.ApiKeyCredential(apiKey), new OpenAIClientOptions { RetryPolicy = new System.ClientModel.Primitives.ClientRetryPolicy(0), Endpoint = endpoint });
        _client = api.GetEmbeddingClient(modelId);
    }
    public string ProviderId => "openai";
    public string ModelId { get; }
    public int Dimension { get; }
    public async Task<EmbeddingResult> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        var embedding = (await _client.GenerateEmbeddingAsync(text, cancellationToken: cancellationToken)).Value;
        // The second EmbeddingResult value is always 0 here.
        return new EmbeddingResult(embedding.ToFloats().ToArray(), 0);
    }
    public async Task<IReadOnlyList<EmbeddingResult>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default)
        => (await _client.GenerateEmbeddingsAsync(texts, cancellationToken: cancellationToken)).Value.Select(x => new EmbeddingResult(x.ToFloats().ToArray(), 0)).ToArray();
}
