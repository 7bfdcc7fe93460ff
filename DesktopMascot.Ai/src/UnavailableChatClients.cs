/*
 * Placeholder chat and embedding clients that satisfy IChatClient and IEmbedder but fail every
 * request with a ChatClientException. The chat client fails with the error code and message given
 * at construction and lists no models. The embedder still reports the provider, model and
 * dimension it was built with, but always fails with the fixed "missing_api_key" code.
 */
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai;

public sealed class UnavailableChatClient : IChatClient
{
    private readonly string _errorCode;
    private readonly string _message;

    public UnavailableChatClient(string providerId, string errorCode, string message)
    {
        _errorCode = errorCode;
        _message = message;
        ProviderId = providerId;
    }

    public string ProviderId { get; }

    public IReadOnlyList<ModelDescriptor> AvailableModels => [];

    public async IAsyncEnumerable<ChatDelta> StreamAsync(
        ChatRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        // The body runs only when enumeration starts, so the exception comes from the first
        // MoveNextAsync, not from the StreamAsync call itself.
        await Task.CompletedTask;
        throw new ChatClientException(_errorCode, _message);
#pragma warning disable CS0162
        // Unreachable, but a yield statement is what makes this method an async iterator.
        yield break;
#pragma warning restore CS0162
    }

    public Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken cancellationToken)
    {
        // Returns a faulted task rather than throwing, so the error shows up when the caller
        // awaits.
        return Task.FromException<ChatResult>(new ChatClientException(_errorCode, _message));
    }

    public Task<bool> ValidateCredentialAsync(CancellationToken cancellationToken)
    {
        // Reports the credential as invalid without contacting any service.
        return Task.FromResult(false);
    }
}

public sealed class UnavailableEmbedder : IEmbedder
{
    private readonly string _providerId;
    private readonly string _modelId;
    private readonly int _dimension;

    public UnavailableEmbedder(string providerId, string modelId, int dimension)
    {
        _providerId = providerId;
        _modelId = modelId;
        _dimension = dimension;
    }

    public string ProviderId => _providerId;

    public string ModelId => _modelId;

    public int Dimension => _dimension;

    public Task<EmbeddingResult> EmbedAsync(string text, CancellationToken cancellationToken = default)
    {
        return Task.FromException<EmbeddingResult>(new ChatClientException(
            "missing_api_key",
            "埋め込み API キーが設定されていません。"));
    }

    public Task<IReadOnlyList<EmbeddingResult>> EmbedAsync(
        IReadOnlyList<string> texts,
        CancellationToken cancellationToken = default)
    {
        // Fails the same way as the single-text overload, whatever the input list holds.
        return Task.FromException<IReadOnlyList<EmbeddingResult>>(new ChatClientException(
            "missing_api_key",
            "埋め込み API キーが設定されていません。"));
    }
}
