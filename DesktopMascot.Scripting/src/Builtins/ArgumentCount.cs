using DesktopMascot.Scripting.Runtime;

namespace DesktopMascot.Scripting.Builtins;

internal static class ArgumentCount
{
    /// <summary>
    /// Same message as AiBuiltins, with the allowed counts joined: "move() の引数は 3 または 4 個です".
    /// </summary>
    public static void Require(string name, IReadOnlyList<ScriptValue> args, params int[] counts)
    {
        if (!counts.Contains(args.Count))
            throw new ScriptRuntimeException($"{name}() の引数は {string.Join(" または ", counts)} 個です");
    }
}
