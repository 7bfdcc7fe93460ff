/*
 * Holds script variables by exact, case-sensitive name and optionally persists the non-temporary
 * ones through a global repository. Declare adds a name and fails on a duplicate, Set changes only
 * existing names, and Get fails on unknown ones. LoadAsync fills the table from the repository and
 * SaveAsync writes it back, both doing nothing when no repository was given.
 */
using System.Globalization;
using DesktopMascot.Core.Persistence;

namespace DesktopMascot.Scripting.Runtime;

public sealed class ScriptScope
{
    private readonly IScriptGlobalRepository? _repository;
    private readonly Dictionary<string, ScriptValue> _values;
    /// <summary>
    /// Names declared as temporary; SaveAsync leaves these out.
    /// </summary>
    private readonly HashSet<string> _temporary;

    public ScriptScope(IScriptGlobalRepository? repository = null)
    {
        _repository = repository;
        _values = new Dictionary<string, ScriptValue>(StringComparer.Ordinal);
        _temporary = new HashSet<string>(StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, ScriptValue> Values => _values;

    public bool Contains(string name) => _values.ContainsKey(name);

    public ScriptValue Get(string name)
    {
        if (!_values.TryGetValue(name, out var value))
        {
            throw new ScriptRuntimeException($"変数 '{name}' は宣言されていません");
        }

        return value;
    }

    public void Declare(string name, ScriptValue value, bool temporary = false)
    {
        if (!_values.TryAdd(name, value))
        {
            throw new ScriptRuntimeException($"変数 '{name}' は既に宣言されています");
        }

        if (temporary)
        {
            _temporary.Add(name);
        }
    }

    public void Set(string name, ScriptValue value)
    {
        if (!_values.ContainsKey(name))
        {
            throw new ScriptRuntimeException($"変数 '{name}' は宣言されていません");
        }

        _values[name] = value;
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_repository is null)
        {
            return;
        }

        foreach (var record in await _repository.LoadAsync(cancellationToken))
        {
            // The stored number is cast back to the kind enum, matching the int cast SaveAsync
            // writes; integers parse with the invariant culture.
            var kind = (ScriptValueKind)record.ValueType;
            // Loaded values overwrite or add entries without Declare, so they are never temporary
            // and a later declaration of the same name keeps the loaded value. An unknown kind or
            // unparsable text throws.
            _values[record.Name] = kind switch
            {
                ScriptValueKind.Integer => ScriptValue.From(long.Parse(record.ValueText, CultureInfo.InvariantCulture)),
                ScriptValueKind.String => ScriptValue.From(record.ValueText),
                ScriptValueKind.Boolean => ScriptValue.From(bool.Parse(record.ValueText)),
                _ => throw new ScriptRuntimeException($"保存変数 '{record.Name}' の型が不正です"),
            };
        }
    }

    public Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (_repository is null)
        {
            return Task.CompletedTask;
        }

        // Each non-temporary value, loaded ones included, is saved as its kind number plus
        // AsString text, so that text must parse back in LoadAsync.
        var records = _values
            .Where(x => !_temporary.Contains(x.Key))
            .Select(x => new ScriptGlobalRecord(x.Key, (int)x.Value.Kind, x.Value.AsString()))
            .ToArray();
        return _repository.SaveAsync(records, cancellationToken);
    }
}
