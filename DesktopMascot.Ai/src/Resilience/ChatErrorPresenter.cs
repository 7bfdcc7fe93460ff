/*
 * Maps a chat failure to what the mascot shows: a message, an expression and whether to open
 * settings. Patterns are checked in order, so the first match wins, and anything unmatched gets a
 * generic apology that cites the log ID.
 */
using System.Net.Http;
using System.ClientModel;
using DesktopMascot.Core.Ai;
using DesktopMascot.Core.Domain;

namespace DesktopMascot.Ai.Resilience;

public sealed record ChatErrorPresentation(
    string Message,
    Expression Expression,
    bool OpenSettings = false);

public sealed class ChatErrorPresenter
{
    public ChatErrorPresentation Present(Exception exception, string logId)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // This is checked before the status-code branches, so a missing key wins even if the
        // exception also carries a status.
        if (exception is ChatClientException { Code: "missing_api_key" })
            return new("まだお話しする準備ができていません。設定から API キーを登録してください",
                Expression.Sleep,
                OpenSettings: true);
        if (exception is ChatClientException { StatusCode: 401 })
            return new("API キーが正しくないようです", Expression.Sweat, OpenSettings: true);
        // This branch matches only when RetryAfter is set, with seconds rounded up: 2.3 seconds
        // shows as 3. A 429 without RetryAfter falls through to the later checks.
        if (exception is ChatClientException { StatusCode: 429, RetryAfter: { } retryAfter })
            return new($"少し混み合っています。{Math.Ceiling(retryAfter.TotalSeconds):0} 秒後にもう一度試します",
                Expression.Think);
        if (exception is ClientResultException { Status: 401 })
            return new("API キーが正しくないようです", Expression.Sweat, OpenSettings: true);
        if (exception is ClientResultException { Status: 429 })
            return new("少し混み合っています。しばらくしてからもう一度試します", Expression.Think);
        // The OpenAI client wraps a network failure in ClientResultException.
        if (exception is HttpRequestException or ClientResultException { InnerException: HttpRequestException })
            return new("インターネットにつながらないみたい…", Expression.Sweat);

        return new($"うまくお返事できませんでした（ログ ID: {logId}）", Expression.Sad);
    }
}
