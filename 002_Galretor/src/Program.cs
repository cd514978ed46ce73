/*
 * Validates a storyboard plan read as one JSON object from standard input and writes the verdict
 * as JSON to standard output. The input's "args" feed three validators, and "routing" and "style"
 * are passed to them. Mother-image checks run first because their result changes the structural
 * check. Errors are then collected from the structural, mother-image and style checks plus a
 * combat-consistency rule, and warnings from the first two.
 */
using System.Text.Json;
using Galretor.AiComicDrama;

static class Program
{
    static void Main(string[] args)
    {
        // Passing false leaves out the byte-order mark, so the output starts directly with the
        // JSON.
        Console.InputEncoding = new System.Text.UTF8Encoding(false);
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        try
        {
            using var document = JsonDocument.Parse(Console.In.ReadToEnd());
            var root = document.RootElement;
            var parameters = root.GetProperty("args");
            var routing = root.GetProperty("routing");
            // Missing or wrongly typed values become "", -1 or false instead of throwing. A
            // non-integer such as 2.5 also gives -1.
            string GetString(string key) =>
                parameters.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String
                    ? value.GetString()!
                    : "";
            int GetInt(string key) =>
                parameters.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt32(out var number)
                    ? number
                    : -1;
            bool GetBool(string key) =>
                parameters.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.True;

            var plan = GetString("plan");
            var prompt = GetString("prompt");
            var combatIntensity = GetString("combat_intensity");
            // With no explicit intensity, combat_present true gives "ordinary" and false gives
            // "not_applicable", so a derived value never trips the check below.
            if (combatIntensity.Length == 0)
            {
                combatIntensity = GetBool("combat_present")
                    ? "ordinary" : "not_applicable";
            }
            var motherImage = MotherImagePolicy.Validate(parameters, plan, routing);
            var structural = StoryboardValidator.Validate(
                plan, prompt, GetInt("reference_image_count"),
                GetInt("reference_audio_count"),
                parameters.GetProperty("duration_seconds").GetDouble(),
                combatIntensity,
                GetInt("contact_sheet_width_px"),
                GetInt("contact_sheet_height_px"),
                GetString("storyboard_video_ratio"),
                motherImage.AcceptDimensionDefects, routing,
                parameters.TryGetProperty("source_dialogue", out var source)
                    ? source : default);
            var errors = structural.Errors.Concat(motherImage.Errors).ToList();
            var styleErrors = StoryboardStylePolicy.Validate(
                GetString("selected_style_id"), prompt,
                root.GetProperty("style").GetString());
            errors.AddRange(styleErrors);
            var combatPresent = GetBool("combat_present");
            // Only an explicit "ordinary" or "high_energy" intensity without a true combat_present
            // counts as a mismatch.
            if (!combatPresent &&
                (combatIntensity == "ordinary" ||
                 combatIntensity == "high_energy"))
            {
                errors.Add("战斗强度与当前段落的战斗标记不一致。");
            }
            var warnings = motherImage.Warnings
                .Concat(structural.Warnings ?? [])
                .ToList();
            Console.Write(JsonSerializer.Serialize(new
            {
                passed = errors.Count == 0, plan = true, prompt = true,
                errors, warnings
            }));
        }
        catch
        {
            // Any failure, including malformed JSON or a missing "args", "routing" or "style",
            // gives this fixed object and exit code 1.
            Console.Write("{\"error\":\"分镜校验参数或内置合同无效。\"}");
            Environment.ExitCode = 1;
        }
    }
}
