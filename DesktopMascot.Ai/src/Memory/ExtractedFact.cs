namespace DesktopMascot.Ai.Memory;

/// <summary>
/// A single memory-worthy fact taken from a conversation turn.
/// No source-kind field on purpose — source-kind is a property of WHERE
/// the fact was learned, not what it says. Callers wrap the fact with
/// the appropriate kind at write time.
/// </summary>
/// <param name="Kind">The memory kind this fact belongs to.</param>
/// <param name="Content">A short statement describing the fact in third person; should stand alone.</param>
/// <param name="Importance">The weight for this memory.</param>
/// <param name="Confidence">The certainty about the fact.</param>
public sealed record ExtractedFact(
    string Kind,
    string Content,
    int Importance,
    double Confidence);
