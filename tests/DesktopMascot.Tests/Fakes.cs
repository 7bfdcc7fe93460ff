/*
 * Provides in-memory fakes for the chat and embedding interfaces, so tests can script model
 * replies and embedding vectors without a real service.
 */
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Tests;

/// <summary>Answers CompleteAsync with the queued texts in order, recording each request.</summary>
public sealed class QueuedChatClient(params string[] replies) : IChatClient
{
    /// <summary>
    /// Each reply is used once. A call beyond the queued count throws InvalidOperationException
    /// from Queue.Dequeue.
    /// </summary>
    private readonly Queue<string> _replies = new(replies);

    public List<ChatRequest> Requests { get; } = [];
    public string ProviderId => "test";
    public IReadOnlyList<ModelDescriptor> AvailableModels => [];

    public Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Every result carries an empty list, usage of 1 and 1, and the "stop" finish value, and
        // echoes the request's model id.
        return Task.FromResult(new ChatResult(_replies.Dequeue(), [], new TokenUsage(1, 1), "stop", request.ModelId));
    }

    /// <summary>
    /// Streaming throws, so this fake serves only callers that use CompleteAsync.
    /// </summary>
    public IAsyncEnumerable<ChatDelta> StreamAsync(ChatRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task<bool> ValidateCredentialAsync(CancellationToken cancellationToken) => Task.FromResult(true);
}

/// <summary>Returns the vector the test set for a text, and a far one for any other text.</summary>
public sealed class TableEmbedder(Dictionary<string, float[]> vectors) : IEmbedder
{
    public string ProviderId => "test";
    public string ModelId => "table";
    public int Dimension => 3;

    public Task<EmbeddingResult> EmbedAsync(string text, CancellationToken cancellationToken = default)
        => Task.FromResult(new EmbeddingResult(vectors.GetValueOrDefault(text, [0, 0, 1]), 0));

    /// <summary>
    /// Each text is embedded separately, and Task.WhenAll returns the results in input order.
    /// </summary>
    public async Task<IReadOnlyList<EmbeddingResult>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default)
        => await Task.WhenAll(texts.Select(x => EmbedAsync(x, cancellationToken)));
}
