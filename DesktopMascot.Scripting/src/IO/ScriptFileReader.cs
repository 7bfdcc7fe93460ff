/*
 * Reads script bytes and picks the text encoding in a fixed order: a byte-order mark first, then
 * an encoding comment on the first line, then pure ASCII, then strict UTF-8, falling back to code
 * page 932 when UTF-8 decoding fails. The returned ScriptFile records which encoding was chosen.
 * WriteAsync writes UTF-8 without a BOM.
 */
using System.Text;

namespace DesktopMascot.Scripting.IO;

public sealed class ScriptFileReader
{
    private static readonly UTF8Encoding StrictUtf8;

    static ScriptFileReader()
    {
        // The second argument makes invalid bytes throw, which the code-page fallback in Decode
        // depends on; the first suppresses a BOM.
        StrictUtf8 = new(false, true);
        // The code-pages provider is registered here so that GetEncoding(932) can succeed.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public async Task<ScriptFile> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        return Decode(bytes);
    }

    public ScriptFile Decode(ReadOnlySpan<byte> bytes)
    {
        // The BOM bytes are sliced off, so they never reach the decoded text.
        if (bytes is [0xef, 0xbb, 0xbf, ..]) return new(Encoding.UTF8.GetString(bytes[3..]), ScriptEncoding.Utf8);
        if (bytes is [0xff, 0xfe, ..]) return new(Encoding.Unicode.GetString(bytes[2..]), ScriptEncoding.Utf16LittleEndian);
        if (bytes is [0xfe, 0xff, ..]) return new(Encoding.BigEndianUnicode.GetString(bytes[2..]), ScriptEncoding.Utf16BigEndian);
        if (ReadMagicComment(bytes) is { } encoding)
        {
            // A utf-8 comment uses the strict decoder, so invalid bytes then throw instead of
            // falling back to 932.
            if (encoding == ScriptEncoding.Utf8) return new(StrictUtf8.GetString(bytes), ScriptEncoding.Utf8);
            if (encoding == ScriptEncoding.Cp932) return new(Encoding.GetEncoding(932).GetString(bytes), ScriptEncoding.Cp932);
        }
        // Pure ASCII decodes the same under both candidate encodings, so UTF-8 is reported.
        if (IsAscii(bytes)) return new(Encoding.UTF8.GetString(bytes), ScriptEncoding.Utf8);
        try { return new(StrictUtf8.GetString(bytes), ScriptEncoding.Utf8); }
        catch (DecoderFallbackException) { return new(Encoding.GetEncoding(932).GetString(bytes), ScriptEncoding.Cp932); }
    }

    private static bool IsAscii(ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes) if (value > 0x7f) return false;
        return true;
    }

    public async Task WriteAsync(string path, string text, CancellationToken cancellationToken = default)
        => await File.WriteAllTextAsync(path, text, new UTF8Encoding(false), cancellationToken);

    private static ScriptEncoding? ReadMagicComment(ReadOnlySpan<byte> bytes)
    {
        var end = bytes.IndexOfAny((byte)'\r', (byte)'\n');
        // The first line up to CR or LF, or the first 128 bytes when no break exists; "## Coding:
        // UTF-8" lowercases to "## coding: utf-8".
        var first = Encoding.ASCII.GetString(bytes[..(end < 0 ? Math.Min(bytes.Length, 128) : end)]).ToLowerInvariant();
        // The line must start with "##" and contain "coding:" somewhere; an unrecognized name
        // returns null and detection continues.
        if (!first.StartsWith("##") || !first.Contains("coding:")) return null;
        if (first.Contains("utf-8") || first.Contains("utf8")) return ScriptEncoding.Utf8;
        if (first.Contains("cp932") || first.Contains("shift-jis") || first.Contains("shift_jis")) return ScriptEncoding.Cp932;
        return null;
    }
}
