/*
 * Checks a generated video prompt against a per-plan contract read from a JSON routing document
 * and returns a ValidationOutcome that lists the violations found, with valid set only when none
 * were found. Validate is the entry point. It checks reference counts and duration against the
 * plan spec, then runs one structural checker: the combat six-section layout when intensity is
 * high_energy or the prompt contains 【逐镜分镜】, otherwise a switch on plan. It then runs checks
 * shared by all plans: captions, audio labels, voice-over tone, speech-speed wording, source
 * dialogue order, bracketed asset names, and shot lengths with speech rates. The structural
 * checkers share GetSectionBody, ValidateLeadingImageMappings, ValidateTiming and the generated
 * regexes at the end of the class. Unverifiable source dialogue is reported as a warning, kept
 * apart from errors.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galretor.AiComicDrama;

internal static partial class StoryboardValidator
{
    /// <summary>
    /// Matches a plot caption 剧情字幕：“…” with non-empty text on one line. When present, the required
    /// closing phrase changes from 不要字幕 to 不要额外字幕 in several checkers, and the caption is removed
    /// before speech is counted.
    /// </summary>
    private static readonly Regex PlotCaption = new("剧情字幕：“[^”\\r\\n]+”", RegexOptions.Compiled);
    /// <summary>
    /// Section headers in required order. Each checker that uses one of these arrays requires every
    /// header exactly once, at strictly increasing positions.
    /// </summary>
    private static readonly string[] CombatSixSections = ["【视频目标】", "【核心运镜铁律】", "【人物与空间锁定】", "【逐镜分镜】", "【声音与特效因果】", "【负面限制】"];
    private static readonly string[] OneImageSections = ["【静态图片对应关系】", "【整体风格】", "【时间与动作】", "【音效】", "【严格限制】"];
    private static readonly string[] FirstFrameSections = ["【整体风格】", "【时间与动作】", "【结束状态】", "【音效】", "【严格限制】"];
    private static readonly string[] FirstLastFrameSections = ["【整体风格】", "【时间与动作】", "【尾帧落点】", "【音效】", "【严格限制】"];
    /// <summary>
    /// Captures the quoted text after a speech label. The text may be empty. Cues later derives the
    /// kind from which label the match starts with.
    /// </summary>
    private static readonly Regex SpeechCue = new("(?:口型匹配台词|台词|开口说|说|画外音|系统音|设备音)\\s*[：:]\\s*“(?<text>[^”\\r\\n]*)”");
    /// <summary>
    /// Marks a shot that continues a sentence begun earlier; the captured name must equal the
    /// speaker who started that sentence.
    /// </summary>
    private static readonly Regex Carry = new("延续（(?<name>[^（）\\r\\n]+)）的同一句原声");
    /// <summary>
    /// Marks the shot number (1 to 3 digits) at whose end a sentence spanning several shots stops.
    /// </summary>
    private static readonly Regex EndsAt = new("本句至镜(?<n>[0-9]{1,3})末");

    /// <summary>
    /// The routing object must contain plans, storyboard_audio_max_references, and for the chosen
    /// plan a final_second_tail flag. GetProperty throws KeyNotFoundException when any of these is
    /// absent, rather than adding an error.
    /// </summary>
    internal static ValidationOutcome Validate(
        string plan,
        string prompt,
        int referenceImages,
        int referenceAudios,
        double durationSeconds,
        string combatIntensity = "not_applicable",
        int contactSheetWidth = 0,
        int contactSheetHeight = 0,
        string storyboardVideoRatio = "",
        bool allowContactSheetDimensionDefect = false,
        JsonElement routing = default,
        JsonElement sourceDialogue = default)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(prompt)) errors.Add("提示词正文为空");
        // A default or non-object routing ends validation at once. Only the contract error is
        // returned here, even if an empty-prompt error was already collected, and warnings are
        // null instead of a list.
        if (routing.ValueKind != JsonValueKind.Object || !routing.GetProperty("plans").TryGetProperty(plan, out var spec))
        {
            return new ValidationOutcome(false, ["当前 Skill 未提供该方案的校验合同"], null);
        }

        var audioMax = routing.GetProperty("storyboard_audio_max_references").GetInt32();
        if (referenceAudios < 0 || referenceAudios > audioMax) errors.Add($"人物参考音频必须为 0—{audioMax} 个");
        // Each duration bound applies only if the plan spec declares it. With
        // min_duration_exclusive = 4, a duration of 4 fails and 5 passes.
        if (spec.TryGetProperty("min_duration", out var minimum) && durationSeconds < minimum.GetDouble()) errors.Add($"生成段时长不得少于 {minimum} 秒");
        if (spec.TryGetProperty("min_duration_exclusive", out var exclusiveMinimum) && durationSeconds <= exclusiveMinimum.GetDouble()) errors.Add($"生成段时长必须大于 {exclusiveMinimum} 秒");
        if (spec.TryGetProperty("max_duration", out var maximum) && durationSeconds > maximum.GetDouble()) errors.Add($"生成段时长不得超过 {maximum} 秒");
        // Negative counts are always rejected. The upper bound applies only when the spec has
        // max_reference_images.
        if (referenceImages < 0 || (spec.TryGetProperty("max_reference_images", out var maxImages) && referenceImages > maxImages.GetInt32())) errors.Add("参考图片数量超出当前 Skill 方案上限");
        if (spec.TryGetProperty("exact_reference_images", out var exactImages) && referenceImages != exactImages.GetInt32()) errors.Add($"参考图片数量必须精确为 {exactImages} 张");
        // Integer check with a 1e-6 tolerance: 5.0000004 passes, while 5.5, NaN and infinities
        // fail.
        if (double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds) || Math.Abs(durationSeconds - Math.Round(durationSeconds)) > .000001) errors.Add("每个生成段的最终总时长必须为整数秒");
        // Blank input defaults to not_applicable, and trimming plus lower-casing lets "
        // High_Energy " pass the next check.
        var normalizedCombat = string.IsNullOrWhiteSpace(combatIntensity) ? "not_applicable" : combatIntensity.Trim().ToLowerInvariant();
        if (normalizedCombat is not ("not_applicable" or "ordinary" or "high_energy")) errors.Add("combat_intensity 必须是 not_applicable、ordinary 或 high_energy");
        // The combat layout is chosen either by intensity or by the storyboard header alone. An
        // ordinary prompt that uses 【逐镜分镜】 is therefore checked as combat, but without the
        // fast-movement rules, which need high_energy.
        var combatContract = normalizedCombat == "high_energy" || prompt.Contains("【逐镜分镜】", StringComparison.Ordinal);
        if (combatContract)
        {
            ValidateCombatSixSection(plan, prompt, referenceImages, durationSeconds, normalizedCombat == "high_energy", contactSheetWidth, contactSheetHeight, storyboardVideoRatio, errors, allowContactSheetDimensionDefect, spec);
        }
        else
        {
            // A plan present in the routing contract but absent from this switch gets only the
            // plan error, with no structural check.
            switch (plan)
            {
                case "standard_text":
                    ValidateText(prompt, referenceImages, durationSeconds, errors); break;
                case "seedance_2_5_text":
                    ValidateSeedance25Text(prompt, referenceImages, durationSeconds, errors); break;
                case "one_image_contact_sheet":
                    ValidateOneImage(prompt, referenceImages, durationSeconds, spec.GetProperty("min_panels").GetInt32(), spec.GetProperty("max_panels").GetInt32(), errors); break;
                case "first_frame_open":
                    ValidateFrameAnchor(prompt, referenceImages, durationSeconds, false, errors); break;
                case "first_last_frame":
                    ValidateFrameAnchor(prompt, referenceImages, durationSeconds, true, errors); break;
                default:
                    errors.Add("plan 必须是 standard_text、one_image_contact_sheet、seedance_2_5_text、first_frame_open 或 first_last_frame");
                    break;
            }
        }

        // Read for every plan. It lets the final shot drop one second from its length budget when
        // that shot says it continues for the last second.
        var finalSecondTail = spec.GetProperty("final_second_tail").GetBoolean();
        ValidateCaptionPolicy(prompt, errors);
        ValidateClientVisibleAudio(prompt, errors);
        ValidateVoiceOverTone(prompt, errors);
        ValidateClientVisibleSpeechSpeed(prompt, errors);
        var sourceWarnings = new List<string>();
        ValidateSourceDialogue(prompt, sourceDialogue, errors, sourceWarnings);
        ValidateBracketedAssetNames(prompt, errors);
        // Per-shot length limits are enforced only for the non-combat text and one-image plans.
        // Frame-anchor plans and the combat layout still get the speech-rate and carried-speech
        // checks.
        ValidateShotDurationsAndSpeechRates(prompt, errors, !combatContract && plan is not "first_frame_open" and not "first_last_frame", finalSecondTail);
        // Warnings never affect validity; only the error count does.
        return new ValidationOutcome(errors.Count == 0, errors, sourceWarnings);
    }

    private static void ValidateCombatSixSection(
        string plan,
        string prompt,
        int referenceImages,
        double duration,
        bool requireFullSpeed,
        int contactSheetWidth,
        int contactSheetHeight,
        string storyboardVideoRatio,
        List<string> errors,
        bool allowContactSheetDimensionDefect,
        JsonElement contract)
    {
        // Passing 【视频目标】 means the line right after the last @image mapping (or the first line,
        // with zero images) must be exactly that header and nothing else.
        ValidateLeadingImageMappings(prompt, referenceImages, errors, "【视频目标】"); int last = -1;
        // last holds the furthest header position seen so far. A header found before it is
        // reported as out of order without moving last back. Example: headers at 10 and 5 report
        // one order error, and last stays 10.
        foreach (var section in CombatSixSections)
        {
            var index = prompt.IndexOf(section, StringComparison.Ordinal);
            if (index < 0) errors.Add("高燃战斗六段式缺少固定部分 " + section);
            else if (index <= last) errors.Add("高燃战斗六段式固定标题顺序错误");
            last = Math.Max(last, index);
            if (Count(prompt, section) != 1) errors.Add(section + " 必须且只能出现一次");
        }
        // Each body runs from its header to the next header in the fixed list. The final section's
        // body runs to the end of the prompt.
        for (var i = 0; i < CombatSixSections.Length; i++)
        {
            var section = CombatSixSections[i];
            var next = i + 1 < CombatSixSections.Length ? CombatSixSections[i + 1] : null;
            if (prompt.Contains(section, StringComparison.Ordinal) && string.IsNullOrWhiteSpace(GetSectionBody(prompt, section, next))) errors.Add(section + " 下方不得为空");
        }
        // These checks only require each phrase to appear in the movement section. They do not
        // check how the phrase is worded around it.
        if (requireFullSpeed)
        {
            var movement = GetSectionBody(prompt, "【核心运镜铁律】", "【人物与空间锁定】");
            if (!movement.Contains("全程只使用快速运镜", StringComparison.Ordinal)) errors.Add("高燃战斗的【核心运镜铁律】必须明确：全程只使用快速运镜");
            foreach (var forbidden in new[] { "慢推", "慢拉", "慢摇", "慢移", "慢绕", "慢升降", "慢动作", "渐慢", "速度坡降", "漂浮" })
                if (!movement.Contains(forbidden, StringComparison.Ordinal)) errors.Add("高燃战斗的【核心运镜铁律】必须明确禁止 " + forbidden);
            if (!movement.Contains("一种主要运镜", StringComparison.Ordinal)) errors.Add("高燃战斗的【核心运镜铁律】必须规定每个镜头只使用一种主要运镜");
        }
        var storyboard = GetSectionBody(prompt, "【逐镜分镜】", "【声音与特效因果】");
        // Each match is a line starting with 【a-b秒】 using —, -, ~ or 至. Group 1 is the start and
        // group 2 is the end.
        var shotHeaders = CombatShotHeader().Matches(storyboard);
        if (shotHeaders.Count == 0) errors.Add("【逐镜分镜】至少需要一个带连续时间码的真实编辑镜头");
        else
        {
            foreach (Match match in shotHeaders)
            {
                // The header's own line is cut out so the three square-bracket groups must follow
                // on that same line. The slice begins at match.Index, which includes any leading
                // whitespace the header regex consumed.
                var lineEnd = storyboard.IndexOfAny(['\r', '\n'], match.Index + match.Length);
                if (lineEnd < 0) lineEnd = storyboard.Length;
                if (!CombatShotWithThreeCameraBrackets().IsMatch(storyboard[match.Index..lineEnd])) errors.Add("镜头 " + match.Value.Trim() + " 后必须依次写 [景深][拍摄角度][景别与单一主要运镜]");
            }
            // Runs only when at least one header exists, so ranges[0] in the timing check is
            // always present.
            ValidateCombatShotTiming(shotHeaders, duration, errors);
            // For the one-image plan, the combat shot count must fall inside the spec's panel
            // range. The spec must then carry min_panels and max_panels.
            if (plan == "one_image_contact_sheet" && (shotHeaders.Count < contract.GetProperty("min_panels").GetInt32() || shotHeaders.Count > contract.GetProperty("max_panels").GetInt32()))
                errors.Add("一张图高燃分镜镜头数须符合当前 Skill 宫格范围，与母图一一对应");
        }
    }

    private static void ValidateCombatShotTiming(MatchCollection shotHeaders, double declaredDuration, List<string> errors)
    {
        // Shots must start at 0, join within 0.001 s, and end within 0.05 s of the declared
        // duration. Example: 0-2.5 and 2.5-5 for 5 s pass; 0-2.5 and 2.6-5 report a gap between
        // shots 1 and 2.
        List<(double Start, double End)> ranges = shotHeaders.Select(match =>
            (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();
        if (Math.Abs(ranges[0].Start) > .001) errors.Add("高燃战斗逐镜时间码必须从 0.0 秒开始");
        for (var i = 0; i < ranges.Count; i++)
        {
            if (ranges[i].End <= ranges[i].Start) errors.Add($"高燃战斗第 {i + 1} 个镜头的终点必须大于起点");
            if (i > 0 && Math.Abs(ranges[i].Start - ranges[i - 1].End) > .001) errors.Add($"高燃战斗第 {i} 与第 {i + 1} 个镜头时间码不连续");
        }
        if (Math.Abs(ranges[^1].End - declaredDuration) > .05) errors.Add("高燃战斗最后镜头时间点必须精确覆盖声明总时长");
    }

    private static void ValidateText(string prompt, int referenceImages, double duration, List<string> errors)
    {
        // With no expected header argument, the line after the mappings must be a four-phrase
        // style line.
        ValidateLeadingImageMappings(prompt, referenceImages, errors);
        var suffix = HasPlotCaption(prompt) ? "（不要BGM，不要额外字幕）" : "（不要BGM，不要字幕）";
        if (!prompt.TrimEnd().EndsWith(suffix, StringComparison.Ordinal)) errors.Add("结尾必须精确为" + suffix);
        // Fails if no line has three bracket groups, or if any line holding a time interval lacks
        // them. Lines are split on '\n' only here.
        if (!ThreeCameraBrackets().IsMatch(prompt) || prompt.Split('\n').Any(line => TimeInterval().IsMatch(line) && !ThreeCameraBrackets().IsMatch(line))) errors.Add("每个时间镜头应使用 [景深][明确拍摄角度][景别与运镜] 三个连续镜头括号");
        foreach (var forbidden in new[] { "[景深：", "[镜头：", "[景别：", "[机位：", "[运镜：", "[焦点：" })
            if (prompt.Contains(forbidden, StringComparison.Ordinal)) errors.Add("不得使用字段式镜头标签 " + forbidden);
        ValidateTiming(prompt, duration, errors);
    }

    private static void ValidateSeedance25Text(string prompt, int referenceImages, double duration, List<string> errors)
    {
        ValidateLeadingImageMappings(prompt, referenceImages, errors);
        var shotHeaders = Seedance25ShotHeader().Matches(prompt);
        var lines = prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        var visualIndex = Array.FindIndex(lines, line => line.StartsWith("【全局视觉】：", StringComparison.Ordinal));
        var audioIndex = Array.FindIndex(lines, line => line.StartsWith("【全局声音限制】：", StringComparison.Ordinal));
        if (visualIndex != referenceImages + 1 || audioIndex != visualIndex + 1) errors.Add("四短语风格行后必须依次写【全局视觉】：和【全局声音限制】：");
        foreach (var prefix in new[] { "【全局视觉】：", "【全局声音限制】：" })
        {
            var fields = lines.Where(line => line.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            // fields[0] is read only when exactly one field exists, thanks to short-circuit
            // evaluation.
            if (fields.Length != 1 || string.IsNullOrWhiteSpace(fields[0][prefix.Length..])) errors.Add(prefix + " 必须且只能出现一次，内容不得为空");
        }
        if (audioIndex >= 0)
        {
            var requiredNoText = HasPlotCaption(prompt) ? "不要额外字幕" : "不要字幕";
            if (!lines[audioIndex].Contains(requiredNoText, StringComparison.Ordinal)) errors.Add("【全局声音限制】必须包含" + requiredNoText);
        }
        var finalSuffix = HasPlotCaption(prompt) ? "（不要BGM，不要额外字幕）" : "（不要BGM，不要字幕）";
        if (!prompt.TrimEnd().EndsWith(finalSuffix, StringComparison.Ordinal)) errors.Add("结尾必须精确为" + finalSuffix);

        // Without headers, the per-shot and timing checks are skipped, since they would have
        // nothing to parse.
        if (shotHeaders.Count == 0)
        {
            errors.Add("Seedance 2.5文字分镜必须使用【镜头01｜0-X秒｜50mm】标题");
            return;
        }
        // Comparing lines that start with 【镜头 against strict header matches catches malformed
        // headers. When the audio line is missing, audioIndex + 1 is 0, so the first line is
        // tested instead.
        if (lines.Count(line => line.StartsWith("【镜头", StringComparison.Ordinal)) != shotHeaders.Count || audioIndex + 1 >= lines.Length || !Seedance25ShotHeader().IsMatch(lines[audioIndex + 1]))
            errors.Add("全局声音限制后必须开始镜头；每个镜头标题必须包含编号、时间区间和焦段");
        for (var i = 0; i < shotHeaders.Count; i++)
        {
            var header = shotHeaders[i];
            // The header regex requires two digits, so shots read 01, 02, … and must count up from
            // 01 without gaps.
            if (!int.TryParse(header.Groups[1].Value, out var number) || number != i + 1) errors.Add($"第 {i + 1} 个分镜编号必须从01连续递增");
            var start = double.Parse(header.Groups[2].Value, CultureInfo.InvariantCulture);
            var end = double.Parse(header.Groups[3].Value, CultureInfo.InvariantCulture);
            if (end <= start) errors.Add($"第 {i + 1} 个镜头终点必须大于起点");
            // A shot's field lines run from the end of its header to the next header. The last
            // shot runs to the end of the prompt, which includes the closing phrase line.
            var next = i + 1 < shotHeaders.Count ? shotHeaders[i + 1].Index : prompt.Length;
            var fieldLines = prompt[(header.Index + header.Length)..next].Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
            var previousField = -1;
            foreach (var prefix in new[] { "构图：", "运镜：", "主体动作：", "对白/声音：", "限制：" })
            {
                var fields = fieldLines.Select((line, fieldIndex) => (Line: line, Index: fieldIndex)).Where(field => field.Line.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
                if (prefix != "对白/声音：" || fields.Length > 0)
                {
                    if (fields.Length != 1 || string.IsNullOrWhiteSpace(fields[0].Line[prefix.Length..])) errors.Add($"第 {i + 1} 个镜头的{prefix}必须且只能出现一次，内容不得为空");
                    else
                    {
                        if (fields[0].Index <= previousField) errors.Add($"第 {i + 1} 个镜头字段必须按构图、运镜、主体动作、可选对白/声音、限制排序");
                        previousField = fields[0].Index;
                    }
                }
            }
            // Field prefixes from the older nine-field layout are rejected wherever they appear in
            // a shot.
            if (fieldLines.Any(line => line.StartsWith("焦段：", StringComparison.Ordinal) || line.StartsWith("光圈/景深：", StringComparison.Ordinal) || line.StartsWith("机位：", StringComparison.Ordinal) || line.StartsWith("主体动作/表情：", StringComparison.Ordinal)))
                errors.Add($"第 {i + 1} 个镜头使用了旧版九字段格式");
        }
        ValidateTiming(prompt, duration, errors);
    }

    private static void ValidateLeadingImageMappings(string prompt, int referenceImages, List<string> errors, string? expectedLineAfterMappings = null)
    {
        // A negative count skips the mapping rules entirely; Validate has already reported it.
        if (referenceImages < 0) return;
        var lines = prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        var mappings = lines.Where(line => line.StartsWith("@image", StringComparison.Ordinal)).ToArray();
        // Catches mapping lines without the leading @ in any case, and @image written with other
        // letter case.
        if (lines.Any(line => line.StartsWith("image", StringComparison.OrdinalIgnoreCase) || (line.StartsWith("@image", StringComparison.OrdinalIgnoreCase) && !line.StartsWith("@image", StringComparison.Ordinal))))
            errors.Add("图片引用须使用 @image1 ：（正式资产名），行首须带 @");
        // With zero images, the first non-blank line must be the style line or the expected
        // header, and no @image line may appear anywhere.
        if (referenceImages == 0)
        {
            if (mappings.Length > 0) errors.Add("参考图片数量为 0 时不得写 @image映射");
            if (lines.Length > 0)
            {
                if (expectedLineAfterMappings == null && !FourPhraseStyleLine().IsMatch(lines[0])) errors.Add("零参考图时首个非空行必须为四短语风格行");
                else if (expectedLineAfterMappings != null && lines[0] != expectedLineAfterMappings) errors.Add("零参考图时首个非空行必须是 " + expectedLineAfterMappings);
            }
            return;
        }
        if (lines.Length == 0 || !ImageMappingLine().IsMatch(lines[0]))
            errors.Add($"参考图片数量为 {referenceImages} 时，首个非空行必须是 @image1 ：（参考图对应名称）");
        for (var index = 0; index < referenceImages; index++)
        {
            if (index >= lines.Length) errors.Add($"首部图片映射缺少 @image{index + 1} ：（对应名称）");
            else
            {
                var match = ImageMappingLine().Match(lines[index]);
                if (!match.Success) errors.Add($"首部图片映射第 {index + 1} 行必须连续编号为 @image{index + 1} ：（对应名称）");
                else
                {
                    if (!int.TryParse(match.Groups[1].Value, out var number) || number != index + 1)
                        errors.Add($"首部图片映射第 {index + 1} 行必须连续编号为 @image{index + 1} ：（对应名称）");
                    // The regex already forbids an empty name, so this catches names made only of
                    // whitespace.
                    if (string.IsNullOrWhiteSpace(match.Groups[2].Value)) errors.Add($"@image{index + 1} 的参考图对应名称不得为空");
                }
            }
        }
        // Mappings are counted over the whole prompt, so an @image line placed later also breaks
        // this equality.
        if (mappings.Length != referenceImages) errors.Add($"首部 @image 映射数量必须与参考图片数量 {referenceImages} 完全一致，实际为 {mappings.Length}");
        // The line right after the last mapping (index N) must be the style line or the expected
        // header. Too few lines reports that line as missing.
        if (lines.Length <= referenceImages) errors.Add(expectedLineAfterMappings == null ? "最后一条 @image 映射后必须立即写四短语风格行" : "最后一条 @image 映射后必须立即写 " + expectedLineAfterMappings);
        else if (expectedLineAfterMappings == null && !FourPhraseStyleLine().IsMatch(lines[referenceImages])) errors.Add("最后一条 @image 映射后必须立即写四短语风格行");
        else if (expectedLineAfterMappings != null && lines[referenceImages] != expectedLineAfterMappings) errors.Add("最后一条 @image 映射后必须立即写 " + expectedLineAfterMappings);
    }

    private static void ValidateOneImage(string prompt, int referenceImages, double duration, int minPanels, int maxPanels, List<string> errors)
    {
        // Same order and single-occurrence check as the combat layout, applied to the one-image
        // headers.
        var last = -1; foreach (var section in OneImageSections) { var index = prompt.IndexOf(section, StringComparison.Ordinal); if (index < 0) errors.Add("缺少固定部分 " + section); else if (index <= last) errors.Add("六部分顺序错误"); last = Math.Max(last, index); if (Count(prompt, section) != 1) errors.Add(section + " 必须且只能出现一次"); }
        // The prompt must open with a generation sentence before any 【 header.
        if (prompt.TrimStart().StartsWith("【", StringComparison.Ordinal)) errors.Add("缺少开头生成句");
        var strictIndex = prompt.IndexOf("【严格限制】", StringComparison.Ordinal);
        if (strictIndex >= 0)
        {
            // Everything after 【严格限制】 to the end, once trimmed, must equal the closing sentence
            // exactly, so nothing may follow it.
            var after = prompt[(strictIndex + "【严格限制】".Length)..].Trim();
            var allowed = HasPlotCaption(prompt) ? "不要BGM，不要额外字幕。" : "不要BGM，不要字幕。";
            if (after != allowed) errors.Add("【严格限制】下方必须且只能写：" + allowed);
        }
        // Only 对应分镜NN： entries inside 【时间与动作】 are counted. Their count must lie within the plan's
        // panel range.
        var timedEntries = TimeEntry().Matches(GetSectionBody(prompt, "【时间与动作】", "【音效】"));
        if (timedEntries.Count < minPanels || timedEntries.Count > maxPanels)
            errors.Add($"【时间与动作】必须包含 {minPanels}—{maxPanels} 条对应分镜；一格严格对应一个真实剪辑镜头的首帧，不得用伪切镜凑足六格");
        for (var i = 0; i < timedEntries.Count; i++)
        {
            var entry = timedEntries[i];
            if (!int.TryParse(entry.Groups[1].Value, out var number) || number != i + 1)
                errors.Add($"本段第 {i + 1} 个对应分镜编号必须从01连续递增，与母图格号一致");
            // The label in the message is the text before the first colon, for example 对应分镜03.
            if (!FourCameraBrackets().IsMatch(entry.Groups[2].Value)) errors.Add(entry.Groups[0].Value.Split(':', '：')[0] + " 冒号后必须先写四个独立镜头括号");
        }
        // These names belong to other layouts and must not appear in this client prompt.
        foreach (var forbidden in new[] { "【人物与场景锁定】", "【人物、场景与道具锁定】", "【空间与轴线连续】", "【光效文字定义】", "B01" })
            if (prompt.Contains(forbidden, StringComparison.Ordinal)) errors.Add("客户提示词不得包含 " + forbidden);
        ValidateTiming(prompt, duration, errors);
    }

    private static void ValidateFrameAnchor(string prompt, int referenceImages, double duration, bool hasLastFrame, List<string> errors)
    {
        var mode = hasLastFrame ? "首尾帧闭环" : "首帧开放演绎";
        var sections = hasLastFrame ? FirstLastFrameSections : FirstFrameSections;
        // Duration is formatted with no decimals: 5 gives 生成一段5秒…. A non-integer duration is
        // rounded here and also fails the integer check in Validate.
        var expectedOpening = hasLastFrame
            ? "生成一段" + duration.ToString("0", CultureInfo.InvariantCulture) + "秒的单个连续镜头，以已上传首帧作为起点，以已上传尾帧作为终点。"
            : "生成一段" + duration.ToString("0", CultureInfo.InvariantCulture) + "秒的单个连续镜头，以已上传图片作为首帧。";
        if (!prompt.TrimStart().StartsWith(expectedOpening, StringComparison.Ordinal)) errors.Add(mode + "必须以精确生成句开头：" + expectedOpening);
        var last = -1;
        foreach (var section in sections)
        {
            var index = prompt.IndexOf(section, StringComparison.Ordinal); if (index < 0) errors.Add("缺少固定部分 " + section); else if (index <= last) errors.Add(mode + "固定部分顺序错误"); last = Math.Max(last, index); if (Count(prompt, section) != 1) errors.Add(section + " 必须且只能出现一次"); }
        // The style section must hold exactly one non-blank line, and that line must be a
        // four-phrase line.
        var styleLines = GetSectionBody(prompt, "【整体风格】", "【时间与动作】").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (styleLines.Length != 1 || !FourPhraseStyleLine().IsMatch(styleLines[0])) errors.Add("【整体风格】必须且只能包含一条四短语风格约束");
        // Each timed line must read "a-b秒：" followed by four bracket groups. The section ends at
        // 【尾帧落点】 or 【结束状态】, depending on the mode.
        var timeLines = GetSectionBody(prompt, "【时间与动作】", hasLastFrame ? "【尾帧落点】" : "【结束状态】").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (timeLines.Length == 0) errors.Add("【时间与动作】至少需要一条连续时间动作");
        foreach (var line in timeLines) if (!FrameTimedCameraBrackets().IsMatch(line)) errors.Add("首帧/首尾帧的每条时间动作必须在冒号后依次写 [景深][视角][景别][运镜]");
        // In closed-loop mode, the last timed line must mention 尾帧.
        if (hasLastFrame && timeLines.Length != 0 && !timeLines[^1].Contains("尾帧", StringComparison.Ordinal)) errors.Add("首尾帧闭环的最后时间阶段必须明确自然减速并对齐尾帧");
        var endSection = hasLastFrame ? "【尾帧落点】" : "【结束状态】";
        var endBody = GetSectionBody(prompt, endSection, "【音效】").Trim();
        // Length is counted in UTF-16 chars of the trimmed body, so at least 8 characters are
        // needed.
        if (endBody.Length < 8) errors.Add(endSection + "必须写出具体可见落点");
        if (hasLastFrame && !endBody.Contains("尾帧", StringComparison.Ordinal)) errors.Add("【尾帧落点】必须明确写出最终对齐尾帧");
        // The generic-state regex is anchored to the whole body, so only a body that is nothing
        // but one of those phrases is rejected.
        if (!hasLastFrame && GenericEndState().IsMatch(endBody)) errors.Add("【结束状态】不得只写自然结束、完成动作或保持一致");
        // The strict section is both the only content under its header and the end of the prompt;
        // both are checked.
        var strictBody = GetSectionBody(prompt, "【严格限制】", null).Trim();
        var expectedStrict = HasPlotCaption(prompt) ? "不要BGM，不要额外字幕。" : "不要BGM，不要字幕。";
        if (strictBody != expectedStrict) errors.Add("【严格限制】下方必须且只能写：" + expectedStrict);
        if (!prompt.TrimEnd().EndsWith(expectedStrict, StringComparison.Ordinal)) errors.Add("提示词必须精确结束于：" + expectedStrict);
        // A single continuous shot uses uploaded frames, so @image references and cut or
        // transition words are rejected.
        foreach (var forbidden in new[] { "@image", "硬切", "跳切", "切到", "转场到", "第二地点", "闪现", "瞬间换装", "无动机溶解", "蒙太奇" })
            if (prompt.Contains(forbidden, StringComparison.Ordinal)) errors.Add("单个连续镜头不得包含 " + forbidden);
        ValidateTiming(prompt, duration, errors);
    }

    private static string GetSectionBody(string prompt, string section, string? nextSection)
    {
        // Uses the first occurrence of each header. Example: "【A】x【B】y" with A and B gives "x". A
        // missing section gives empty, and a missing next header runs to the end.
        var start = prompt.IndexOf(section, StringComparison.Ordinal); if (start < 0) return string.Empty; start += section.Length;
        if (nextSection == null) return prompt[start..];
        var end = prompt.IndexOf(nextSection, start, StringComparison.Ordinal); return end < 0 ? prompt[start..] : prompt[start..end];
    }

    private static bool HasPlotCaption(string prompt) => PlotCaption.IsMatch(prompt);

    private static void ValidateCaptionPolicy(string prompt, List<string> errors)
    {
        // Any 剧情字幕： that does not match the full quoted form is an error.
        if (prompt.Contains("剧情字幕：", StringComparison.Ordinal) && !HasPlotCaption(prompt)) errors.Add("剧情字幕必须按原文写成剧情字幕：“原文”");
        // A 字幕：“ not preceded by 剧情 counts as a non-plot caption. Character-introduction and
        // post-production caption wording are also rejected.
        if (Regex.IsMatch(prompt, "(?<!剧情)字幕：“") || Regex.IsMatch(prompt, "(?:人物|角色|姓名|身份|头衔|出场)(?:名称|介绍)?字幕|后期添加.{0,8}字幕"))
            errors.Add("客户可见提示词不得写人物介绍字幕或后期制作说明");
        // "(?:不要|禁止|无)字幕" does not match 不要额外字幕, because 额外 sits between. A plot caption is
        // therefore allowed with the extra-caption limit but not with a blanket ban.
        if (HasPlotCaption(prompt) && Regex.IsMatch(prompt, "(?:不要|禁止|无)字幕")) errors.Add("本段已有剧情字幕，不得同时全面禁止字幕");
        if (!HasPlotCaption(prompt) && prompt.Contains("不要额外字幕", StringComparison.Ordinal)) errors.Add("本段没有剧情字幕，应使用不要字幕限制");
    }

    private static void ValidateTiming(string prompt, double declaredDuration, List<string> errors)
    {
        // Every a-b秒 span anywhere in the prompt joins the sequence, in text order. Example for 6
        // s: 0-2, 2-4, 4-5.96 passes (within 0.05); 4-5.9 fails.
        var matches = TimeInterval().Matches(prompt);
        var ranges = matches.Select(match => (double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();
        if (ranges.Count == 0) { errors.Add("未识别到时间区间"); return; }
        if (Math.Abs(ranges[0].Item1) > .001) errors.Add("时间区间必须从 0.0 秒开始");
        for (var i = 0; i < ranges.Count; i++)
        {
            if (ranges[i].Item2 <= ranges[i].Item1) errors.Add($"第 {i + 1} 个时间区间终点必须大于起点");
            if (i > 0 && Math.Abs(ranges[i].Item1 - ranges[i - 1].Item2) > .001) errors.Add($"第 {i} 与第 {i + 1} 个时间区间不连续");
        }
        if (Math.Abs(ranges[^1].Item2 - declaredDuration) > .05) errors.Add("最后时间点必须精确覆盖声明时长");
    }

    private static void ValidateClientVisibleAudio(string prompt, List<string> errors)
    {
        // Both bracketed and colon-labelled inner-monologue tags are rejected.
        if (InternalMonologueAudioLabel().IsMatch(prompt)) errors.Add("客户可见提示词不得使用“内心独白”声音标签；源内心独白必须按同一人物画外音输出");
    }

    private static void ValidateVoiceOverTone(string prompt, List<string> errors)
    {
        // Line numbers in these messages count non-blank lines only, because empty entries are
        // removed by the split.
        var lineNumber = 0;
        foreach (var line in prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            lineNumber++;
            // A line is checked only if it has 画外音 and quoted speech left after the plot caption
            // is removed. Its voice-over must then be "（source）[tone]画外音：".
            if (line.Contains("画外音", StringComparison.Ordinal) && QuotedSpeech().IsMatch(PlotCaption.Replace(line, string.Empty)))
            {
                if (!VoiceOverWithTone().IsMatch(line)) errors.Add($"第 {lineNumber} 个画外音缺少紧接声音文本的语气内容方括号；格式应为（声音来源身份名）[语气及强度]画外音：“原文”；");
                if (line.Contains("[语气：", StringComparison.Ordinal) || line.Contains("[表情：", StringComparison.Ordinal))
                    errors.Add($"第 {lineNumber} 个画外音的方括号不得写字段名；只保留语气与强度内容");
            }
        }
    }

    private static void ValidateClientVisibleSpeechSpeed(string prompt, List<string> errors)
    {
        var lineNumber = 0;
        foreach (var line in prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            lineNumber++;
            // Rejects wording such as 以1.2倍语速完成 on any line.
            if (ClientVisibleSpeechSpeed().IsMatch(line)) errors.Add($"第 {lineNumber} 个对白或画外音仍写入语速倍数；客户提示词不得写“以 X 倍语速完成”，语速只在内部台账核算");
        }
    }

    private static void ValidateBracketedAssetNames(string prompt, List<string> errors)
    {
        // Asset names come from mapping lines after trimming. The multiline pass adds any name
        // found on a mapping line that has surrounding whitespace.
        var assets = ImageMappingLine().Matches(string.Join('\n', prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim())))
            .Select(match => match.Groups[2].Value).ToList();
        foreach (Match match in Regex.Matches(prompt, "^\\s*@image[1-9]\\d* ：（([^（）\\r\\n]+)）\\s*$", RegexOptions.Multiline))
        {
            if (!assets.Contains(match.Groups[1].Value)) assets.Add(match.Groups[1].Value);
        }
        // Each name also yields its prefix before '-' or '·'. Names shorter than 2 chars are
        // dropped, duplicates removed, and longer names placed first. Example: "AB-C" yields
        // "AB-C" and "AB".
        var assetNames = assets.SelectMany(name => new[] { name, name.Split('-')[0].Split('·')[0] })
            .Where(name => name.Length >= 2)
            .Distinct()
            .OrderByDescending(name => name.Length)
            .ToArray();
        var lineNumber = 0;
        var pronounReported = false;
        var missingReported = new HashSet<string>(StringComparer.Ordinal);
        // Split on '\n' only, so these line numbers count every line, blank ones included.
        foreach (var rawLine in prompt.Split('\n'))
        {
            lineNumber++;
            var trimmed = rawLine.Trim();
            // Mapping, audio-reference, opening, style, closing and global-audio lines are exempt
            // from the name and pronoun checks.
            if (trimmed.Length == 0 || trimmed.StartsWith("@image", StringComparison.Ordinal) || trimmed.StartsWith("@音频", StringComparison.Ordinal) || trimmed.StartsWith("生成一支", StringComparison.Ordinal) || FourPhraseStyleLine().IsMatch(trimmed) || trimmed.StartsWith("（不要BGM", StringComparison.Ordinal) || trimmed.StartsWith("不要BGM", StringComparison.Ordinal) || trimmed.StartsWith("【全局声音限制】", StringComparison.Ordinal))
                continue;
            // Spans in （）, “”, [] and 【】 are replaced by spaces, so only the remaining text is
            // checked.
            var nonQuotedLine = OutsideNamedSpans().Replace(trimmed, " ");
            var pronoun = NarrativePronoun().Match(nonQuotedLine);
            // At most one pronoun error is reported for the whole prompt.
            if (pronoun.Success && !pronounReported)
            {
                errors.Add($"第 {lineNumber} 行使用了代词或代称「{pronoun.Value}」；人物、场景、道具、生物须写成（参考图标准名称）");
                pronounReported = true;
            }
            // Longest names are checked first. Reporting one also marks every shorter name it
            // contains, so a bare "AB-C" produces one error, not another for "AB".
            foreach (var name in assetNames)
            {
                if (missingReported.Contains(name) || !nonQuotedLine.Contains(name, StringComparison.Ordinal)) continue;
                errors.Add($"第 {lineNumber} 行「{name}」未写成括号标准名称；须写为与参考图映射一致的（名称）");
                missingReported.Add(name);
                foreach (var shorterName in assetNames.Where(other => name.Contains(other, StringComparison.Ordinal)))
                    missingReported.Add(shorterName);
            }
        }
    }

    [GeneratedRegex("\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]")] private static partial Regex ThreeCameraBrackets();
    /// <summary>
    /// A Seedance header alone on its line, for example 【镜头01｜0-3秒｜50mm】. Groups: 1 shot number, 2
    /// start, 3 end, 4 focal length.
    /// </summary>
    [GeneratedRegex("^[ \\t]*【镜头(\\d{2})｜(\\d+(?:\\.\\d+)?)(?:—|-)(\\d+(?:\\.\\d+)?)秒｜(\\d+(?:\\.\\d+)?)mm】[ \\t]*\\r?$", RegexOptions.Multiline)] private static partial Regex Seedance25ShotHeader();
    [GeneratedRegex("^\\s*【\\s*(\\d+(?:\\.\\d+)?)\\s*(?:—|-|~|至)\\s*(\\d+(?:\\.\\d+)?)\\s*秒\\s*】", RegexOptions.Multiline)] private static partial Regex CombatShotHeader();
    [GeneratedRegex("^\\s*【\\s*\\d+(?:\\.\\d+)?\\s*(?:—|-|~|至)\\s*\\d+(?:\\.\\d+)?\\s*秒\\s*】\\s*\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]")] private static partial Regex CombatShotWithThreeCameraBrackets();
    /// <summary>
    /// The exact mapping line with a one-space, full-width-colon form. Group 1 is the image number
    /// and group 2 the name.
    /// </summary>
    [GeneratedRegex("^@image([1-9]\\d*) ：（([^（）\\r\\n]+)）$")] private static partial Regex ImageMappingLine();
    /// <summary>
    /// A line starting with 【…】 holding exactly four phrases separated by full-width commas.
    /// </summary>
    [GeneratedRegex("^【[^，】\\r\\n]+，[^，】\\r\\n]+，[^，】\\r\\n]+，[^，】\\r\\n]+】")] private static partial Regex FourPhraseStyleLine();
    [GeneratedRegex("^\\s*\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]")] private static partial Regex FourCameraBrackets();
    [GeneratedRegex("^\\s*\\d+(?:\\.\\d+)?\\s*(?:—|-|~|至)\\s*\\d+(?:\\.\\d+)?\\s*秒\\s*[:：]\\s*\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]\\[[^\\]\\r\\n]+\\]")] private static partial Regex FrameTimedCameraBrackets();
    [GeneratedRegex("对应分镜(\\d{2})\\s*[:：]\\s*([^\\r\\n]+)")] private static partial Regex TimeEntry();
    /// <summary>
    /// Group 1 is the start and group 2 the end. Separators are —, -, ~ or 至, followed by 秒.
    /// </summary>
    [GeneratedRegex("(?<!\\d)(\\d+(?:\\.\\d+)?)\\s*(?:—|-|~|至)\\s*(\\d+(?:\\.\\d+)?)\\s*秒")] private static partial Regex TimeInterval();
    [GeneratedRegex("(?:[（(]\\s*内心独白\\s*[）)]|内心独白\\s*[：:])")] private static partial Regex InternalMonologueAudioLabel();
    [GeneratedRegex("“([^”\\r\\n]*)”")] private static partial Regex QuotedSpeech();
    [GeneratedRegex("[（(][^）)\\r\\n]+[）)]\\s*\\[[^\\]\\r\\n]+\\]\\s*画外音\\s*[：:]")] private static partial Regex VoiceOverWithTone();
    [GeneratedRegex("(?:以\\s*)?\\d+(?:\\.\\d+)?\\s*倍\\s*(?:语速|速度)(?:完成|播放|说话)?")] private static partial Regex ClientVisibleSpeechSpeed();
    /// <summary>
    /// A statement that all other visible people keep their lips closed; allowed only on shots that
    /// have speech or a bound carried sentence.
    /// </summary>
    [GeneratedRegex("画面中(?:所有|其余)可见人物嘴唇闭合")] private static partial Regex GroupedLipClosure();
    /// <summary>
    /// Shots whose text outside quotes contains any of these words are exempt from the 0.5 s and 4
    /// s length limits.
    /// </summary>
    [GeneratedRegex("(?:长镜头|一镜到底|复杂连续动作|恢宏气势展示|气势展示|云海|剑阵|通天法相|法相展示|气场展示|蓄力|慢动作|子弹时间|定格|凝滞|搏杀|反杀|攻防|攻击|闪避|格挡|受击|交锋|冲锋|挥剑|出拳|踢击|斩击|刺击|劈砍|兵器碰撞|法术|剑气|刀光|能量冲击)")] private static partial Regex SpecialLongOrCombatMarker();
    /// <summary>
    /// Non-speech shots with these words are still capped at 4 s, but with their own message.
    /// </summary>
    [GeneratedRegex("(?:关键情绪|情绪峰值|重大揭示|关键揭示|有意停留|戏剧性停顿|关系决断)")] private static partial Regex KeyHeldBeatMarker();
    [GeneratedRegex("(?:复杂地理|地理关系|空间尺度|群体规模|大幅位移|环境后果|全貌建立)")] private static partial Regex ComplexGeographyMarker();
    /// <summary>
    /// Marker for the 8.5 chars/s tier in ValidateSpeechRate.
    /// </summary>
    [GeneratedRegex("(?:紧张|争执|争吵|喜剧抢白|抢白|打断|急促|快速交锋|快速说|连珠炮)")] private static partial Regex RapidSpeechMarker();
    /// <summary>
    /// Marker for the 5.0 chars/s tier, and a 3.5 chars/s slowest reading in the long-shot check.
    /// </summary>
    [GeneratedRegex("(?:悲痛|悲恸|震惊|庄重|关键揭示|重大揭示)")] private static partial Regex SlowDramaticSpeechMarker();
    /// <summary>
    /// Marker for the 3.5 chars/s tier, and a 2.0 chars/s slowest reading in the long-shot check.
    /// </summary>
    [GeneratedRegex("(?:犹豫|哽咽|抽泣|哭腔|重伤|濒死|戏剧性停顿|长停顿|结巴)")] private static partial Regex VerySlowSpeechMarker();
    /// <summary>
    /// Marker for the 7.0 chars/s tier.
    /// </summary>
    [GeneratedRegex("(?:画外音|旁白|系统音|设备音)")] private static partial Regex VoiceOverSpeechMarker();
    [GeneratedRegex("^(?:自然结束|完成动作|保持一致)[。！!？?]*$")] private static partial Regex GenericEndState();
    [GeneratedRegex("（[^（）\\r\\n]*）|“[^”\\r\\n]*”|\\[[^\\]\\r\\n]*\\]|【[^】\\r\\n]*】")] private static partial Regex OutsideNamedSpans();
    /// <summary>
    /// Multi-character forms match anywhere. Single 他/她/它 is ignored when part of listed words:
    /// "其他" is skipped by the lookbehind on 其, and "他人" by the lookahead on 人.
    /// </summary>
    [GeneratedRegex("(?:他们|她们|它们|对方|两人|二人|众人|男主|女主|(?<![其利吉排吃内可])[他她它](?![人乡日物类者]))")] private static partial Regex NarrativePronoun();

    /// <summary>
    /// Shot is the 1-based body number for displayed cues and 0 for source rows. Offset is the
    /// match index in the shot text, or the cumulative character offset in the joined source text.
    /// </summary>
    private sealed record Voice(string Speaker, string Kind, string Text, int Shot, int Offset);

    /// <summary>
    /// Source rows using 设备音 are compared as 系统音, matching how Cues classifies both labels.
    /// </summary>
    private static string NormalizeKind(string kind) => kind == "设备音" ? "系统音" : kind;

    /// <summary>声明顺序是真实剧本序；语音必须只按顺序匹配，不能用独立字符串集合作减法。</summary>
    private static List<Voice> Cues(string shot, int number)
    {
        // Each cue's speaker is found only in the text since the previous cue ended. A second cue
        // without its own name therefore gets an empty speaker.
        var result = new List<Voice>();
        var beforeSubject = 0;
        foreach (Match cue in SpeechCue.Matches(shot))
        {
            var before = shot[beforeSubject..cue.Index];
            // Square brackets and quotes are removed first, so the last full-width parenthesised
            // name before the cue is taken as the speaker.
            var allSubjects = Regex.Matches(Regex.Replace(before, "\\[[^\\]\\r\\n]*\\]|“[^”\\r\\n]*”", ""), "（([^（）\\r\\n]+)）");
            var subject = allSubjects.Count == 0 ? "" : allSubjects[^1].Groups[1].Value;
            // A name followed by two bracket groups overrides the simple pick, except for
            // voice-over. Example: "（A）[x][y]说：“走”" gives speaker A, kind 对白, text 走.
            var composite = Regex.Matches(before, "（([^（）\\r\\n]+)）\\s*\\[[^\\]\\r\\n]+\\]\\s*\\[[^\\]\\r\\n]+\\]");
            if (composite.Count > 0 && !cue.Value.StartsWith("画外音")) subject = composite[^1].Groups[1].Value;
            // Labels other than 画外音, 系统音 and 设备音 all count as 对白.
            var kind = cue.Value.StartsWith("画外音") ? "画外音" : cue.Value.StartsWith("系统音") || cue.Value.StartsWith("设备音") ? "系统音" : "对白";
            result.Add(new Voice(subject, kind, cue.Groups["text"].Value, number, cue.Index));
            beforeSubject = cue.Index + cue.Length;
        }
        return result;
    }

    /// <summary>核对整句台账、发声次数及声源。无台账时不提出确定内容缺陷；刻意保留原始顺序而非语言相似度。</summary>
    private static void ValidateSourceDialogue(string prompt, JsonElement source, List<string> errors, List<string> warnings)
    {
        // Each line that starts like a shot header or a timed line begins a new body. Lines before
        // the first one are ignored, and plot captions are removed.
        var bodies = new List<string>();
        foreach (var line in prompt.Replace("\r", "").Split('\n'))
        {
            var cue = line.Trim();
            if (Regex.IsMatch(cue, @"^(?:【镜头\d+｜|【\s*\d+(?:\.\d+)?\s*[-—~至]|\d+(?:\.\d+)?\s*[-—~至])")) bodies.Add("");
            // The first closing-section header alone on its line ends collection.
            if (cue is "【音效】" or "【声音与特效因果】" or "【严格限制】" or "【结束状态】" or "【尾帧落点】") break;
            if (bodies.Count > 0) bodies[bodies.Count - 1] += PlotCaption.Replace(cue, "") + "\n";
        }
        // Displayed cues are numbered by body, so their Shot is 1-based in body order.
        var displayed = bodies.SelectMany((body, i) => Cues(body, i + 1)).ToList();
        // With no source ledger, only a warning is produced, and only when the prompt contains
        // speech.
        if (source.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) { if (displayed.Count > 0) warnings.Add("未提供控制剧本的 source_dialogue，整句、声源及顺序未核验；拼接正确不代表整句发声。"); return; }
        if (source.ValueKind != JsonValueKind.Array) { errors.Add("source_dialogue 必须是本段按发言顺序的整句台账数组。"); return; }
        // Offsets accumulate text lengths. Example: rows "你好" and "再见" get offsets 0 and 2, and
        // the joined source is "你好再见".
        var expected = new List<Voice>(); var offset = 0;
        foreach (var row in source.EnumerateArray())
        {
            string Field(string k) => row.ValueKind == JsonValueKind.Object && row.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var text = Field("text"); var speaker = Field("speaker"); var kind = NormalizeKind(Field("kind"));
            // The first invalid row stops checking with a single error.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(speaker) || kind is not ("对白" or "画外音" or "系统音")) { errors.Add($"原句{expected.Count + 1}的声源、声音类型或原文无效。"); return; }
            expected.Add(new Voice(speaker, kind, text, 0, offset)); offset += text.Length;
        }
        var sourceJoined = string.Concat(expected.Select(v => v.Text)); var displayJoined = string.Concat(displayed.Select(v => v.Text));
        // If the displayed quotes, joined, appear as one contiguous run in the joined source, they
        // are walked sentence by sentence. Otherwise the pairwise comparison below is used.
        var start = sourceJoined.IndexOf(displayJoined, StringComparison.Ordinal);
        if (start >= 0 && displayJoined.Length > 0)
        {
            int expectedIndex = 0, expectedOffset = start;
            // Displayed speech that covers only part of the source is reported once.
            if (start != 0 || displayJoined.Length != sourceJoined.Length) errors.Add("本段原文覆盖不完整：请将完整原句归入一段，核对相邻段而非分配半句。");
            foreach (var actual in displayed)
            {
                while (expectedIndex + 1 < expected.Count && expectedOffset >= expected[expectedIndex + 1].Offset) expectedIndex++;
                var sourceCue = expected[expectedIndex];
                var localOffset = expectedOffset - sourceCue.Offset;
                if (localOffset > 0) errors.Add($"镜{actual.Shot:00} 原句{expectedIndex + 1}（{sourceCue.Speaker}）拆句发声：「{sourceCue.Text[..localOffset]}｜{sourceCue.Text[localOffset..]}」；整句只发一次。");
                if (actual.Speaker != sourceCue.Speaker || actual.Kind != sourceCue.Kind) errors.Add($"镜{actual.Shot:00} 原句{expectedIndex + 1}声源/类型应为（{sourceCue.Speaker}）{sourceCue.Kind}，不是（{actual.Speaker}）{actual.Kind}。");
                if (expectedOffset + actual.Text.Length > sourceCue.Offset + sourceCue.Text.Length) errors.Add($"镜{actual.Shot:00} 一条引文跨过原句{expectedIndex + 1}句末；按真实整句分别起声。");
                expectedOffset += actual.Text.Length;
            }
            return;
        }
        // Fallback compares row i with quote i, so a missing or extra quote shifts every later
        // pair and reports each one.
        for (int i = 0; i < Math.Max(expected.Count, displayed.Count); i++)
        {
            var want = i < expected.Count ? expected[i] : null;
            var got = i < displayed.Count ? displayed[i] : null;
            if (want is null || got is null || want.Text != got.Text || want.Speaker != got.Speaker || want.Kind != got.Kind)
                errors.Add($"原句{i + 1}顺序、原文、次数或声源不符：应为{(want is null ? "无额外发言" : $"（{want.Speaker}）{want.Kind}：“{want.Text}”")}；实际{(got is null ? "缺失" : $"镜{got.Shot:00}（{got.Speaker}）{got.Kind}：“{got.Text}”")}。"); 
        }
    }

    /// <summary>校验镜头时长及语速覆盖。</summary>
    private static void ValidateShotDurationsAndSpeechRates(string prompt, List<string> errors, bool enforceShotDuration, bool reserveFinalSecondTail)
    {
        // The timeline is the combat storyboard section, otherwise everything after 【时间与动作】,
        // otherwise the whole prompt. It is then cut at the first closing marker found.
        var timeline = prompt.Contains("【逐镜分镜】", StringComparison.Ordinal) ? GetSectionBody(prompt, "【逐镜分镜】", "【声音与特效因果】") : GetSectionBody(prompt, "【时间与动作】", null);
        if (string.IsNullOrEmpty(timeline)) timeline = prompt;
        foreach (var marker in new[] { "【结束状态】", "【尾帧落点】", "【音效】" }) { var stop = timeline.IndexOf(marker, StringComparison.Ordinal); if (stop >= 0) timeline = timeline[..stop]; }
        var structuredShots = Seedance25ShotHeader().IsMatch(timeline);
        // Each time interval in the timeline is treated as one shot, numbered in order from 1.
        var matches = TimeInterval().Matches(timeline);
        int shotNumber = 0, carryNumber = -1; string carrySpeaker = "";
        for (int i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            shotNumber++;
            // The shot text defaults to the line holding the timecode.
            var lineStart = timeline.LastIndexOfAny(['\r', '\n'], Math.Max(0, match.Index - 1)); lineStart = lineStart < 0 ? 0 : lineStart + 1;
            var lineEndIndex = timeline.IndexOfAny(['\r', '\n'], match.Index + match.Length); if (lineEndIndex < 0) lineEndIndex = timeline.Length;
            // Seedance headers put the speech on the lines below the header. For them the shot
            // text runs up to the line before the next timecode, and at least to the end of its own line.
            if (structuredShots) lineEndIndex = i + 1 < matches.Count ? Math.Max(lineEndIndex, timeline.LastIndexOfAny(['\r', '\n'], matches[i + 1].Index - 1)) : timeline.Length;
            var line = timeline[lineStart..lineEndIndex];
            var speechLine = PlotCaption.Replace(line, string.Empty);
            var unquotedText = QuotedSpeech().Replace(speechLine, string.Empty);
            var currentShotStart = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var declaredShotDuration = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) - currentShotStart;
            // Only the last shot may drop one second, when the plan allows it and its text says
            // the final second continues. Example: a last shot of 3-6秒 becomes 2 s.
            var finalShotTailSeconds = reserveFinalSecondTail && i == matches.Count - 1 && line.Contains("最后1秒延续本镜", StringComparison.Ordinal) ? 1.0 : 0;
            var shotDuration = Math.Max(0, declaredShotDuration - finalShotTailSeconds);
            var matchesInLine = QuotedSpeech().Matches(speechLine);
            var cues = Cues(speechLine, shotNumber);
            var carry = Carry.Match(unquotedText);
            // carryNumber starts at -1. Once a sentence is set to end at shot k, shots after the
            // starting shot up to k must each carry it: same named speaker, no new quotes.
            var ownsCarry = shotNumber <= carryNumber;
            if (ownsCarry && (!carry.Success || carry.Groups["name"].Value != carrySpeaker || matchesInLine.Count != 0)) errors.Add($"镜{shotNumber:00}须仅延续（{carrySpeaker}）的同一句原声，不重引、不换声源。");
            if (!ownsCarry && carry.Success) errors.Add($"镜{shotNumber:00}原声承接没有本段对应的完整起声及收声镜。");
            // A lip-closure line needs audible speech in the shot or a valid carry.
            if (GroupedLipClosure().IsMatch(unquotedText) && matchesInLine.Count == 0 && (!ownsCarry || !carry.Success)) errors.Add($"镜{shotNumber:00}没有可听语言或已绑定的原声，不得写集合闭口句。");
            var ends = EndsAt.Match(unquotedText);
            var ownedShotDuration = shotDuration;
            if (ends.Success)
            {
                var endNumber = int.Parse(ends.Groups["n"].Value, CultureInfo.InvariantCulture);
                // A spanning sentence needs exactly one named cue, must not start inside another
                // carry, and must end at a later shot that exists. Example: shot 2 at 2-4秒 ending
                // at shot 4 (…-8秒) gets 6 s for its rate check.
                if (ownsCarry || cues.Count != 1 || cues[0].Speaker.Length == 0 || endNumber <= shotNumber || endNumber > matches.Count) errors.Add($"镜{shotNumber:00}跨镜原声必须从唯一整句起声，并在本段后续镜末收声。");
                else { carryNumber = endNumber; carrySpeaker = cues[0].Speaker; ownedShotDuration = double.Parse(matches[endNumber - 1].Groups[2].Value, CultureInfo.InvariantCulture) - currentShotStart; }
            }
            // The rate check uses the owned span, so a carried sentence is measured over all its
            // shots.
            if (matchesInLine.Count > 0) ValidateSpeechRate(speechLine, matchesInLine, ownedShotDuration, shotNumber, errors);
            if (enforceShotDuration)
            {
                // A final tail shot declared at 1 s or less has no length limits at all.
                if (finalShotTailSeconds > 0 && declaredShotDuration <= 1.001) continue;
                if (SpecialLongOrCombatMarker().IsMatch(unquotedText)) continue;
                // Shots under 0.5 s are rejected unless a combat or long-take marker exempted them
                // above.
                if (shotDuration < .499) errors.Add($"第 {shotNumber} 个普通镜头少于 0.5 秒；无法形成可读视觉节拍");
                if (matchesInLine.Count > 0)
                {
                    // A speech shot over 4 s must be justified by its slowest plausible reading:
                    // letters ÷ rate + pauses. Example: 10 chars with no punctuation at 5.5 need
                    // about 1.82 s, so a 5 s shot fails; with a 2.0 rate they need 5 s, and 5 s
                    // passes.
                    var slowest = VerySlowSpeechMarker().IsMatch(speechLine) ? 2.0 : SlowDramaticSpeechMarker().IsMatch(speechLine) ? 3.5 : 5.5;
                    var required = cues.Sum(v => v.Text.Count(char.IsLetterOrDigit) / slowest + EstimatePunctuationPause(v.Text));
                    if (shotDuration > 4.001 && shotDuration > required + .5) errors.Add($"镜{shotNumber:00}超过4秒但没有相应的自然整句表演时长；调整画面，不截断原句。");
                }
                else if (KeyHeldBeatMarker().IsMatch(unquotedText)) { if (shotDuration > 4.001) errors.Add($"第 {shotNumber} 个关键情绪、重大揭示或有意停留镜头超过 4.0 秒"); }
                else if (structuredShots) { if (shotDuration > 4.001) errors.Add($"第 {shotNumber} 个普通镜头超过 4.0 秒；长镜头或复杂连续动作须有明确依据"); }
                else if (shotDuration > 4.001) errors.Add($"第 {shotNumber} 个普通镜头超过 4.0 秒；长镜头或复杂连续动作须有明确依据");
            }
        }
    }

    private static void ValidateSpeechRate(string line, MatchCollection speechMatches, double shotDuration, int shotNumber, List<string> errors)
    {
        // Characters are counted across every quote on the line using char.IsLetterOrDigit, so
        // punctuation is excluded and Chinese characters count.
        int utteranceCharacters = 0; double estimatedPauseSeconds = 0;
        foreach (Match speech in speechMatches)
        {
            var utterance = speech.Groups[1].Value;
            utteranceCharacters += utterance.Count(char.IsLetterOrDigit);
            estimatedPauseSeconds += EstimatePunctuationPause(utterance);
        }
        // Quotes holding no letters or digits, such as "……", skip the rate check.
        if (utteranceCharacters == 0) return;
        var availableSpeechSeconds = shotDuration - estimatedPauseSeconds;
        if (availableSpeechSeconds <= .1) { errors.Add($"第 {shotNumber} 个说话镜头的标点停顿预算已超过可用时长"); return; }
        // Example: 12 chars with "，" and "。" give 0.425 s of pauses. In a 2 s shot that leaves
        // 1.575 s, or about 7.62 chars/s, which passes the default 8.0 but fails the voice-over
        // 7.0.
        var observed = utteranceCharacters / availableSpeechSeconds;
        double maximum = 8.0; string basis = "普通对白通常为 6—7 字/秒";
        // Tiers are tried in this order, so a line with both a slow and a rapid marker gets the
        // slow limit.
        if (VerySlowSpeechMarker().IsMatch(line)) { maximum = 3.5; basis = "低于 3.5 字/秒必须有明确的哽咽、犹豫、重伤或戏剧停顿依据"; }
        else if (SlowDramaticSpeechMarker().IsMatch(line)) { maximum = 5.0; basis = "悲痛、震惊、庄重或重大揭示应为 3.5—4.5 字/秒"; }
        else if (RapidSpeechMarker().IsMatch(line)) { maximum = 8.5; basis = "紧张争执、快速交锋应为 7—8 字/秒"; }
        else if (VoiceOverSpeechMarker().IsMatch(line)) { maximum = 7.0; basis = "平静旁白或普通画外音应为 5.5—6.5 字/秒"; }
        if (observed > maximum + .001) errors.Add($"第 {shotNumber} 个说话镜头语速过快（约 {observed:F2} 字/秒）；{basis}，不得抢读或压缩原文");
    }

    private static double EstimatePunctuationPause(string utterance)
    {
        double pauseSeconds = 0;
        for (var i = 0; i < utterance.Length; i++)
        {
            var current = utterance[i];
            // Commas add 0.15 s and sentence ends 0.275 s. A run of … or of one dash character
            // adds 0.6 s once. Example: "好……走！" gives 0.6 + 0.275 = 0.875.
            if (current is ',' or '，' or '、') { pauseSeconds += .15; continue; }
            if (current is '。' or '!' or '！' or ';' or '；' or '?' or '？') { pauseSeconds += .275; continue; }
            if (current == '…') { pauseSeconds += .6; while (i + 1 < utterance.Length && utterance[i + 1] == '…') i++; continue; }
            if (current is '–' or '—') { pauseSeconds += .6; while (i + 1 < utterance.Length && utterance[i + 1] == current) i++; continue; }
        }
        return pauseSeconds;
    }

    /// <summary>
    /// Counts occurrences from how much the string shrinks when they are removed. Example: a 6-char
    /// token whose removal shortens the text by 12 occurs twice.
    /// </summary>
    private static int Count(string value, string token) => (value.Length - value.Replace(token, "", StringComparison.Ordinal).Length) / token.Length;
}
