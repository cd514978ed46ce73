/*
 * Exercises the client's stdio MCP server in two ways. First, as a child process fed
 * newline-separated JSON-RPC messages: each request must get one reply line in order, the
 * notification none, license_status must answer while the other tools refuse without a lease, and
 * an unserved method must get a JSON-RPC error. Second, in-process through RunToolAsync on an
 * McpServer built with a new AuthorizationService and ProtectedSkillStore, comparing the isError
 * flag and the first text content of each tool result.
 */
using Galretor.AiComicDrama;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Galretor.Tests;

public class McpTests
{
    /// <summary>
    /// Builds one tools/call request line; arguments is spliced in as raw JSON text, so callers
    /// must pass a valid JSON object literal.
    /// </summary>
    private static string Call(int id, string tool, string arguments) =>
        $"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"method\":\"tools/call\",\"params\":{{\"name\":\"{tool}\",\"arguments\":{arguments}}}}}\n";

    [Fact]
    public void McpSessionAnswersAndGatesTheProtectedTools()
    {
        var session = Programs.Run(Programs.ClientAssembly, ["--mcp"],
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{}}}\n" +
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}\n" +
            Call(3, "license_status", "{}") +
            Call(4, "validate_storyboard", "{\"plan\":\"standard_text\",\"prompt\":\"x\"}") +
            Call(5, "get_skill_topic", "{\"topic\":\"storyboard_routing\"}") +
            Call(6, "screenplay_collaboration", "{\"action\":\"status\"}") +
            "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"resources/list\"}\n");
        // Seven requests carry ids 1 to 7, while the initialized notification has no id and gets
        // no reply, so exactly seven lines come back.
        Assert.Equal(0, session.Code);
        var replies = session.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        Assert.Equal([1, 2, 3, 4, 5, 6, 7], replies.Select(reply => reply.GetProperty("id").GetInt32()));
        Assert.Equal("3.3.02", replies[0].GetProperty("result").GetProperty("serverInfo").GetProperty("version").GetString());
        // Assert.Equal compares the whole sequence, so the server must list the tools in exactly
        // this order.
        Assert.Equal(["license_status", "get_skill_topic", "validate_storyboard", "review_storyboard", "screenplay_collaboration"],
            replies[1].GetProperty("result").GetProperty("tools").EnumerateArray().Select(tool => tool.GetProperty("name").GetString()));
        var status = replies[2].GetProperty("result");
        Assert.False(status.GetProperty("isError").GetBoolean());
        // license_status returns its status JSON as a text string, so the text is parsed a second
        // time to read authorized.
        Assert.False(JsonDocument.Parse(status.GetProperty("content")[0].GetProperty("text").GetString()!).RootElement.GetProperty("authorized").GetBoolean());
        // replies[3..6] holds the replies with ids 4, 5 and 6, the three tools that refuse without
        // a lease.
        foreach (var refused in replies[3..6])
        {
            Assert.True(refused.GetProperty("result").GetProperty("isError").GetBoolean());
            Assert.Contains("尚未激活", refused.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());
        }
        // resources/list is not served, so its reply is the JSON-RPC method-not-found error -32601
        // instead of a result.
        Assert.Equal(-32601, replies[6].GetProperty("error").GetProperty("code").GetInt32());
    }

    // Behind the licence gate: the handlers as the server joins them to the store and the runner.
    private static (bool IsError, string Text) Tool(string name, object arguments)
    {
        // .Result blocks on the task; each call builds a new server, so no state carries from one
        // tool call to the next.
        var result = new McpServer(new AuthorizationService(), new ProtectedSkillStore()).RunToolAsync(name, JsonSerializer.SerializeToElement(arguments)).Result;
        return (result["isError"]!.GetValue<bool>(), result["content"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public void ValidationToolsAnswerWithTheOutcomeText()
    {
        Assert.Equal((false, "FORMAT_VALIDATION_PASS"), Tool("validate_storyboard", new
        {
            plan = "standard_text", prompt = Prompts.StandardText, reference_image_count = 1, reference_audio_count = 0, duration_seconds = 4, selected_style_id = "A01"
        }));
        var contactSheet = new
        {
            plan = "one_image_contact_sheet", prompt = Prompts.OneImage.Replace("0-1秒", "0-2秒"), reference_image_count = 1, reference_audio_count = 0, duration_seconds = 4,
            selected_style_id = "A01", contact_sheet_generation_count = 4, contact_sheet_revision_count = 3, contact_sheet_qc_status = "limit_reached",
            contact_sheet_unlimited_revision_authorized = false, contact_sheet_width_px = 1080, contact_sheet_height_px = 1920, storyboard_video_ratio = "9:16"
        };
        var (isError, text) = Tool("validate_storyboard", contactSheet);
        Assert.False(isError);
        // Changing 0-1秒 to 0-2秒 breaks continuity with the following 1-2秒 interval, yet isError
        // stays false: a failed validation comes back as a normal text answer.
        Assert.StartsWith("FORMAT_VALIDATION_FAIL\n- 第 1 与第 2 个时间区间不连续", text);
        // 4 generations with 3 revisions and limit_reached add the mother-image warning at the end
        // of that same text.
        Assert.EndsWith("MOTHER_IMAGE_WARNING\n- 母图已完成3次修改，交付实际第4版；图片仍有缺陷，格式通过不代表图片通过。", text);
        Assert.StartsWith("CONTENT_REVIEW_ADVISORY\n交付允许：是", Tool("review_storyboard", contactSheet).Text);
    }

    [Fact]
    public void SkillTopicToolReadsTheStore()
    {
        // The tool returns the stored topic file from protected/ exactly as it is on disk.
        Assert.Equal((false, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "protected", "storyboard_styles"))), Tool("get_skill_topic", new { topic = "storyboard_styles" }));
        // A topic containing path segments is answered as an unknown topic, with isError set.
        Assert.Equal((true, "未知的 Skill 主题：../AlviVik.dll"), Tool("get_skill_topic", new { topic = "../AlviVik.dll" }));
    }

    [Theory]
    [InlineData("publish", "", "", "UNKNOWN_ACTION")]
    [InlineData("draft", "", "", "INVALID_PROJECT")]
    [InlineData("draft", "/tmp/project", "{\"apiKey\":\"k\"}", "INVALID_INPUT")]
    public void ScreenplayToolRefusesBadRequests(string action, string projectRoot, string payload, string code)
    {
        // Each row fails a different check: an unknown action, an empty projectRoot, and a
        // payload_json holding an apiKey field; the text is just the code.
        Assert.Equal((true, code), Tool("screenplay_collaboration", new { action, projectRoot, payload_json = payload }));
    }

    [Fact]
    public void ScreenplayEngineRunsBehindTheNodeGuard()
    {
        var (isError, text) = Tool("screenplay_collaboration", new { action = "status" });
        Assert.True(isError);
        // The screenplay tool's text is a JSON object whose code is AUTHORIZATION_REQUIRED, even
        // when it is called through RunToolAsync directly.
        Assert.Equal("AUTHORIZATION_REQUIRED", JsonNode.Parse(text)!["code"]!.GetValue<string>());
    }
}
