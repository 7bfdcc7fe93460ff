/*
 * Dispatches the script's AI functions by name to an IScriptAiHost, checking the argument count on
 * each call. Only ai and aiSay also check that the host is available before calling out. Contains
 * lets a caller test a name before calling InvokeAsync, and calls that have no result of their own
 * return the integer 0.
 */
using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Scripting.Builtins;

public sealed class AiBuiltins
{
    private readonly IScriptAiHost host;

    public AiBuiltins(IScriptAiHost host) => this.host = host;

    /// <summary>
    /// These six names match the non-default cases in InvokeAsync one for one.
    /// </summary>
    public bool Contains(string name)
        => name is "chat" or "ai" or "aiSay" or "recall" or "remember" or "aiAvailable";

    public async Task<ScriptValue> InvokeAsync(
        string name,
        IReadOnlyList<ScriptValue> args,
        CancellationToken cancellationToken = default)
    {
        switch (name)
        {
            case "aiAvailable":
                Require(name, args, 0);
                return ScriptValue.From(host.IsAvailable);
            case "chat":
                Require(name, args, 0);
                await host.ShowChatAsync(cancellationToken);
                return ScriptValue.From(0L);
            case "ai":
                Require(name, args, 1);
                // Only ai and aiSay check IsAvailable; recall and remember reach the host either
                // way.
                EnsureAvailable();
                return ScriptValue.From(await host.CompleteAsync(args[0].AsString(), cancellationToken));
            case "aiSay":
                Require(name, args, 1);
                EnsureAvailable();
                await host.SayAsync(args[0].AsString(), cancellationToken);
                return ScriptValue.From(0L);
            case "recall":
                Require(name, args, 1);
                return ScriptValue.From(await host.RecallAsync(args[0].AsString(), cancellationToken));
            case "remember":
                Require(name, args, 1);
                await host.RememberAsync(args[0].AsString(), cancellationToken);
                return ScriptValue.From(0L);
            default:
                throw new ScriptRuntimeException($"AI 関数 '{name}' は存在しません");
        }
    }

    private void EnsureAvailable()
    {
        if (!host.IsAvailable)
            throw new ScriptRuntimeException("AI 機能は利用できません。OpenAI API キーを設定してください");
    }

    /// <summary>
    /// The count must match exactly, so ai("a", "b") throws just as ai() does.
    /// </summary>
    private static void Require(string name, IReadOnlyList<ScriptValue> args, int count)
    {
        if (args.Count != count)
            throw new ScriptRuntimeException($"{name}() の引数は {count} 個です");
    }
}
