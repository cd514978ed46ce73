/*
 * Serves MCP over stdio: RunAsync reads each non-blank line, HandleAsync parses it as JSON-RPC and
 * dispatches on its method, and the reply object is written back as one compact line. tools/call
 * goes through CallToolAsync, which verifies the stored lease on each call before RunToolAsync
 * reaches the protected skill store, the storyboard validators or the screenplay runner. Protocol
 * problems become JSON-RPC error replies, while tool exceptions come back as normal results with
 * isError set, so a malformed request or a failing tool is answered rather than ending the loop.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Galretor.AiComicDrama;

/// <summary>
/// MCP over stdio: one JSON-RPC 2.0 message per line on stdin, one reply per line on stdout.
/// Every tool but license_status passes the licence check before anything behind it runs.
/// </summary>
internal sealed class McpServer
{
    /// <summary>
    /// Shared by the blocking and advisory storyboard tools; SchemaType derives each argument's
    /// JSON type from its name.
    /// </summary>
    private static readonly string[] ValidationArguments =
    {
        "plan", "prompt", "reference_image_count", "reference_audio_count", "duration_seconds", "combat_intensity",
        "contact_sheet_generation_count", "contact_sheet_revision_count", "contact_sheet_qc_status",
        "contact_sheet_unlimited_revision_authorized", "contact_sheet_revision_authorization_evidence",
        "contact_sheet_acceptance_evidence", "contact_sheet_width_px", "contact_sheet_height_px",
        "storyboard_video_ratio", "selected_style_id"
    };

    /// <summary>
    /// tools/list advertises these; license_status has no arguments and is the one tool that skips
    /// the licence check.
    /// </summary>
    private static readonly (string Name, string Description, string[] Arguments)[] Tools =
    {
        ("license_status", "查看本机授权状态。", []),
        ("get_skill_topic", "读取受保护的 Skill 主题。", ["topic"]),
        ("validate_storyboard", "校验分镜提示词格式（阻断式）。", ValidationArguments),
        ("review_storyboard", "检查分镜提示词内容（建议式）。", ValidationArguments),
        ("screenplay_collaboration", "运行本地剧本共创引擎。", ["action", "projectRoot", "payload_json"])
    };

    private readonly AuthorizationService service;
    private readonly ProtectedSkillStore store;
    /// <summary>
    /// Built over the same store, so screenplay runs read the same protected topics.
    /// </summary>
    private readonly ScreenplayCollaborationRunner runner;

    public McpServer(AuthorizationService service, ProtectedSkillStore store)
    {
        this.service = service;
        this.store = store;
        runner = new ScreenplayCollaborationRunner(store);
    }

    internal async Task RunAsync()
    {
        // No byte order mark is expected on input.
        using var input = new StreamReader(Console.OpenStandardInput(), new System.Text.UTF8Encoding(false));
        // The loop ends when stdin closes and ReadLineAsync returns null.
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var reply = await HandleAsync(line);
            // A null reply means a notification, so nothing is written; ToJsonString is
            // unindented, keeping one message per line.
            if (reply is not null) Console.Out.WriteLine(reply.ToJsonString());
        }
    }

    private async Task<JsonObject?> HandleAsync(string line)
    {
        // Declared outside the try so an error reply can echo the id; a line that fails before the
        // id is read is answered with a null id.
        JsonNode? id = null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var message = document.RootElement;
            // A message without an id is a notification and gets no reply.
            if (!message.TryGetProperty("id", out var idElement)) return null;
            // The id is copied out as a JsonNode because the JsonDocument is disposed when this
            // block exits, and its raw text keeps a numeric or string id unchanged.
            id = JsonNode.Parse(idElement.GetRawText());
            // A missing params gives an Undefined element; calling TryGetProperty or GetProperty
            // on it throws InvalidOperationException, answered as Invalid request, which is why
            // initialize checks ValueKind first.
            var parameters = message.TryGetProperty("params", out var value) ? value : default;
            JsonNode? result = message.GetProperty("method").GetString() switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty("protocolVersion", out var version) ? version.GetString() : "2025-06-18",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "alvivik", ["version"] = GeneratedSecurity.ClientVersion }
                },
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = new JsonArray(Tools.Select(tool => (JsonNode)new JsonObject
                {
                    // Only property types are published; no argument is marked as required.
                    ["name"] = tool.Name, ["description"] = tool.Description,
                    ["inputSchema"] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject(tool.Arguments.Select(argument =>
                        KeyValuePair.Create(argument, (JsonNode?)new JsonObject { ["type"] = SchemaType(argument) }))) }
                }).ToArray()) },
                "tools/call" => await CallToolAsync(parameters.GetProperty("name").GetString() ?? "",
                    parameters.TryGetProperty("arguments", out var arguments) ? arguments : default),
                _ => null
            };
            // Only an unknown method yields null here, because every known branch builds an
            // object.
            return result is null
                ? Reply(id, "error", new JsonObject { ["code"] = -32601, ["message"] = "Method not found" })
                : Reply(id, "result", result);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Covers unparsable JSON, a missing method, and a value of the wrong JSON kind.
            return Reply(id, "error", new JsonObject { ["code"] = -32600, ["message"] = "Invalid request" });
        }
    }

    private static JsonObject Reply(JsonNode? id, string kind, JsonNode body) => new() { ["jsonrpc"] = "2.0", ["id"] = id, [kind] = body };

    /// <summary>
    /// Checked in order, so "duration_seconds" is a number, "reference_image_count" and
    /// "contact_sheet_width_px" are integers, the unlimited-revision flag is a boolean, and
    /// anything else such as "topic" is a string.
    /// </summary>
    private static string SchemaType(string argument) =>
        argument is "duration_seconds" ? "number"
        : argument.EndsWith("_count", StringComparison.Ordinal) || argument.EndsWith("_px", StringComparison.Ordinal) ? "integer"
        : argument is "contact_sheet_unlimited_revision_authorized" ? "boolean" : "string";

    private async Task<JsonObject> CallToolAsync(string name, JsonElement arguments)
    {
        if (name == "license_status") return ToolText(await service.GetStatusJsonAsync(), false);
        // Checked on every call, so a lease that expires mid-session blocks the next tool call.
        var activation = await service.VerifyCurrentAsync();
        // A licence failure is sent as a tool error result, not as a JSON-RPC error.
        if (!activation.Success) return ToolText(activation.Message, true);
        return await RunToolAsync(name, arguments);
    }

    /// <summary>
    /// The protected tools, reached only after the licence check in CallToolAsync.
    /// </summary>
    internal async Task<JsonObject> RunToolAsync(string name, JsonElement arguments)
    {
        // Any exception becomes the tool's error text, such as the KeyNotFoundException that
        // store.Get throws for an unknown topic.
        try
        {
            switch (name)
            {
                case "get_skill_topic":
                    return ToolText(store.Get(MotherImagePolicy.Text(arguments, "topic")), false);
                case "validate_storyboard":
                    // Both storyboard tools run the same validation and differ only in how the
                    // outcome is rendered.
                    return ToolText(ValidateStoryboard(arguments).ToText(), false);
                case "review_storyboard":
                    return ToolText(ValidateStoryboard(arguments).ToAdvisoryText(), false);
                case "screenplay_collaboration":
                    var (executed, transcript) = await runner.ExecuteAsync(arguments);
                    // isError is set when the runner reports that it did not execute.
                    return ToolText(transcript, !executed);
                default:
                    return ToolText("未知工具：" + name, true);
            }
        }
        catch (Exception ex)
        {
            return ToolText(ex.Message, true);
        }
    }

    private ValidationOutcome ValidateStoryboard(JsonElement arguments)
    {
        // The routing rules come from a protected topic, so a missing topic surfaces as a tool
        // error.
        using var routingDocument = JsonDocument.Parse(store.Get("storyboard_routing"));
        var routing = routingDocument.RootElement;
        string plan = MotherImagePolicy.Text(arguments, "plan"), prompt = MotherImagePolicy.Text(arguments, "prompt");
        var motherImage = MotherImagePolicy.Validate(arguments, plan, routing);
        // An absent or non-numeric duration is passed as NaN.
        var structural = StoryboardValidator.Validate(plan, prompt, MotherImagePolicy.Int(arguments, "reference_image_count"), MotherImagePolicy.Int(arguments, "reference_audio_count"),
            arguments.TryGetProperty("duration_seconds", out var duration) && duration.ValueKind == JsonValueKind.Number ? duration.GetDouble() : double.NaN,
            MotherImagePolicy.Text(arguments, "combat_intensity"), MotherImagePolicy.Int(arguments, "contact_sheet_width_px"), MotherImagePolicy.Int(arguments, "contact_sheet_height_px"),
            MotherImagePolicy.Text(arguments, "storyboard_video_ratio"), motherImage.AcceptDimensionDefects, routing);
        // Errors from the mother-image, structural and style checks are combined, and the outcome
        // is valid only when none remain; warnings come only from the mother-image policy.
        var errors = motherImage.Errors.Concat(structural.Errors)
            .Concat(StoryboardStylePolicy.Validate(MotherImagePolicy.Text(arguments, "selected_style_id"), prompt, store.Get("storyboard_styles"))).ToList();
        return new ValidationOutcome(errors.Count == 0, errors, motherImage.Warnings);
    }

    private static JsonObject ToolText(string text, bool isError) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }), ["isError"] = isError
    };
}
