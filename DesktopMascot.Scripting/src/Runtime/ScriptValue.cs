/*
 * Holds one script value tagged as integer, string or boolean, with factories per kind, per-kind
 * defaults and coercions between kinds. AsInteger, AsBoolean and AsString do the coercions,
 * ConvertTo reuses them, and ConvertRightOperand gives the right operand of a binary operation the
 * left operand's kind.
 */
using System.Globalization;

namespace DesktopMascot.Scripting.Runtime;

/// <summary>
/// Numbered from 1 so that the default ScriptValue carries no valid kind; the numbers are stored
/// with saved globals.
/// </summary>
public enum ScriptValueKind { Integer = 1, String = 2, Boolean = 3 }

/// <summary>
/// A default instance has Kind 0 and a null payload, so every As method throws
/// InvalidOperationException on it.
/// </summary>
public readonly record struct ScriptValue
{
    private readonly object _value;

    private ScriptValue(ScriptValueKind kind, object value)
    {
        Kind = kind;
        _value = value;
    }

    public ScriptValueKind Kind { get; }

    public static ScriptValue From(long value) => new(ScriptValueKind.Integer, value);

    public static ScriptValue From(string value) => new(ScriptValueKind.String,
        value ?? throw new ArgumentNullException(nameof(value)));

    public static ScriptValue From(bool value) => new(ScriptValueKind.Boolean, value);

    public static ScriptValue Default(ScriptValueKind kind) => kind switch
    {
        ScriptValueKind.Integer => From(0L),
        ScriptValueKind.String => From(string.Empty),
        ScriptValueKind.Boolean => From(false),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Strings parse with the invariant culture and may have surrounding whitespace and a leading
    /// sign: " -7 " gives -7, while "abc" or "1.5" raises ScriptRuntimeException.
    /// </summary>
    public long AsInteger() => Kind switch
    {
        ScriptValueKind.Integer => (long)_value,
        ScriptValueKind.Boolean => (bool)_value ? 1L : 0L,
        ScriptValueKind.String when long.TryParse((string)_value, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var parsed)
            => parsed,
        ScriptValueKind.String => throw new ScriptRuntimeException($"文字列 '{_value}' を整数へ変換できません"),
        _ => throw new InvalidOperationException()
    };

    /// <summary>
    /// Any non-empty string is true, so "0" and "false" both give true; only the empty string is
    /// false.
    /// </summary>
    public bool AsBoolean() => Kind switch
    {
        ScriptValueKind.Boolean => (bool)_value,
        ScriptValueKind.Integer => (long)_value != 0L,
        ScriptValueKind.String => ((string)_value).Length > 0,
        _ => throw new InvalidOperationException()
    };

    public string AsString() => Kind switch
    {
        ScriptValueKind.String => (string)_value,
        ScriptValueKind.Integer => ((long)_value).ToString(CultureInfo.InvariantCulture),
        ScriptValueKind.Boolean => (bool)_value ? "true" : "false",
        _ => throw new InvalidOperationException()
    };

    public ScriptValue ConvertTo(ScriptValueKind kind) => kind switch
    {
        ScriptValueKind.Integer => From(AsInteger()),
        ScriptValueKind.String => From(AsString()),
        ScriptValueKind.Boolean => From(AsBoolean()),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// The right value takes this value's kind: an Integer left with String "12" on the right
    /// yields Integer 12, and a Boolean left with Integer 0 on the right yields false.
    /// </summary>
    public ScriptValue ConvertRightOperand(ScriptValue right) => right.ConvertTo(Kind);

    public object RawValue => _value;

    public override string ToString() => AsString();
}
