/*
 * Pairs a script's decoded text with the encoding it was read in.
 */
namespace DesktopMascot.Scripting.IO;

public sealed record ScriptFile(string Text, ScriptEncoding Encoding);

public enum ScriptEncoding { Utf8, Utf16LittleEndian, Utf16BigEndian, Cp932 }
