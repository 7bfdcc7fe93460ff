/*
 * Wraps another IChatClient to add deadlines and, for non-streaming completions, a concurrency
 * limit and retries. StreamAsync links the caller's token with an overall deadline. It races each
 * MoveNextAsync against a fresh idle timer, turning a stall into a transient ChatClientException.
 * CompleteAsync takes one of two semaphores chosen by the request's workload and retries retryable
 * failures with capped backoff or a server-supplied delay. It releases the semaphore in a finally
 * block. Provider id, models and credential validation pass straight through.
 */
using System.ClientModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Resilience;

/// <summary>
/// 一時障害を調停し、会話経路と背景経路の同時上限で処理する透過デコレータ。
/// </summary>
public sealed class ResilientChatClient : IChatClient
{
    /// <summary>
    /// Counts the first try, so at most three waits happen between attempts.
    /// </summary>
    private const int MaxAttempts = 4;

    private readonly IChatClient _inner;
    private readonly SemaphoreSlim _conversationGate = new(1, 1);
    /// <summary>
    /// Background work gets its own two slots, separate from the single conversation slot, so the
    /// two workloads never compete for the same permits.
    /// </summary>
    private readonly SemaphoreSlim _backgroundGate = new(2, 2);

    public ResilientChatClient(IChatClient inner)
    {
        _inner = inner;
        // Set in the constructor so that init-only object initializers can still override these
        // defaults afterwards.
        IdleTimeout = TimeSpan.FromSeconds(60);
        OverallTimeout = TimeSpan.FromMinutes(5);
    }

    public string ProviderId => _inner.ProviderId;

    public IReadOnlyList<ModelDescriptor> AvailableModels => _inner.AvailableModels;

    /// <summary>
    /// Transport からイベントが出ない時間の上限。
    /// </summary>
    public TimeSpan IdleTimeout { get; init; }

    /// <summary>
    /// 要求全体の上限。
    /// </summary>
    public TimeSpan OverallTimeout { get; init; }

    public async IAsyncEnumerable<ChatDelta> StreamAsync(
        ChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overall.CancelAfter(OverallTimeout);

        await using var stream = _inner.StreamAsync(request, overall.Token).GetAsyncEnumerator(overall.Token);
        while (true)
        {
            ChatDelta current;
            // Converted to a Task so the same pending move can still be awaited after the idle
            // wait gives up.
            var move = stream.MoveNextAsync().AsTask();
            try
            {
                // A new idle source per item restarts the idle timer each time an event arrives.
                // Linking it to the overall token lets the overall deadline end the wait too.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
                idle.CancelAfter(IdleTimeout);
                // False means the inner stream finished normally.
                if (!await move.WaitAsync(idle.Token))
                    yield break;
                current = stream.Current;
            }
            catch (OperationCanceledException) when (!overall.IsCancellationRequested)
            {
                // The stalled MoveNext must end before the enumerator is disposed; disposing it
                // mid-move throws NotSupportedException instead of this error.
                overall.Cancel();
                try { await move; } catch (OperationCanceledException) { }
                throw new ChatClientException(ProviderId, "AI の応答が一定時間止まったため、処理を中断しました。", isTransient: true);
            }
            catch (TimeoutException ex)
            {
                // A TimeoutException from the inner move is reported the same way, keeping the
                // original as the inner exception.
                throw new ChatClientException(ProviderId, "AI の応答が一定時間止まったため、処理を中断しました。", isTransient: true, innerException: ex);
            }

            yield return current;
        }
    }

    public async Task<ChatResult> CompleteAsync(ChatRequest request, CancellationToken cancellationToken)
    {
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        overall.CancelAfter(OverallTimeout);
        // Any workload other than Conversation shares the background gate.
        var gate = request.Workload is ChatWorkload.Conversation ? _conversationGate : _backgroundGate;
        // Waiting for a slot counts against the overall deadline. If that wait is cancelled, the
        // try is never entered, so no release happens.
        await gate.WaitAsync(overall.Token);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return await _inner.CompleteAsync(request, overall.Token);
                }
                catch (Exception exception) when (ShouldRetry(exception, overall.Token) && attempt < MaxAttempts - 1)
                {
                    // The gate stays held during the delay, and the delay itself ends early if the
                    // overall token is cancelled.
                    await Task.Delay(GetDelay(attempt, exception), overall.Token);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<bool> ValidateCredentialAsync(CancellationToken cancellationToken)
    {
        return _inner.ValidateCredentialAsync(cancellationToken);
    }

    private static bool ShouldRetry(Exception exception, CancellationToken token)
    {
        // Once the caller cancels or the overall deadline passes, nothing is retried.
        if (token.IsCancellationRequested)
            return false;
        return exception switch
        {
            ChatClientException { IsTransient: true } or ChatClientException { StatusCode: 408 or 409 or 429 or >= 500 } => true,
            ClientResultException { Status: 408 or 409 or 429 or >= 500 } => true,
            HttpRequestException or ClientResultException { InnerException: HttpRequestException } => true,
            TimeoutException => true,
            _ => false
        };
    }

    private static TimeSpan GetDelay(int attempt, Exception exception)
    {
        // A server-provided retry delay is honoured but clamped to 30 seconds.
        if (exception is ChatClientException { RetryAfter: { } retryAfter })
            return retryAfter > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : retryAfter;
        // Attempt 0 waits 1 s, attempt 1 waits 2 s and attempt 2 waits 4 s, each plus 100–499 ms
        // of jitter. The 30-second cap only matters if MaxAttempts grows.
        var exponential = Math.Min(30, Math.Pow(2, attempt));
        var jitter = Random.Shared.Next(100, 500);
        return TimeSpan.FromMilliseconds(exponential * 1000 + jitter);
    }
}
