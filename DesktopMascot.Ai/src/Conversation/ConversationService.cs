using System.Runtime.CompilerServices;
using System.Text;
using DesktopMascot.Ai.Streaming;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Persistence;

namespace DesktopMascot.Ai.Conversation;

/// <summary>
/// One chat turn: the user's message is stored, the reply streams through the pipeline, and the
/// reply is stored in the same turn once it completes.
/// </summary>
public sealed class ConversationService(IChatClient client, IConversationRepository conversations, StreamingChatPipeline pipeline)
{
    public Task<ConversationSessionRecord> StartSessionAsync(Guid characterId, CancellationToken cancellationToken = default)
        => conversations.StartSessionAsync(characterId, cancellationToken);

    public async IAsyncEnumerable<ChatDeltaBatch> SendAsync(
        Guid sessionId, ChatRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var user = request.Messages.Last(x => x.Role == MessageRole.User);
        var turnId = Guid.NewGuid();
        await conversations.AppendTurnAsync(sessionId,
            new MessageRecord(Guid.NewGuid(), turnId, 0, (int)MessageRole.User, user.Content, DateTimeOffset.UtcNow), cancellationToken);

        // The stored reply is the text the user saw, every round of a tool exchange included.
        var reply = new StringBuilder();
        await foreach (var batch in pipeline.StreamAsync(client, request, cancellationToken))
        {
            reply.Append(batch.Text);
            foreach (var completed in batch.Deltas.OfType<ChatDelta.Completed>())
            {
                await conversations.CompleteTurnAsync(turnId, new MessageRecord(Guid.NewGuid(), turnId, 1, (int)MessageRole.Assistant,
                    reply.ToString(), DateTimeOffset.UtcNow, client.ProviderId, completed.Result.ModelId), cancellationToken);
            }
            yield return batch;
        }
    }
}
