/*
 * Runs one collaboration action by launching a node.exe found in the application directory and
 * handing it a JSON request over standard input. ExecuteAsync checks the action against a fixed
 * list and builds the request from the caller's payload, the action, the project root and text
 * resources read from the protected store. It sends that request together with a script taken from
 * the store. The inline bootstrap evaluates that script and calls its cli export, and stdout comes
 * back as the transcript when it is JSON with a boolean ok field. Exceptions become false plus a
 * short code.
 */
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Galretor.AiComicDrama;

/// <summary>
/// 为上游本地工作流提供受控执行的本地共创引擎入口。
/// </summary>
internal sealed class ScreenplayCollaborationRunner
{
    /// <summary>
    /// The bootstrap reads all of stdin, builds the script with new Function around a module object
    /// and calls its exported cli. If cli rejects, it prints a fixed failure JSON, so the runner
    /// can still parse the output.
    /// </summary>
    private const string Bootstrap =
        "const fs=require('node:fs');const input=JSON.parse(fs.readFileSync(0,'utf8'));" +
        "const executorModule={exports:{}};" +
        "new Function('require','module','exports','__dirname','process','Buffer','TextDecoder','fetch','AbortSignal',input.script)" +
        "(require,executorModule,executorModule.exports,process.cwd(),process,Buffer,TextDecoder,fetch,AbortSignal);" +
        "executorModule.exports.cli(input.envelope,input.script).catch(()=>{console.log('{\"ok\":false,\"code\":\"EXECUTION_FAILED\"}');process.exitCode=1;});";

    private readonly ProtectedSkillStore _store;

    public ScreenplayCollaborationRunner(ProtectedSkillStore store)
    {
        _store = store;
    }

