/*
 * Text joins only the text deltas, in order. IsTerminal reports whether a completion or failure
 * delta is present in the batch.
 */
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Streaming;

/// <summary>
/// 描画更新に合わせて短時間にまとめた差分バッチ。
/// 最後のバッチには Completed または Failed を含め、完了通知を落とさないことを保証する。
/// </summary>
public sealed record ChatDeltaBatch(IReadOnlyList<ChatDelta> Deltas)
{
    public string Text =>
        string.Concat(Deltas.OfType<ChatDelta.TextDelta>().Select(x => x.Text));

    public bool IsTerminal => Deltas.Any(x => x is ChatDelta.Completed or ChatDelta.Failed);
}
