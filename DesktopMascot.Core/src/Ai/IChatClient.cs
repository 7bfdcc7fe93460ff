namespace DesktopMascot.Core.Ai;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Uniform interface over chat providers: streaming, non-streaming completion,
/// credential validation and model discovery.
/// </summary>
public interface IChatClient
{
    /// <summary>
    /// Identifies the provider behind this client, so callers can tell interchangeable providers
    /// apart.
    /// </summary>
    string ProviderId { get; }
    /// <summary>
    /// Models the provider offers, used for model discovery.
    /// </summary>
    IReadOnlyList<ModelDescriptor> AvailableModels { get; }

    /// <summary>Streams a conversation turn.</summary>
    IAsyncEnumerable<ChatDelta> StreamAsync(ChatRequest request, CancellationToken cancellationToken);

    /// <summary>Non-streaming completion.</summary>
    Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Lightweight credential check.
    /// </summary>
    Task<bool> ValidateCredentialAsync(CancellationToken cancellationToken);
}

/// <summary>Embedding interface.</summary>
public interface IEmbedder
{
    /// <summary>
    /// Provider, model and dimension together identify which vectors are comparable.
    /// </summary>
    string ProviderId { get; }
    string ModelId { get; }
    /// <summary>
    /// Length of each returned Vector.
    /// </summary>
    int Dimension { get; }
    Task<EmbeddingResult> EmbedAsync(string text, CancellationToken cancellationToken = default);
    /// <summary>
    /// Batch form of the single-text overload.
    /// </summary>
    Task<IReadOnlyList<EmbeddingResult>> EmbedAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default);
}
