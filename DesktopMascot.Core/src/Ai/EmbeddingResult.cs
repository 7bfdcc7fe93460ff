namespace DesktopMascot.Core.Ai;


/// <summary>Result of an embedding call.</summary>
public sealed record EmbeddingResult(float[] Vector, int InputTokens);
