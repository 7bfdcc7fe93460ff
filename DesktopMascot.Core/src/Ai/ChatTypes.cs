namespace DesktopMascot.Core.Ai;

using System.Text.Json;

/// <summary>Conversation message roles.</summary>
public enum MessageRole { System, User, Assistant, Tool }

/// <summary>How deeply the provider should reason.</summary>
public enum ReasoningEffort { None, Low, Medium, High, Max }

/// <summary>
/// Workload a request belongs to: the conversation itself or background work.
/// </summary>
public enum ChatWorkload { Conversation, Background }
