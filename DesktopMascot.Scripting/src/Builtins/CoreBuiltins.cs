/*
 * Carries out the built-in script functions that read or change the host's screen size, script
 * path, balloon font and clock. Each call first checks its argument count, then reads from or
 * calls into IScriptEnvironment, and functions that only act return 0. eval hands its string to
 * the delegate given at construction and returns whatever that yields, and any other name fails as
 * an unknown function.
 */
using System.Globalization;
using DesktopMascot.Scripting.Runtime;
using static DesktopMascot.Scripting.Builtins.ArgumentCount;

namespace DesktopMascot.Scripting.Builtins;

/// <summary>Screen, script path, balloon font and time as the host sees them.</summary>
public interface IScriptEnvironment
{
    long ScreenWidth { get; }
    long ScreenHeight { get; }
    string CurrentScript { get; }
    int FontSize { get; set; }
    int DefaultFontSize { get; }
    DateTimeOffset Now { get; }
    void SetFontColor(byte r, byte g, byte b);
    void SetFontBold(bool bold);
}

public sealed class CoreBuiltins
{
    private readonly IScriptEnvironment host;
    private readonly Func<string, CancellationToken, Task<ScriptValue>> evaluateEmbedded;

    public CoreBuiltins(IScriptEnvironment host, Func<string, CancellationToken, Task<ScriptValue>> evaluateEmbedded)
    {
        this.host = host;
        this.evaluateEmbedded = evaluateEmbedded;
    }

    /// <summary>
    /// These names must match the cases in InvokeAsync; a name listed here but not handled there
    /// fails as unknown.
    /// </summary>
    public bool Contains(string name)
        => name is "screenWidth" or "screenHeight" or "scriptPath" or "fontSize" or "fontReset"
            or "fontColor" or "fontBold" or "now" or "eval";

    public async Task<ScriptValue> InvokeAsync(
        string name,
        IReadOnlyList<ScriptValue> args,
        CancellationToken cancellationToken = default)
    {
        switch (name)
        {
            case "screenWidth":
                Require(name, args, 0);
                return ScriptValue.From(host.ScreenWidth);
            case "screenHeight":
                Require(name, args, 0);
                return ScriptValue.From(host.ScreenHeight);
            case "scriptPath":
                Require(name, args, 0);
                return ScriptValue.From(host.CurrentScript);
            case "fontSize":
                Require(name, args, 1);
                host.FontSize = (int)args[0].AsInteger();
                return ScriptValue.From(0L);
            case "fontReset":
                Require(name, args, 0);
                // One call restores the default size, black text and normal weight.
                host.FontSize = host.DefaultFontSize;
                host.SetFontColor(0, 0, 0);
                host.SetFontBold(false);
                return ScriptValue.From(0L);
            case "fontColor":
                Require(name, args, 3);
                host.SetFontColor(Byte(args[0]), Byte(args[1]), Byte(args[2]));
                return ScriptValue.From(0L);
            case "fontBold":
                Require(name, args, 1);
                host.SetFontBold(args[0].AsBoolean());
                return ScriptValue.From(0L);
            case "now":
                Require(name, args, 1);
                // The argument is a .NET date format string applied in the ja-JP culture, so
                // "yyyy/MM/dd" gives the host's date with slashes, and day and month names come
                // out in Japanese.
                return ScriptValue.From(host.Now.ToString(args[0].AsString(), CultureInfo.GetCultureInfo("ja-JP")));
            case "eval":
                Require(name, args, 1);
                // Script text is evaluated by the delegate passed to the constructor, and its
                // result becomes this call's result.
                return await evaluateEmbedded(args[0].AsString(), cancellationToken);
            default:
                throw new ScriptRuntimeException($"関数 '{name}' は存在しません");
        }
    }

    /// <summary>
    /// Clamping before narrowing keeps each channel in 0 to 255, so 300 becomes 255 and -5 becomes
    /// 0 instead of wrapping.
    /// </summary>
    private static byte Byte(ScriptValue value) => (byte)Math.Clamp(value.AsInteger(), 0, 255);
}
