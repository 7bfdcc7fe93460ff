/*
 * Builds the mascot's system prompt text from a PromptContext and packages it with chat history
 * into a ChatRequest. BuildSystemPrompt writes an identity line, the trimmed persona and fixed
 * reply rules. It then adds four bulleted sections (tools, pinned facts, recalled facts, session
 * summaries) and ends with the current time and machine name. BuildRequest calls BuildSystemPrompt
 * and passes context.Tools both into the prompt text and into the request's tool list.
 * PromptContext's list members default to empty, so an unset section still appears, showing the
 * placeholder line.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using DesktopMascot.Core.Ai;

namespace DesktopMascot.Ai.Prompting;

/// <summary>
/// システムプロンプトを組み立てる。
/// </summary>
public sealed class PromptBuilder
{
    public string BuildSystemPrompt(PromptContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var text = new StringBuilder();
        text.AppendLine($"あなたは「{context.CharacterDisplayName}」という名前のデスクトップマスコットです。");
        // The persona is trimmed so that leading or trailing whitespace adds no stray blank lines
        // before the rules block.
        text.AppendLine(context.Persona.Trim());
        text.AppendLine();
        text.AppendLine("# 応答のルール");
        text.AppendLine("- ユーザのデスクトップに常駐する小さな吹き出しに表示されます。1〜3文程度で簡潔に答えてください。");
        text.AppendLine("- 詳しい説明を求められた場合のみ長く答えます。");
        text.AppendLine("- 箇条書きや見出しは吹き出しでは読みにくいため、通常の文章で答えてください。");
        text.AppendLine("- 応答の感情に合わせて set_expression ツールで表情を変えてください。");

        // Each tool is rendered as "Name: Description". The section order here is fixed and is the
        // order the model reads.
        AppendSection(text, "あなたが使えるツール", context.Tools.Select(x => $"{x.Name}: {x.Description}"));
        AppendSection(text, "ユーザについて覚えていること", context.PinnedFacts);
        AppendSection(text, "今の話題に関連する記憶", context.RecalledFacts);
        AppendSection(text, "前回までの会話の要約", context.SessionSummaries);

        text.AppendLine();
        text.AppendLine("# 現在の状況");
        // The ja-JP culture is passed explicitly so the day-of-week abbreviation inside the
        // parentheses comes out in Japanese regardless of the machine's current culture.
        text.AppendLine($"現在日時: {context.Now.ToString("yyyy年M月d日(ddd) HH:mm", CultureInfo.GetCultureInfo("ja-JP"))}");
        // Append rather than AppendLine, so the finished prompt ends without a trailing newline.
        text.Append($"PC名: {context.MachineName}");

        return text.ToString();
    }

    public ChatRequest BuildRequest(
        string modelId,
        PromptContext context,
        IReadOnlyList<ChatMessage> history,
        int maxOutputTokens = 4096,
        ReasoningEffort effort = ReasoningEffort.Medium)
    {
        return new ChatRequest
        {
            ModelId = modelId,
            SystemPrompt = BuildSystemPrompt(context),
            Messages = history,
            Tools = context.Tools,
            MaxOutputTokens = maxOutputTokens,
            Effort = effort
        };
    }

    private static void AppendSection(StringBuilder text, string heading, IEnumerable<string> values)
    {
        text.AppendLine();
        text.AppendLine($"# {heading}");
        // Blank and whitespace-only entries are dropped before the emptiness check. A list
        // containing only blanks therefore prints the placeholder instead of empty bullets.
        var items = values.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (items.Length == 0)
        {
            text.AppendLine("（なし）");
            return;
        }

        foreach (var item in items)
            text.AppendLine($"- {item.Trim()}");
    }
}

/// <summary>
/// システムプロンプトへ差し込む情報。
/// </summary>
public sealed record PromptContext
{
    public required string CharacterDisplayName { get; init; }
    public required string Persona { get; init; }
    public IReadOnlyList<ToolDefinition> Tools { get; init; } = [];
    public IReadOnlyList<string> PinnedFacts { get; init; } = [];
    public IReadOnlyList<string> RecalledFacts { get; init; } = [];
    public IReadOnlyList<string> SessionSummaries { get; init; } = [];
    public required DateTimeOffset Now { get; init; }
    /// <summary>
    /// Defaults to the host's name, read when the context is created unless an initializer
    /// overrides it.
    /// </summary>
    public string MachineName { get; init; } = Environment.MachineName;
}
