namespace DesktopMascot.Scripting.IO;

/// <summary>
/// The text is stored together with the encoding it was read in.
/// </summary>
public sealed record ScriptFile(string Text, ScriptEncoding Encoding);
