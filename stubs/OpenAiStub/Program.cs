// Stand-in for the OpenAI service, which these machines cannot reach. It answers the calls the
// OpenAI .NET client makes for DesktopMascot (models, chat completions plain and streamed, tool
// calls, JSON-schema replies and embeddings), every answer computed from the request.
// Start: OPENAI_STUB_API_KEY=sk-local dotnet run --project stubs/OpenAiStub -- --urls http://127.0.0.1:5199
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OpenAiStub;

public static class StubServer
{
    private static readonly string[] Models = ["gpt-5.6-sol", "text-embedding-3-small"];
    /// <summary>
    /// Vectors here always have 256 entries and any requested dimensions value is ignored, whereas
    /// text-embedding-3-small returns 1536 by default.
    /// </summary>
    private const int EmbeddingDimension = 256;

    public static async Task Main(string[] args)
    {
        var key = Environment.GetEnvironmentVariable("OPENAI_STUB_API_KEY")
            ?? throw new InvalidOperationException("OPENAI_STUB_API_KEY を設定してください");
        await Build(args, key).RunAsync();
    }

    public static WebApplication Build(string[] args, string apiKey)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + apiKey)
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new JsonObject
                {
                    ["error"] = new JsonObject
                    {
                        ["message"] = "Incorrect API key provided.",
                        ["type"] = "invalid_request_error",
                        ["param"] = null,
                        ["code"] = "invalid_api_key",
                    },
                });
                return;
            }
            await next();
        });
        app.MapGet("/v1/models", () => new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray([.. Models.Select(x => new JsonObject { ["id"] = x, ["object"] = "model", ["created"] = 0, ["owned_by"] = "stub" })]),
        });
        app.MapPost("/v1/chat/completions", ChatAsync);
        app.MapPost("/v1/embeddings", async (HttpRequest request) => Embeddings((await JsonNode.ParseAsync(request.Body))!));
        return app;
    }

    private static async Task ChatAsync(HttpContext context)
    {
        var body = (await JsonNode.ParseAsync(context.Request.Body))!;
        var model = (string?)body["model"] ?? Models[0];
        var messages = body["messages"]!.AsArray();
        var last = messages[^1]!;
        var lastText = Text(last);
        // Token counts here are character counts of the message texts, not tokenizer output as the
        // service reports.
        var promptTokens = messages.Sum(x => Text(x!).Length);
        string? content = null;
        (string Name, string Arguments)? call = null;

        // No model runs: a JSON schema is filled from the last message, trailing tool results are
        // echoed back, a tool is called when its name appears in the user's text, and otherwise
        // the text is quoted back in a fixed phrase.
        if (body["response_format"]?["json_schema"]?["schema"] is { } schema)
            content = Fill(schema, lastText).ToJsonString();
        else if ((string?)last["role"] == "tool")
            content = "結果: " + string.Join("、", messages.Reverse().TakeWhile(x => (string?)x!["role"] == "tool").Reverse().Select(x => Text(x!)));
        else if ((string?)last["role"] == "user" && body["tools"]?.AsArray()
                     .Select(x => x!["function"]!)
                     .FirstOrDefault(x => lastText.Contains((string)x["name"]!, StringComparison.Ordinal)) is { } tool)
            call = ((string)tool["name"]!, Fill(tool["parameters"] ?? new JsonObject(), lastText).ToJsonString());
        else
            content = $"「{lastText}」ですね。わかりました。";

        var completionTokens = (content ?? call!.Value.Arguments).Length;
        var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
        var finish = call is null ? "stop" : "tool_calls";
        // Ids come from a hash of the text, so identical requests get identical ids, unlike the
        // service's unique ids.
        var id = "chatcmpl-" + Hash(lastText);
        var callId = "call_" + Hash(lastText + model);

        if ((bool?)body["stream"] != true)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = content, ["refusal"] = null };
            if (call is { } c)
                message["tool_calls"] = new JsonArray(new JsonObject { ["id"] = callId, ["type"] = "function", ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments } });
            await context.Response.WriteAsJsonAsync(Completion(id, "chat.completion", model, new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }, usage));
            return;
        }

        context.Response.ContentType = "text/event-stream";
        async Task SendAsync(JsonObject delta, string? finishReason = null, JsonObject? chunkUsage = null)
        {
            var chunk = Completion(id, "chat.completion.chunk", model, new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason }, chunkUsage);
            await context.Response.WriteAsync("data: " + chunk.ToJsonString() + "\n\n");
            await context.Response.Body.FlushAsync();
        }
        await SendAsync(new JsonObject { ["role"] = "assistant" });
        if (call is { } streamed)
        {
            await SendAsync(ToolDelta(new JsonObject { ["index"] = 0, ["id"] = callId, ["type"] = "function", ["function"] = new JsonObject { ["name"] = streamed.Name, ["arguments"] = "" } }));
            foreach (var fragment in streamed.Arguments.Chunk(8))
                await SendAsync(ToolDelta(new JsonObject { ["index"] = 0, ["function"] = new JsonObject { ["arguments"] = new string(fragment) } }));
        }
        else
        {
            foreach (var fragment in content!.Chunk(4))
                await SendAsync(new JsonObject { ["content"] = new string(fragment) });
        }
        // Usage rides on the final choice chunk even without stream_options; the service sends it
        // only when include_usage is set, in a separate chunk with empty choices.
        await SendAsync(new JsonObject(), finish, usage);
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    private static JsonObject ToolDelta(JsonObject call) => new() { ["tool_calls"] = new JsonArray(call) };

    private static JsonObject Completion(string id, string type, string model, JsonObject choice, JsonObject? usage) => new()
    {
        ["id"] = id,
        ["object"] = type,
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        ["model"] = model,
        ["choices"] = new JsonArray(choice),
        ["usage"] = usage,
    };

    /// <summary>A message's text, whether its content is a string or a list of text parts.</summary>
    private static string Text(JsonNode message) => message["content"] switch
    {
        JsonValue value => (string?)value ?? "",
        JsonArray parts => string.Concat(parts.Select(x => (string?)x?["text"])),
        _ => "",
    };

    /// <summary>
    /// JSON that satisfies the schema, filled from the text: strings take the text, an array has
    /// one item per sentence, an enum takes the first value that occurs in the text, else its
    /// first, and numbers take the text's length within the schema's bounds.
    /// </summary>
    private static JsonNode Fill(JsonNode schema, string text)
    {
        if (schema["enum"] is JsonArray values)
            return (values.FirstOrDefault(x => text.Contains(x!.ToString(), StringComparison.OrdinalIgnoreCase)) ?? values[0])!.DeepClone();
        switch ((string?)schema["type"])
        {
            case "object":
                var result = new JsonObject();
                foreach (var property in schema["properties"]?.AsObject() ?? [])
                    result[property.Key] = Fill(property.Value!, text);
                return result;
            case "array":
                var sentences = text.Split(['。', '！', '？', '.', '!', '?', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                return new JsonArray([.. (sentences.Length == 0 ? [text] : sentences).Select(x => Fill(schema["items"] ?? new JsonObject(), x))]);
            case "integer":
            case "number":
                var number = Math.Clamp(text.Length, (double?)schema["minimum"] ?? 0, (double?)schema["maximum"] ?? double.MaxValue);
                return (string?)schema["type"] == "integer" ? JsonValue.Create((long)number) : JsonValue.Create(number);
            case "boolean":
                return JsonValue.Create(text.Length > 0);
            default:
                return JsonValue.Create(text);
        }
    }

    /// <summary>
    /// One vector per input: the text's character bigrams hashed into a fixed number of dimensions
    /// and normalised, so texts sharing bigrams score close.
    /// </summary>
    private static JsonObject Embeddings(JsonNode body)
    {
        var inputs = body["input"] is JsonArray array ? array.Select(x => (string)x!).ToArray() : [(string)body["input"]!];
        var base64 = (string?)body["encoding_format"] == "base64";
        var data = new JsonArray();
        for (var index = 0; index < inputs.Length; index++)
        {
            var vector = new float[EmbeddingDimension];
            var text = inputs[index];
            for (var i = 0; i < Math.Max(1, text.Length - 1); i++)
                vector[BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(text.Substring(i, Math.Min(2, text.Length - i))))) % EmbeddingDimension] += 1;
            var norm = MathF.Sqrt(vector.Sum(x => x * x));
            if (norm > 0) for (var i = 0; i < vector.Length; i++) vector[i] /= norm;
            data.Add(new JsonObject
            {
                ["object"] = "embedding",
                ["index"] = index,
                ["embedding"] = base64 ? Convert.ToBase64String(System.Runtime.InteropServices.MemoryMarshal.AsBytes(vector.AsSpan())) : new JsonArray([.. vector.Select(x => (JsonNode)x)]),
            });
        }
        var tokens = inputs.Sum(x => x.Length);
        return new JsonObject { ["object"] = "list", ["data"] = data, ["model"] = (string?)body["model"], ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens } };
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24].ToLowerInvariant();
}
