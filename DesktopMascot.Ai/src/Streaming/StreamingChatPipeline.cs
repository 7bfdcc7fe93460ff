/*
 * Compresses a chat client's delta stream into timed batches. A producer task copies deltas into
 * an unbounded single-reader, single-writer channel. The consumer waits for one delta, lets more
 * accumulate for FlushInterval, then drains everything queued into one batch. The producer
 * completes the channel with any exception it caught, so the reader observes the failure.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Streaming;

/// <summary>
/// LLM の高頻度トークンを、ドメイン状態やアニメーションの更新を溢れさせない一定間隔の差分へ圧縮する。
/// 生産と消費は独立したタスクで進み、上流をバッチ終了ごとに停止させない。
/// </summary>
public sealed class StreamingChatPipeline
{
    public StreamingChatPipeline(TimeSpan? flushInterval = null)
    {
        FlushInterval = flushInterval ?? TimeSpan.FromMilliseconds(50);
    }

    public TimeSpan FlushInterval { get; }

    public async IAsyncEnumerable<ChatDeltaBatch> StreamAsync(
        IChatClient client,
        ChatRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);

        var channel = Channel.CreateUnbounded<ChatDelta>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });
        // Linked, so a consumer that stops early also stops the producer.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var producer = ProduceAsync(client, request, channel.Writer, stop.Token);
        try
        {
            while (await channel.Reader.WaitToReadAsync(cancellationToken))
            {
                var buffer = new List<ChatDelta>();
                if (channel.Reader.TryRead(out var first)) buffer.Add(first);

                // A terminal delta skips the wait, so completion or failure is delivered without
                // delay.
                if (!buffer.Any(x => x is ChatDelta.Completed or ChatDelta.Failed) && FlushInterval > TimeSpan.Zero)
                    await Task.Delay(FlushInterval, cancellationToken);

                while (channel.Reader.TryRead(out var next)) buffer.Add(next);
                if (buffer.Count > 0) yield return new ChatDeltaBatch(buffer);
            }

            // The producer catches every exception itself, so awaiting it only confirms that it
            // has finished.
            await producer;
        }
        finally
        {
            // This stops the producer if enumeration ended early or threw.
            stop.Cancel();
        }
    }

    private static async Task ProduceAsync(
        IChatClient client,
        ChatRequest request,
        ChannelWriter<ChatDelta> writer,
        CancellationToken cancellationToken)
    {
        Exception? error = null;
        try
        {
            await foreach (var delta in client.StreamAsync(request, cancellationToken))
                await writer.WriteAsync(delta, cancellationToken);
        }
        catch (Exception exception)
        {
            error = exception;
        }
        finally
        {
            writer.TryComplete(error);
        }
    }
}
