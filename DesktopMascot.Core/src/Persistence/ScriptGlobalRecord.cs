/*
 * An immutable named value stored as text with an integer type code.
 */
namespace DesktopMascot.Core.Persistence;

public sealed record ScriptGlobalRecord(
    string Name,
    int ValueType,
    string ValueText);