    internal async Task<(bool Executed, string Transcript)> ExecuteAsync(JsonElement arguments)
    {
        try
        {
            // Input must be an object with a string action; anything else is INVALID_INPUT.
            if (arguments.ValueKind != JsonValueKind.Object || !arguments.TryGetProperty("action", out var actionElement) ||
                actionElement.ValueKind != JsonValueKind.String)
                return (false, "INVALID_INPUT");
            var action = actionElement.GetString()!;
            if (!Actions.Contains(action)) return (false, "UNKNOWN_ACTION");
            var project = ReadString(arguments, "projectRoot");
            // Only setup, status and models may run without a non-blank project root.
            if (action is not ("setup" or "status" or "models") && string.IsNullOrWhiteSpace(project))
                return (false, "INVALID_PROJECT");
            var payload = ReadString(arguments, "payload_json");
            // Payload is capped at 16777216 characters (16 × 1024 × 1024).
            if (payload.Length > 16777216) return (false, "INVALID_INPUT");
            // A blank payload becomes {}. An array, number or literal null gives no JsonObject and
            // is refused. Malformed JSON throws, and the outer catch reports EXECUTION_FAILED.
            var request = JsonNode.Parse(string.IsNullOrWhiteSpace(payload) ? "{}" : payload) as JsonObject;
            // The runner sets action, projectRoot and resources itself below, so a payload already
            // holding them is refused rather than merged. Payloads holding the two key fields are
            // refused too.
            if (request is null || request.ContainsKey("action") || request.ContainsKey("projectRoot") ||
                request.ContainsKey("resources") ||
                request.ContainsKey("apiKey") || request.ContainsKey("DEEPSEEK_API_KEY"))
                return (false, "INVALID_INPUT");
            request["action"] = action;
            if (!string.IsNullOrWhiteSpace(project)) request["projectRoot"] = project;
            // Add throws on a repeated key, ending as EXECUTION_FAILED. The shared names contain
            // no slash, so they cannot clash with the workshop_hongguo/ .md topics.
            var resources = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var key in SharedTopics) resources.Add(key, _store.Get(key));
            foreach (var key in _store.Topics.Where(value =>
                         value.StartsWith("workshop_hongguo/", StringComparison.Ordinal) && value.EndsWith(".md", StringComparison.Ordinal)))
                resources.Add(key, _store.Get(key));
            request["resources"] = JsonSerializer.SerializeToNode(resources);
            var nodePath = Path.Combine(AppContext.BaseDirectory, "node.exe");
            if (!File.Exists(nodePath)) return (false, "RUNTIME_UNAVAILABLE");
            // The script text is the store's screenplay_collab_runtime entry followed by
            // LicensedExecutionGuard.Source.
            var input = JsonSerializer.Serialize(new ExecutionRequest<string, JsonObject>(_store.Get("screenplay_collab_runtime") + LicensedExecutionGuard.Source, request));
            var startInfo = new ProcessStartInfo(nodePath)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, CreateNoWindow = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            // Only the short bootstrap goes on the command line; the script and request travel
            // through stdin.
            startInfo.ArgumentList.Add("-e");
            startInfo.ArgumentList.Add(Bootstrap);
            startInfo.Environment["GALRETOR_EMBEDDED"] = "1";
            // A null process path throws here, and the outer catch turns it into EXECUTION_FAILED.
            startInfo.Environment["GALRETOR_AUTH_HOST"] = Environment.ProcessPath ?? throw new InvalidOperationException("Runtime host unavailable.");
            startInfo.Environment["GALRETOR_AUTH_CLIENT"] = typeof(ScreenplayCollaborationRunner).Assembly.Location;
            using var process = new Process { StartInfo = startInfo };
            if (!process.Start()) return (false, "RUNTIME_UNAVAILABLE");
            try
            {
                // Both output reads start before input is written, so a child filling a pipe
                // cannot stall while the runner is still writing.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                await process.StandardInput.WriteAsync(input);
                // Closing stdin ends the bootstrap's readFileSync(0).
                process.StandardInput.Close();
                await process.WaitForExitAsync();
                var stdout = (await stdoutTask).Trim();
                await stderrTask;
                // Output is capped at 8388608 characters (8 × 1024 × 1024).
                if (stdout.Length > 8388608) return (false, "EXECUTION_FAILED");
                using var document = JsonDocument.Parse(stdout);
                // ok must be a JSON boolean; a string "true" or a missing field gives
                // EXECUTION_FAILED. Non-JSON output throws into the catch below.
                return document.RootElement.TryGetProperty("ok", out var ok) &&
                       ok.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? (ok.GetBoolean(), stdout)
                    : (false, "EXECUTION_FAILED");
            }
            catch
            {
                // Kills the whole process tree if the child is still running.
                if (!process.HasExited) process.Kill(true); return (false, "EXECUTION_FAILED");
            }
        }
        catch
        {
            return (false, "EXECUTION_FAILED");
        }
    }

    /// <summary>
    /// A missing or non-string property yields "".
    /// </summary>
    private static string ReadString(JsonElement arguments, string property) =>
        arguments.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    internal static readonly string[] SupportedActions =
    {
        "setup", "status", "models", "task-status", "resume-task", "init", "inspect", "record-plan", "confirm-plan",
        "import-draft", "draft", "continue-draft", "record-review", "confirm-review-report", "revise", "confirm-review", "confirm-next-round", "handoff",
        "finalize-screenplay"
    };
    /// <summary>
    /// Ordinal comparison makes action matching case-sensitive, so "Setup" is UNKNOWN_ACTION.
    /// </summary>
    private static readonly HashSet<string> Actions = new(SupportedActions, StringComparer.Ordinal);
    private static readonly string[] SharedTopics =
    {
        "screenplay_collaboration", "screenplay", "high_freedom", "screenplay_workshop", "screenplay_hongguo", "workshop_skill",
        "workshop_core_story", "workshop_screenplay_text_craft", "workshop_qa_gates",
        "workshop_adaptation_fidelity", "workshop_adapt_ai_comic", "workshop_original_ai_comic",
        "combat_choreography", "transformation_vfx"
    };
}
