/*
 * Checks a generated storyboard prompt against a per-plan contract read from a JSON routing
 * document, and returns each rule it breaks as a Chinese error message. Validate reads the
 * contract for the named plan and checks counts and duration. It then sends the prompt either to
 * the six-section combat checker or to one plan-specific checker. After that it runs the caption,
 * audio-label, voice-over, speech-speed, lip-closure and per-shot duration and speech-rate checks
 * on every prompt. All checkers append to one shared error list instead of stopping, so a single
 * call reports every problem it can find.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galretor.AiComicDrama;

internal static partial class StoryboardValidator
{
    /// <summary>
    /// Matches a plot caption written as the label, a full-width colon and non-empty text in
    /// Chinese curly quotes on one line. Besides deciding which no-caption wording is required, it
    /// is stripped from lines before quoted speech is searched for, so caption text is never
    /// counted as dialogue.
    /// </summary>
    private static readonly Regex PlotCaption = new("剧情字幕：“[^”\\r\\n]+”", RegexOptions.Compiled);

    /// <summary>
    /// routing must be a JSON object whose "plans" member holds a contract named after plan;
    /// otherwise the call returns only the missing-contract error, even for an empty prompt. Once a
    /// contract is found, every applicable check runs, and the outcome is valid only when the error
    /// list stays empty. storyboard_audio_max_references and final_second_tail are read with
    /// GetProperty, so they must be present in the routing and the contract.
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
        System.Text.Json.JsonElement routing = default)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(prompt)) errors.Add("提示词正文为空");
        if (routing.ValueKind != System.Text.Json.JsonValueKind.Object || !routing.GetProperty("plans").TryGetProperty(plan, out var contract))
            return new ValidationOutcome(false, new[] { "当前 Skill 未提供该方案的校验合同" }, null);
        // The audio cap is read from the routing as a whole, not from the plan contract; with a
        // cap of 2, counts 0, 1 and 2 pass.
        var maxReferenceAudios = routing.GetProperty("storyboard_audio_max_references").GetInt32();
        if (referenceAudios < 0 || referenceAudios > maxReferenceAudios) errors.Add($"人物参考音频必须为 0—{maxReferenceAudios} 个");
        // Each duration bound is applied only when the contract defines it. min_duration and
        // max_duration include the bound itself, while min_duration_exclusive rejects a duration
        // equal to the bound.
        if (contract.TryGetProperty("min_duration", out var minimumDuration) && durationSeconds < minimumDuration.GetDouble()) errors.Add($"生成段时长不得少于 {minimumDuration} 秒");
        if (contract.TryGetProperty("min_duration_exclusive", out var exclusiveMinimumDuration) && durationSeconds <= exclusiveMinimumDuration.GetDouble()) errors.Add($"生成段时长必须大于 {exclusiveMinimumDuration} 秒");
        if (contract.TryGetProperty("max_duration", out var maximumDuration) && durationSeconds > maximumDuration.GetDouble()) errors.Add($"生成段时长不得超过 {maximumDuration} 秒");
        // Negative image counts are always rejected. The cap and the exact count apply only when
        // the contract defines them, and both can fail together.
        if (referenceImages < 0 || (contract.TryGetProperty("max_reference_images", out var imageCap) && referenceImages > imageCap.GetInt32())) errors.Add("参考图片数量超出当前 Skill 方案上限");
        if (contract.TryGetProperty("exact_reference_images", out var exactImages) && referenceImages != exactImages.GetInt32()) errors.Add($"参考图片数量必须精确为 {exactImages} 张");
        // Rejects NaN, infinity and any fraction beyond a millionth, so 6.0000001 passes as whole
        // while 5.5 fails.
        if (double.IsNaN(durationSeconds) || double.IsInfinity(durationSeconds) || Math.Abs(durationSeconds - Math.Round(durationSeconds)) > 0.000001)
            errors.Add("每个生成段的最终总时长必须为整数秒");
        // A blank intensity means not_applicable, and other values are trimmed and lower-cased, so
        // " High_Energy " becomes high_energy. An unknown value adds an error but validation
        // continues, treating it as not high energy.
        var intensity = string.IsNullOrWhiteSpace(combatIntensity) ? "not_applicable" : combatIntensity.Trim().ToLowerInvariant();
        if (intensity is not ("not_applicable" or "ordinary" or "high_energy")) errors.Add("combat_intensity 必须是 not_applicable、ordinary 或 high_energy");
        // The six-section layout is chosen either by high-energy combat or by the prompt already
        // containing the shot-by-shot heading, whatever the plan. In that case the plan switch is
        // skipped and only the combat checker applies structure rules.
        var sixSection = intensity == "high_energy" || prompt.Contains("【逐镜分镜】", StringComparison.Ordinal);
        if (sixSection)
            ValidateCombatSixSection(plan, prompt, referenceImages, durationSeconds, intensity == "high_energy", contactSheetWidth, contactSheetHeight, storyboardVideoRatio, errors, allowContactSheetDimensionDefect, contract);
        else switch (plan)
        {
            case "standard_text":
                ValidateText(prompt, referenceImages, durationSeconds, errors); break;
            case "seedance_2_5_text":
                ValidateSeedance25Text(prompt, referenceImages, durationSeconds, errors); break;
            case "one_image_contact_sheet":
                // Panel limits come from the contract, and GetProperty requires both members for
                // this plan.
                ValidateOneImage(prompt, referenceImages, durationSeconds, contract.GetProperty("min_panels").GetInt32(), contract.GetProperty("max_panels").GetInt32(), errors); break;
            case "first_frame_open":
                ValidateFrameAnchor(prompt, referenceImages, durationSeconds, false, errors); break;
            case "first_last_frame":
                ValidateFrameAnchor(prompt, referenceImages, durationSeconds, true, errors); break;
            // An unknown plan still has a contract here, because the lookup above succeeded, so
            // this error only concerns the plan name.
            default:
                errors.Add("plan 必须是 standard_text、one_image_contact_sheet、seedance_2_5_text、first_frame_open 或 first_last_frame");
                break;
        }

        var finalSecondTail = contract.GetProperty("final_second_tail").GetBoolean();
        // These checks run for every plan and layout after the structural checks, all appending to
        // the same list.
        ValidateCaptionPolicy(prompt, errors);
        ValidateClientVisibleAudio(prompt, errors);
        ValidateVoiceOverTone(prompt, errors);
        ValidateClientVisibleSpeechSpeed(prompt, errors);
        ValidateGroupedLipClosure(prompt, errors);
        // Per-shot duration limits are skipped for six-section prompts and for the two
        // frame-anchor plans; speech-rate checks still run for them.
        ValidateShotDurationsAndSpeechRates(
            prompt,
            errors,
            enforceShotDuration: !sixSection && plan is not ("first_frame_open" or "first_last_frame"),
            reserveFinalSecondTail: finalSecondTail);
        return new ValidationOutcome(errors.Count == 0, errors, null);
    }

    /// <summary>
    /// Fixed headings of the combat layout, in required order. Each body runs to the next heading,
    /// and the last runs to the end of the prompt.
    /// </summary>
    private static readonly string[] CombatSixSections = { "【视频目标】", "【核心运镜铁律】", "【人物与空间锁定】", "【逐镜分镜】", "【声音与特效因果】", "【负面限制】" };

    /// <summary>
    /// Headings required, once each and in this order, for the one-image contact-sheet plan.
    /// </summary>
    private static readonly string[] OneImageSections = { "【静态图片对应关系】", "【整体风格】", "【时间与动作】", "【音效】", "【严格限制】" };

    /// <summary>
    /// Headings for the first-frame plan; they differ from the first-last-frame set only in the
    /// third heading, which names the end state.
    /// </summary>
    private static readonly string[] FirstFrameSections = { "【整体风格】", "【时间与动作】", "【结束状态】", "【音效】", "【严格限制】" };

    /// <summary>
    /// Headings for the first-last-frame plan, whose third heading names the last-frame landing
    /// point.
    /// </summary>
    private static readonly string[] FirstLastFrameSections = { "【整体风格】", "【时间与动作】", "【尾帧落点】", "【音效】", "【严格限制】" };

    /// <summary>
    /// Validates the six-section layout. It needs image mappings followed directly by the
    /// video-goal heading, and each heading present once, in order, with a non-empty body. High
    /// energy adds the full-speed camera wording. Shot headers need three camera brackets and
    /// continuous timing. Contact-sheet plans also need a shot count within the contract's panel
    /// range.
    /// </summary>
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
        System.Text.Json.JsonElement contract)
    {
        // Passing the first heading means the line right after the last image mapping must be
        // exactly that heading, not a style line.
        ValidateLeadingImageMappings(prompt, referenceImages, errors, "【视频目标】");

        // Holds the furthest heading position seen so far. A missing heading leaves it unchanged,
        // so one missing heading does not also cause an order error for the next.
        var lastHeadingIndex = -1;
        foreach (var heading in CombatSixSections)
        {
            var index = prompt.IndexOf(heading, StringComparison.Ordinal);
            if (index < 0) errors.Add($"高燃战斗六段式缺少固定部分 {heading}");
            else if (index <= lastHeadingIndex) errors.Add("高燃战斗六段式固定标题顺序错误");
            lastHeadingIndex = Math.Max(lastHeadingIndex, index);
            // Count reports non-overlapping occurrences, so a duplicated heading fails here even
            // though IndexOf above only sees the first.
            if (Count(prompt, heading) != 1) errors.Add($"{heading} 必须且只能出现一次");
        }

        // 六个固定部分均不得留空；最后一节延伸到文本结尾。
        for (var index = 0; index < CombatSixSections.Length; index++)
        {
            var heading = CombatSixSections[index];
            var next = index + 1 < CombatSixSections.Length ? CombatSixSections[index + 1] : null;
            if (prompt.Contains(heading, StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(GetSectionBody(prompt, heading, next)))
                errors.Add($"{heading} 下方不得为空");
        }

        if (requireFullSpeed)
        {
            // Only the camera-rule section is searched, so the required wording elsewhere in the
            // prompt does not count.
            var motion = GetSectionBody(prompt, "【核心运镜铁律】", "【人物与空间锁定】");
            if (!motion.Contains("全程只使用快速运镜", StringComparison.Ordinal))
                errors.Add("高燃战斗的【核心运镜铁律】必须明确：全程只使用快速运镜");
            // Each slow-motion term must appear in the section so that the prompt names it as
            // banned; the check only tests that the text contains it.
            foreach (var token in new[] { "慢推", "慢拉", "慢摇", "慢移", "慢绕", "慢升降", "慢动作", "渐慢", "速度坡降", "漂浮" })
                if (!motion.Contains(token, StringComparison.Ordinal))
                    errors.Add($"高燃战斗的【核心运镜铁律】必须明确禁止 {token}");
            if (!motion.Contains("一种主要运镜", StringComparison.Ordinal))
                errors.Add("高燃战斗的【核心运镜铁律】必须规定每个镜头只使用一种主要运镜");
        }

        var shots = GetSectionBody(prompt, "【逐镜分镜】", "【声音与特效因果】");
        // Headers are found only inside the shot-by-shot body, at a line start, as a bracketed
        // time range such as 【0-1.5秒】, with start and end captured.
        var shotHeaders = CombatShotHeader().Matches(shots);
        if (shotHeaders.Count == 0)
            errors.Add("【逐镜分镜】至少需要一个带连续时间码的真实编辑镜头");
        else
        {
            foreach (Match h in shotHeaders)
            {
                // The header's line runs from the header match to the next line break or the end
                // of the section.
                var lineEnd = shots.IndexOfAny(['\r', '\n'], h.Index + h.Length);
                if (lineEnd < 0) lineEnd = shots.Length;
                var line = shots[h.Index..lineEnd];
                // The pattern is anchored at the start of that line, so the three brackets must
                // follow the time range directly, with only whitespace between.
                if (!CombatShotWithThreeCameraBrackets().IsMatch(line))
                    errors.Add($"镜头 {h.Value.Trim()} 后必须依次写 [景深][拍摄角度][景别与单一主要运镜]");
            }

            ValidateCombatShotTiming(shotHeaders, duration, errors);
            if (plan == "one_image_contact_sheet" && (shotHeaders.Count < contract.GetProperty("min_panels").GetInt32() || shotHeaders.Count > contract.GetProperty("max_panels").GetInt32()))
                errors.Add("一张图高燃分镜镜头数须符合当前 Skill 宫格范围，与母图一一对应");
        }
    }

    /// <summary>
    /// Requires the first shot to start at zero and each shot to end after it starts. Each must
    /// begin where the previous ended, within 0.001 s, and the last must end within 0.05 s of the
    /// declared duration. Headers 0-1.5秒, 1.5-4秒 and 4-6秒 pass for 6 seconds, while 1.6-4秒 as the
    /// second reports a gap between shots 1 and 2. The caller passes at least one header, so the
    /// first and last indexes exist.
    /// </summary>
    private static void ValidateCombatShotTiming(MatchCollection shotHeaders, double declaredDuration, List<string> errors)
    {
        var intervals = shotHeaders
            .Select(match => (
                Start: double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                End: double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)))
            .ToList();
        if (Math.Abs(intervals[0].Start) > 0.001) errors.Add("高燃战斗逐镜时间码必须从 0.0 秒开始");
        for (var index = 0; index < intervals.Count; index++)
        {
            if (intervals[index].End <= intervals[index].Start) errors.Add($"高燃战斗第 {index + 1} 个镜头的终点必须大于起点");
            if (index > 0 && Math.Abs(intervals[index].Start - intervals[index - 1].End) > 0.001) errors.Add($"高燃战斗第 {index} 与第 {index + 1} 个镜头时间码不连续");
        }
        if (Math.Abs(intervals[^1].End - declaredDuration) > 0.05) errors.Add("高燃战斗最后镜头时间点必须精确覆盖声明总时长");
    }

    /// <summary>
    /// Checks the plain-text plan: image mappings followed by a four-phrase style line, the exact
    /// closing no-BGM phrase, three camera brackets on every timed line, no field-style labels, and
    /// continuous timing across all time ranges in the prompt.
    /// </summary>
    private static void ValidateText(string prompt, int referenceImages, double duration, List<string> errors)
    {
        ValidateLeadingImageMappings(prompt, referenceImages, errors);

        var hasPlotCaption = HasPlotCaption(prompt);
        // With a plot caption the prompt must ban only extra captions; without one it bans
        // captions altogether. Trailing whitespace is ignored.
        var ending = hasPlotCaption ? "（不要BGM，不要额外字幕）" : "（不要BGM，不要字幕）";
        if (!prompt.TrimEnd().EndsWith(ending, StringComparison.Ordinal)) errors.Add($"结尾必须精确为{ending}");
        // Every line holding a time interval is a timed shot and needs its own three brackets.
        if (!ThreeCameraBrackets().IsMatch(prompt) || prompt.Split('\n').Any(line => TimeInterval().IsMatch(line) && !ThreeCameraBrackets().IsMatch(line)))
            errors.Add("每个时间镜头应使用 [景深][明确拍摄角度][景别与运镜] 三个连续镜头括号");
        // Brackets must hold content only, so any bracket opening with one of these field labels
        // is rejected.
        foreach (var token in new[] { "[景深：", "[镜头：", "[景别：", "[机位：", "[运镜：", "[焦点：" })
            if (prompt.Contains(token, StringComparison.Ordinal)) errors.Add($"不得使用字段式镜头标签 {token}");
        ValidateTiming(prompt, duration, errors);
    }

    /// <summary>
    /// Checks the Seedance 2.5 plan. After the image mappings and the style line come the global
    /// visual line, the global sound line and then the shot headers, with nothing between. Each
    /// shot block must hold composition, camera move, action, optional dialogue and limits in that
    /// order, each once and non-empty.
    /// </summary>
    private static void ValidateSeedance25Text(string prompt, int referenceImages, double duration, List<string> errors)
    {
        ValidateLeadingImageMappings(prompt, referenceImages, errors);

        var headers = Seedance25ShotHeader().Matches(prompt);
        var lines = prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        var visualIndex = Array.FindIndex(lines, line => line.StartsWith("【全局视觉】：", StringComparison.Ordinal));
        var audioIndex = Array.FindIndex(lines, line => line.StartsWith("【全局声音限制】：", StringComparison.Ordinal));
        // With 2 reference images the non-empty lines begin image1, image2 and the style line, so
        // the visual line must be at index 3 and the sound line at index 4.
        if (visualIndex != referenceImages + 1 || audioIndex != visualIndex + 1)
            errors.Add("四短语风格行后必须依次写【全局视觉】：和【全局声音限制】：");
        foreach (var prefix in new[] { "【全局视觉】：", "【全局声音限制】：" })
        {
            var lineMatches = lines.Where(line => line.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            // When no line matches, the length test short-circuits, so the slice of a missing line
            // is never taken.
            if (lineMatches.Length != 1 || string.IsNullOrWhiteSpace(lineMatches[0][prefix.Length..]))
                errors.Add($"{prefix} 必须且只能出现一次，内容不得为空");
        }
        // The sound line must use the same caption-dependent wording as the ending: only extra
        // captions are banned when a plot caption exists.
        if (audioIndex >= 0)
        {
            var hasPlotCaption = HasPlotCaption(prompt);
            var expectedAudio = hasPlotCaption ? "不要额外字幕" : "不要字幕";
            if (!lines[audioIndex].Contains(expectedAudio, StringComparison.Ordinal)) errors.Add($"【全局声音限制】必须包含{expectedAudio}");
        }

        var hasCaption = HasPlotCaption(prompt);
        var ending = hasCaption ? "（不要BGM，不要额外字幕）" : "（不要BGM，不要字幕）";
        if (!prompt.TrimEnd().EndsWith(ending, StringComparison.Ordinal)) errors.Add($"结尾必须精确为{ending}");

        // Without headers the shots cannot be located, so the per-shot and timing checks are
        // skipped.
        if (headers.Count == 0)
        {
            errors.Add("Seedance 2.5文字分镜必须使用【镜头01｜0-X秒｜50mm】标题");
            return;
        }
        // A line that starts with the shot label but fails the header pattern makes this count
        // differ from the header count, so malformed headers are reported here. When the sound
        // line is missing, the first line is tested as the header instead.
        var shotLines = lines.Where(line => line.StartsWith("【镜头", StringComparison.Ordinal)).ToArray();
        if (shotLines.Length != headers.Count || audioIndex + 1 >= lines.Length || !Seedance25ShotHeader().IsMatch(lines[audioIndex + 1]))
            errors.Add("全局声音限制后必须开始镜头；每个镜头标题必须包含编号、时间区间和焦段");

        for (var index = 0; index < headers.Count; index++)
        {
            var header = headers[index];
            // Header numbers are two digits and must run 01, 02 and onward, matching their
            // position.
            if (!int.TryParse(header.Groups[1].Value, out var number) || number != index + 1)
                errors.Add($"第 {index + 1} 个分镜编号必须从01连续递增");
            var start = double.Parse(header.Groups[2].Value, CultureInfo.InvariantCulture);
            var end = double.Parse(header.Groups[3].Value, CultureInfo.InvariantCulture);
            if (end <= start) errors.Add($"第 {index + 1} 个镜头终点必须大于起点");
            // A shot's fields run from the end of its header to the next header. For the last shot
            // they run to the end of the prompt, so the closing phrase falls inside its block.
            var next = index + 1 < headers.Count ? headers[index + 1].Index : prompt.Length;
            var fields = prompt[(header.Index + header.Length)..next]
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();
            // lastPosition records where the previous present field sat, and a field at or before
            // it is out of order. The optional dialogue field is skipped when absent, so leaving
            // it out does not break the order of the others.
            var lastPosition = -1;
            foreach (var prefix in new[] { "构图：", "运镜：", "主体动作：", "对白/声音：", "限制：" })
            {
                var items = fields.Select((line, fieldIndex) => (line, fieldIndex)).Where(field => field.line.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
                if (prefix == "对白/声音：" && items.Length == 0) continue;
                if (items.Length != 1 || string.IsNullOrWhiteSpace(items[0].line[prefix.Length..]))
                    errors.Add($"第 {index + 1} 个镜头的{prefix}必须且只能出现一次，内容不得为空");
                else
                {
                    if (items[0].fieldIndex <= lastPosition) errors.Add($"第 {index + 1} 个镜头字段必须按构图、运镜、主体动作、可选对白/声音、限制排序");
                    lastPosition = items[0].fieldIndex;
                }
            }
            // These labels belong to the older nine-field layout and are reported even when the
            // five current fields are also present.
            if (fields.Any(line => line.StartsWith("焦段：", StringComparison.Ordinal)
                || line.StartsWith("光圈/景深：", StringComparison.Ordinal)
                || line.StartsWith("机位：", StringComparison.Ordinal)
                || line.StartsWith("主体动作/表情：", StringComparison.Ordinal)))
                errors.Add($"第 {index + 1} 个镜头使用了旧版九字段格式");
        }
        ValidateTiming(prompt, duration, errors);
    }

    private static void ValidateLeadingImageMappings(
        string prompt,
        int referenceImages,
        List<string> errors,
        string? expectedLineAfterMappings = null)
    {
        // A negative count is already reported by Validate, so no mapping rules are applied.
        if (referenceImages < 0) return;
        var lines = prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToArray();
        // Counted over the whole prompt, so a stray line starting with image anywhere breaks the
        // count check below.
        var mappingLines = lines.Where(line => line.StartsWith("image", StringComparison.Ordinal)).ToArray();
        // The @ check ignores case, while mapping lines must start with lower-case image.
        if (lines.Any(line => line.StartsWith("@image", StringComparison.OrdinalIgnoreCase)))
            errors.Add("图片引用须使用 image1 ：（正式资产名），不得添加 @");
        if (referenceImages == 0)
        {
            if (mappingLines.Length > 0) errors.Add("参考图片数量为 0 时不得写 image映射");
            if (lines.Length > 0)
            {
                if (expectedLineAfterMappings is null && !FourPhraseStyleLine().IsMatch(lines[0])) errors.Add("零参考图时首个非空行必须为四短语风格行");
                else if (expectedLineAfterMappings is not null && lines[0] != expectedLineAfterMappings) errors.Add($"零参考图时首个非空行必须是 {expectedLineAfterMappings}");
            }
            return;
        }

        if (lines.Length == 0 || !ImageMappingLine().IsMatch(lines[0]))
            errors.Add($"参考图片数量为 {referenceImages} 时，首个非空行必须是 image1 ：（参考图对应名称）");
        for (var number = 1; number <= referenceImages; number++)
        {
            // When lines run out, each missing mapping is reported separately.
            if (number - 1 >= lines.Length)
            {
                errors.Add($"首部图片映射缺少 image{number} ：（对应名称）");
                continue;
            }

            var match = ImageMappingLine().Match(lines[number - 1]);
            if (!match.Success)
                errors.Add($"首部图片映射第 {number} 行必须连续编号为 image{number} ：（对应名称）");
            else
            {
                if (!int.TryParse(match.Groups[1].Value, out var imageNumber) || imageNumber != number)
                    errors.Add($"首部图片映射第 {number} 行必须连续编号为 image{number} ：（对应名称）");
                // The pattern needs at least one character in the name but accepts spaces only, so
                // this catches a blank name.
                if (string.IsNullOrWhiteSpace(match.Groups[2].Value))
                    errors.Add($"image{number} 的参考图对应名称不得为空");
            }
        }

        if (mappingLines.Length != referenceImages)
            errors.Add($"首部 image 映射数量必须与参考图片数量 {referenceImages} 完全一致，实际为 {mappingLines.Length}");
        if (lines.Length <= referenceImages)
            errors.Add(expectedLineAfterMappings is null ? "最后一条 image 映射后必须立即写四短语风格行" : $"最后一条 image 映射后必须立即写 {expectedLineAfterMappings}");
        else if (expectedLineAfterMappings is null && !FourPhraseStyleLine().IsMatch(lines[referenceImages]))
            errors.Add("最后一条 image 映射后必须立即写四短语风格行");
        else if (expectedLineAfterMappings is not null && lines[referenceImages] != expectedLineAfterMappings)
            errors.Add($"最后一条 image 映射后必须立即写 {expectedLineAfterMappings}");
    }

    /// <summary>
    /// Checks the one-image contact-sheet plan. It needs an opening sentence before any heading,
    /// five headings once each and in order, and an exact strict-limits body. Panel entries must
    /// fall within the contract range, numbered 01 onward with four camera brackets after each
    /// colon. Internal-only headings are barred, and timing must be continuous across the prompt.
    /// </summary>
    private static void ValidateOneImage(string prompt, int referenceImages, double duration, int minPanels, int maxPanels, List<string> errors)
    {
        var lastHeadingIndex = -1;
        foreach (var heading in OneImageSections)
        {
            var index = prompt.IndexOf(heading, StringComparison.Ordinal);
            if (index < 0) errors.Add($"缺少固定部分 {heading}");
            else if (index <= lastHeadingIndex) errors.Add("六部分顺序错误");
            lastHeadingIndex = Math.Max(lastHeadingIndex, index);
            if (Count(prompt, heading) != 1) errors.Add($"{heading} 必须且只能出现一次");
        }
        // The prompt must open with text, so a first non-blank character of 【 means the generation
        // sentence is missing.
        if (prompt.TrimStart().StartsWith("【", StringComparison.Ordinal)) errors.Add("缺少开头生成句");

        var strict = prompt.IndexOf("【严格限制】", StringComparison.Ordinal);
        // Everything after the strict-limits heading, trimmed, must equal the caption-dependent
        // sentence, so any text appended after it fails.
        if (strict >= 0 && prompt[(strict + "【严格限制】".Length)..].Trim() != (HasPlotCaption(prompt) ? "不要BGM，不要额外字幕。" : "不要BGM，不要字幕。"))
            errors.Add("【严格限制】下方必须且只能写：" + (HasPlotCaption(prompt) ? "不要BGM，不要额外字幕。" : "不要BGM，不要字幕。"));
        // Entries are read only from the time-and-action section, up to the sound-effects heading.
        var entries = TimeEntry().Matches(GetSectionBody(prompt, "【时间与动作】", "【音效】"));
        if (entries.Count < minPanels || entries.Count > maxPanels) errors.Add($"【时间与动作】必须包含 {minPanels}—{maxPanels} 条对应分镜；一格严格对应一个真实剪辑镜头的首帧，不得用伪切镜凑足六格");
        for (var i = 0; i < entries.Count; i++)
        {
            var match = entries[i];
            if (!int.TryParse(match.Groups[1].Value, out var value) || value != i + 1) errors.Add($"本段第 {i + 1} 个对应分镜编号必须从01连续递增，与母图格号一致");
            // Group 2 is the rest of the line after the colon, and the four brackets must start
            // it. The message labels the entry by its text before the first colon, such as 对应分镜03.
            if (!FourCameraBrackets().IsMatch(match.Groups[2].Value))
                errors.Add($"{match.Groups[0].Value.Split(':', '：')[0]} 冒号后必须先写四个独立镜头括号");
        }
        foreach (var forbidden in new[] { "【人物与场景锁定】", "【人物、场景与道具锁定】", "【空间与轴线连续】", "【光效文字定义】", "B01" })
            if (prompt.Contains(forbidden, StringComparison.Ordinal)) errors.Add($"客户提示词不得包含 {forbidden}");
        ValidateTiming(prompt, duration, errors);
    }

    /// <summary>
    /// Checks the two frame-anchor plans, which describe one continuous take. Each needs an exact
    /// lead sentence naming the duration, five headings in order, one four-phrase style line, and
    /// timed action lines with four camera brackets. It also needs a concrete end section, the
    /// strict-limits sentence as the final text, and none of the cut or transition words.
    /// hasLastFrame switches the lead sentence, the third heading and the last-frame wording
    /// checks.
    /// </summary>
    private static void ValidateFrameAnchor(string prompt, int referenceImages, double duration, bool hasLastFrame, List<string> errors)
    {
        var label = hasLastFrame ? "首尾帧闭环" : "首帧开放演绎";
        var requiredSections = hasLastFrame ? FirstLastFrameSections : FirstFrameSections;
        // The duration is printed without decimals, so 6 gives 6秒 and 5.6 would give 6; Validate
        // separately reports any non-whole duration.
        var requiredLead = hasLastFrame
            ? $"生成一段{duration.ToString("0", CultureInfo.InvariantCulture)}秒的单个连续镜头，以已上传首帧作为起点，以已上传尾帧作为终点。"
            : $"生成一段{duration.ToString("0", CultureInfo.InvariantCulture)}秒的单个连续镜头，以已上传图片作为首帧。";
        if (!prompt.TrimStart().StartsWith(requiredLead, StringComparison.Ordinal)) errors.Add($"{label}必须以精确生成句开头：{requiredLead}");

        var last = -1;
        foreach (var heading in requiredSections)
        {
            var index = prompt.IndexOf(heading, StringComparison.Ordinal);
            if (index < 0) errors.Add($"缺少固定部分 {heading}");
            else if (index <= last) errors.Add($"{label}固定部分顺序错误");
            last = Math.Max(last, index);
            if (Count(prompt, heading) != 1) errors.Add($"{heading} 必须且只能出现一次");
        }
        // Lines are trimmed and blanks dropped, so exactly one non-empty line must remain in the
        // style section.
        var styleLines = GetSectionBody(prompt, "【整体风格】", "【时间与动作】").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (styleLines.Length != 1 || !FourPhraseStyleLine().IsMatch(styleLines[0]))
            errors.Add("【整体风格】必须且只能包含一条四短语风格约束");
        // Every non-empty line in the action section counts as a timed stage, so a free-text note
        // there is reported as missing brackets.
        var actionLines = GetSectionBody(prompt, "【时间与动作】", hasLastFrame ? "【尾帧落点】" : "【结束状态】")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (actionLines.Length == 0) errors.Add("【时间与动作】至少需要一条连续时间动作");
        foreach (var line in actionLines)
            if (!FrameTimedCameraBrackets().IsMatch(line))
                errors.Add("首帧/首尾帧的每条时间动作必须在冒号后依次写 [景深][视角][景别][运镜]");
        // Only the final stage is required to mention the last frame.
        if (hasLastFrame && actionLines.Length > 0 && !actionLines[^1].Contains("尾帧", StringComparison.Ordinal))
            errors.Add("首尾帧闭环的最后时间阶段必须明确自然减速并对齐尾帧");

        var endHeading = hasLastFrame ? "【尾帧落点】" : "【结束状态】";
        var end = GetSectionBody(prompt, endHeading, "【音效】").Trim();
        // An end text shorter than eight UTF-16 characters is treated as too vague to name a
        // visible end point.
        if (end.Length < 8) errors.Add($"{endHeading}必须写出具体可见落点");
        if (hasLastFrame && !end.Contains("尾帧", StringComparison.Ordinal)) errors.Add("【尾帧落点】必须明确写出最终对齐尾帧");
        // GenericEndState matches only when the whole end text is one of the generic phrases plus
        // optional closing punctuation, so a longer description containing them passes.
        if (!hasLastFrame && GenericEndState().IsMatch(end)) errors.Add("【结束状态】不得只写自然结束、完成动作或保持一致");

        // With no next heading the body runs to the end of the prompt, so any text after the
        // sentence fails both this and the ending check.
        var strict = GetSectionBody(prompt, "【严格限制】", null).Trim();
        var expectedStrict = HasPlotCaption(prompt) ? "不要BGM，不要额外字幕。" : "不要BGM，不要字幕。";
        if (strict != expectedStrict) errors.Add($"【严格限制】下方必须且只能写：{expectedStrict}");
        if (!prompt.TrimEnd().EndsWith(expectedStrict, StringComparison.Ordinal)) errors.Add($"提示词必须精确结束于：{expectedStrict}");
        foreach (var forbidden in new[] { "@image", "硬切", "跳切", "切到", "转场到", "第二地点", "闪现", "瞬间换装", "无动机溶解", "蒙太奇" })
            if (prompt.Contains(forbidden, StringComparison.Ordinal)) errors.Add("单个连续镜头不得包含 " + forbidden);
        ValidateTiming(prompt, duration, errors);
    }

    /// <summary>
    /// Returns the text between the first occurrence of section and the next nextSection after it.
    /// A missing section gives an empty string. A null or missing next section extends the body to
    /// the end of the prompt.
    /// </summary>
    private static string GetSectionBody(string prompt, string section, string? nextSection)
    {
        var start = prompt.IndexOf(section, StringComparison.Ordinal);
        if (start < 0) return string.Empty;
        start += section.Length;
        if (nextSection is null) return prompt[start..];
        var end = prompt.IndexOf(nextSection, start, StringComparison.Ordinal);
        return end < 0 ? prompt[start..] : prompt[start..end];
    }

    private static bool HasPlotCaption(string prompt) => PlotCaption.IsMatch(prompt);

    /// <summary>
    /// The plot-caption label must be in quoted form, and other quoted captions or character and
    /// post-production caption notes are barred. A blanket caption ban cannot coexist with a plot
    /// caption, and the extra-caption wording requires one. The blanket-ban pattern needs the
    /// negation right before the caption word, so the extra-caption wording does not trigger it.
    /// </summary>
    private static void ValidateCaptionPolicy(string prompt, List<string> errors)
    {
        if (prompt.Contains("剧情字幕：", StringComparison.Ordinal) && !HasPlotCaption(prompt)) errors.Add("剧情字幕必须按原文写成剧情字幕：“原文”");
        // The lookbehind lets the plot-caption label through, while any other caption label
        // followed by an opening quote is rejected.
        if (Regex.IsMatch(prompt, "(?<!剧情)字幕：“")
            || Regex.IsMatch(prompt, "(?:人物|角色|姓名|身份|头衔|出场)(?:名称|介绍)?字幕|后期添加.{0,8}字幕"))
            errors.Add("客户可见提示词不得写人物介绍字幕或后期制作说明");
        if (HasPlotCaption(prompt) && Regex.IsMatch(prompt, "(?:不要|禁止|无)字幕")) errors.Add("本段已有剧情字幕，不得同时全面禁止字幕");
        if (!HasPlotCaption(prompt) && prompt.Contains("不要额外字幕", StringComparison.Ordinal)) errors.Add("本段没有剧情字幕，应使用不要字幕限制");
    }

    /// <summary>
    /// Collects every time range anywhere in the prompt, in order. They must start at zero, each
    /// must end after it starts, and each must meet the previous end within 0.001 s. The last must
    /// end within 0.05 s of the declared duration. For 0-2秒, 2-3.5秒, 3.5-5秒 and a declared 5, all
    /// checks pass. A range inside descriptive text also counts toward continuity.
    /// </summary>
    private static void ValidateTiming(string prompt, double declaredDuration, List<string> errors)
    {
        var intervals = TimeInterval().Matches(prompt)
            .Select(match => (
                Start: double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                End: double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture)))
            .ToList();
        if (intervals.Count == 0) { errors.Add("未识别到时间区间"); return; }
        if (Math.Abs(intervals[0].Start) > 0.001) errors.Add("时间区间必须从 0.0 秒开始");
        for (var index = 0; index < intervals.Count; index++)
        {
            if (intervals[index].End <= intervals[index].Start) errors.Add($"第 {index + 1} 个时间区间终点必须大于起点");
            if (index > 0 && Math.Abs(intervals[index].Start - intervals[index - 1].End) > 0.001) errors.Add($"第 {index} 与第 {index + 1} 个时间区间不连续");
        }
        if (Math.Abs(intervals[^1].End - declaredDuration) > 0.05) errors.Add("最后时间点必须精确覆盖声明时长");
    }

    /// <summary>
    /// Three adjacent single-line square-bracket groups with nothing between them, found anywhere
    /// in the text.
    /// </summary>
    [GeneratedRegex(@"\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    private static partial Regex ThreeCameraBrackets();

    // 正式 Skill 方案只接受 Seedance 2.5 的短标题；旧版九字段标题必须显式报错。
    [GeneratedRegex(@"^[ \t]*【镜头(\d{2})｜(\d+(?:\.\d+)?)(?:—|-)(\d+(?:\.\d+)?)秒｜(\d+(?:\.\d+)?)mm】[ \t]*\r?$", RegexOptions.Multiline)]
    private static partial Regex Seedance25ShotHeader();

    /// <summary>
    /// Dash, em dash, tilde and the Chinese word for "to" all separate the start and end seconds.
    /// </summary>
    [GeneratedRegex(@"^\s*【\s*(\d+(?:\.\d+)?)\s*(?:—|-|~|至)\s*(\d+(?:\.\d+)?)\s*秒\s*】", RegexOptions.Multiline)]
    private static partial Regex CombatShotHeader();

    /// <summary>
    /// The same header followed directly by three camera brackets, anchored only at the start of
    /// the tested string.
    /// </summary>
    [GeneratedRegex(@"^\s*【\s*\d+(?:\.\d+)?\s*(?:—|-|~|至)\s*\d+(?:\.\d+)?\s*秒\s*】\s*\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    private static partial Regex CombatShotWithThreeCameraBrackets();

    /// <summary>
    /// A mapping line must be exactly image, a number without a leading zero, a space, a full-width
    /// colon and a name in full-width parentheses.
    /// </summary>
    [GeneratedRegex(@"^image([1-9]\d*) ：（([^（）\r\n]+)）$")]
    private static partial Regex ImageMappingLine();

    /// <summary>
    /// Four phrases separated by full-width commas inside full-width square brackets at the start
    /// of the line.
    /// </summary>
    [GeneratedRegex(@"^【[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+】")]
    private static partial Regex FourPhraseStyleLine();

    [GeneratedRegex(@"^\s*\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    private static partial Regex FourCameraBrackets();

    [GeneratedRegex(@"^\s*\d+(?:\.\d+)?\s*(?:—|-|~|至)\s*\d+(?:\.\d+)?\s*秒\s*[:：]\s*\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]\[[^\]\r\n]+\]")]
    private static partial Regex FrameTimedCameraBrackets();

    /// <summary>
    /// Captures a two-digit panel number and the rest of its line.
    /// </summary>
    [GeneratedRegex(@"对应分镜(\d{2})\s*[:：]\s*([^\r\n]+)")]
    private static partial Regex TimeEntry();

    /// <summary>
    /// The lookbehind stops a range from starting mid-number, so 12-15秒 yields 12 to 15 rather than
    /// 2 to 15.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(\d+(?:\.\d+)?)\s*(?:—|-|~|至)\s*(\d+(?:\.\d+)?)\s*秒")]
    private static partial Regex TimeInterval();

    [GeneratedRegex(@"(?:[（(]\s*内心独白\s*[）)]|内心独白\s*[：:])")]
    private static partial Regex InternalMonologueAudioLabel();

    /// <summary>
    /// Captures the text inside Chinese curly quotes on one line; an empty pair matches with an
    /// empty group.
    /// </summary>
    [GeneratedRegex(@"“([^”\r\n]*)”")]
    private static partial Regex QuotedSpeech();

    /// <summary>
    /// Requires a source in parentheses, then a tone in square brackets, then the voice-over label
    /// and a colon.
    /// </summary>
    [GeneratedRegex(@"[（(][^）)\r\n]+[）)]\s*\[[^\]\r\n]+\]\s*画外音\s*[：:]")]
    private static partial Regex VoiceOverWithTone();

    /// <summary>
    /// Matches a speed multiplier such as 以1.5倍语速完成, with an optional prefix and verb.
    /// </summary>
    [GeneratedRegex(@"(?:以\s*)?\d+(?:\.\d+)?\s*倍\s*(?:语速|速度)(?:完成|播放|说话)?")]
    private static partial Regex ClientVisibleSpeechSpeed();

    [GeneratedRegex(@"画面中(?:所有|其余)可见人物嘴唇闭合")]
    private static partial Regex GroupedLipClosure();

    /// <summary>
    /// Any of these words outside quotes exempts a shot from the 0.5 to 4 second duration rules.
    /// </summary>
    [GeneratedRegex(@"(?:长镜头|一镜到底|复杂连续动作|恢宏气势展示|气势展示|云海|剑阵|通天法相|法相展示|气场展示|蓄力|慢动作|子弹时间|定格|凝滞|搏杀|反杀|攻防|攻击|闪避|格挡|受击|交锋|冲锋|挥剑|出拳|踢击|斩击|刺击|劈砍|兵器碰撞|法术|剑气|刀光|能量冲击)")]
    private static partial Regex SpecialLongOrCombatMarker();

    [GeneratedRegex(@"(?:关键情绪|情绪峰值|重大揭示|关键揭示|有意停留|戏剧性停顿|关系决断)")]
    private static partial Regex KeyHeldBeatMarker();

    [GeneratedRegex(@"(?:复杂地理|地理关系|空间尺度|群体规模|大幅位移|环境后果|全貌建立)")]
    private static partial Regex ComplexGeographyMarker();

    [GeneratedRegex(@"(?:紧张|争执|争吵|喜剧抢白|抢白|打断|急促|快速交锋|快速说|连珠炮)")]
    private static partial Regex RapidSpeechMarker();

    [GeneratedRegex(@"(?:悲痛|悲恸|震惊|庄重|关键揭示|重大揭示)")]
    private static partial Regex SlowDramaticSpeechMarker();

    [GeneratedRegex(@"(?:犹豫|哽咽|抽泣|哭腔|重伤|濒死|戏剧性停顿|长停顿|结巴)")]
    private static partial Regex VerySlowSpeechMarker();

    [GeneratedRegex(@"(?:画外音|旁白|系统音|设备音)")]
    private static partial Regex VoiceOverSpeechMarker();

    [GeneratedRegex(@"^(?:自然结束|完成动作|保持一致)[。！!？?]*$")]
    private static partial Regex GenericEndState();

    /// <summary>
    /// Counts non-overlapping occurrences from the length lost when all are removed: a 10-character
    /// text holding two 3-character headings loses 6 characters, giving 2.
    /// </summary>
    private static int Count(string value, string token) =>
        (value.Length - value.Replace(token, "", StringComparison.Ordinal).Length) / token.Length;

    /// <summary>
    /// The inner-monologue label, in parentheses or before a colon, is rejected anywhere in the
    /// prompt.
    /// </summary>
    private static void ValidateClientVisibleAudio(string prompt, List<string> errors)
    {
        if (InternalMonologueAudioLabel().IsMatch(prompt))
            errors.Add("客户可见提示词不得使用“内心独白”声音标签；源内心独白必须按同一人物画外音输出");
    }

    /// <summary>
    /// For each line holding the voice-over label and quoted speech outside a plot caption, it
    /// requires the source-and-tone form and bans field names inside the tone bracket. lineNumber
    /// counts only non-empty lines, so a CRLF break is not counted twice.
    /// </summary>
    private static void ValidateVoiceOverTone(string prompt, List<string> errors)
    {
        var lineNumber = 0;
        foreach (var line in prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            lineNumber++;
            if (line.Contains("画外音", StringComparison.Ordinal)
                && QuotedSpeech().IsMatch(PlotCaption.Replace(line, string.Empty)))
            {
                if (!VoiceOverWithTone().IsMatch(line))
                    errors.Add($"第 {lineNumber} 个画外音缺少紧接声音文本的语气内容方括号；格式应为（声音来源身份名）[语气及强度]画外音：“原文”；");
                if (line.Contains("[语气：", StringComparison.Ordinal) || line.Contains("[表情：", StringComparison.Ordinal))
                    errors.Add($"第 {lineNumber} 个画外音的方括号不得写字段名；只保留语气与强度内容");
            }
        }
    }

    /// <summary>
    /// Each non-empty line containing a speed multiplier is reported by its position among
    /// non-empty lines.
    /// </summary>
    private static void ValidateClientVisibleSpeechSpeed(string prompt, List<string> errors)
    {
        var lineNumber = 0;
        foreach (var line in prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            lineNumber++;
            if (ClientVisibleSpeechSpeed().IsMatch(line))
                errors.Add($"第 {lineNumber} 个对白或画外音仍写入语速倍数；客户提示词不得写“以 X 倍语速完成”，语速只在内部台账核算");
        }
    }

    /// <summary>
    /// Lip-closure wording for all other visible people is accepted only on a line that also
    /// carries quoted speech outside the plot caption.
    /// </summary>
    private static void ValidateGroupedLipClosure(string prompt, List<string> errors)
    {
        var lineNumber = 0;
        foreach (var line in prompt.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            lineNumber++;
            if (GroupedLipClosure().IsMatch(line) && !QuotedSpeech().IsMatch(PlotCaption.Replace(line, string.Empty)))
                errors.Add($"第 {lineNumber} 个非空行没有带中文双引号的可听语言，不得写画面中所有/其余可见人物嘴唇闭合");
        }
    }

    /// <summary>
    /// Splits the shot section into shots at each time range and works out each shot's seconds.
    /// Quoted speech is checked against a speaking rate. When enforceShotDuration is set, ordinary
    /// shots must stay between 0.5 and 4 seconds, unless combat or long-take markers appear outside
    /// quotes.
    /// </summary>
    private static void ValidateShotDurationsAndSpeechRates(
        string prompt,
        List<string> errors,
        bool enforceShotDuration,
        bool reserveFinalSecondTail)
    {
        // 语速校验只看逐镜分镜。基础首帧开放/首尾帧提示词
        // 没有六节式逐镜区，【时间与动作】整段须作为唯一档案。
        var scannedSection = prompt.Contains("【逐镜分镜】", StringComparison.Ordinal)
            ? GetSectionBody(prompt, "【逐镜分镜】", "【声音与特效因果】")
            : GetSectionBody(prompt, "【时间与动作】", null);
        // A missing or empty section falls back to scanning the whole prompt.
        if (string.IsNullOrEmpty(scannedSection)) scannedSection = prompt;
        // Cutting at each heading in turn leaves only the text before whichever appears first, so
        // end-state and sound text are not read as shots.
        foreach (var heading in new[] { "【结束状态】", "【尾帧落点】", "【音效】" })
        {
            var stop = scannedSection.IndexOf(heading, StringComparison.Ordinal);
            if (stop >= 0) scannedSection = scannedSection[..stop];
        }
        // Structured headers make a shot span several lines, up to the line break before the next
        // interval (at least its own line, when the next interval shares it). Otherwise a shot is
        // just the line holding its interval.
        var structuredShots = Seedance25ShotHeader().IsMatch(scannedSection);
        var intervalMatches = TimeInterval().Matches(scannedSection);
        var shotNumber = 0;
        for (var shotIndex = 0; shotIndex < intervalMatches.Count; shotIndex++)
        {
            var interval = intervalMatches[shotIndex];
            shotNumber++;
            // Searching backward from just before the range finds where its line starts; Math.Max
            // keeps the search start at zero when the range opens the text.
            var lineStart = scannedSection.LastIndexOfAny(['\r', '\n'], Math.Max(0, interval.Index - 1));
            lineStart = lineStart < 0 ? 0 : lineStart + 1;
            var lineEnd = scannedSection.IndexOfAny(['\r', '\n'], interval.Index + interval.Length);
            if (lineEnd < 0) lineEnd = scannedSection.Length;
            // For structured shots, Math.Max keeps at least the range's own line when the next
            // range sits on the same line.
            if (structuredShots) lineEnd = shotIndex + 1 < intervalMatches.Count
                ? Math.Max(lineEnd, scannedSection.LastIndexOfAny(['\r', '\n'], intervalMatches[shotIndex + 1].Index - 1))
                : scannedSection.Length;
            var line = scannedSection[lineStart..lineEnd];
            var speechLine = PlotCaption.Replace(line, string.Empty);
            var unquotedText = QuotedSpeech().Replace(speechLine, string.Empty);
            var start = double.Parse(interval.Groups[1].Value, CultureInfo.InvariantCulture);
            var end = double.Parse(interval.Groups[2].Value, CultureInfo.InvariantCulture);
            // With the contract flag set, a final shot whose text says its last second continues
            // the shot loses one second, so 3-6秒 counts as 2 seconds. A range of 5-6秒 drops to
            // zero and skips the duration limits below.
            var reservedTail = reserveFinalSecondTail && shotIndex == intervalMatches.Count - 1 &&
                               line.Contains("最后1秒延续本镜", StringComparison.Ordinal)
                ? 1.0
                : 0.0;
            var shotSeconds = Math.Max(0.0, (end - start) - reservedTail);
            // Quotes are searched after plot captions are removed, so caption text is not measured
            // as speech.
            var speechMatches = QuotedSpeech().Matches(speechLine);
            if (speechMatches.Count > 0) ValidateSpeechRate(speechLine, speechMatches, shotSeconds, shotNumber, errors);
            // Speech rate has already been checked, so these skips only affect the duration rules.
            if (!enforceShotDuration || (reservedTail > 0.0 && shotSeconds <= 0.001) ||
                SpecialLongOrCombatMarker().IsMatch(unquotedText)) continue;
            // The 0.499 and 4.001 thresholds allow for rounding, so exactly 0.5 and exactly 4
            // seconds pass.
            if (shotSeconds < 0.499) errors.Add($"第 {shotNumber} 个普通镜头少于 0.5 秒；无法形成可读视觉节拍");
            // Speaking shots get only the upper limit, with a message pointing to splitting the
            // dialogue.
            if (speechMatches.Count > 0)
            {
                if (shotSeconds > 4.001) errors.Add($"第 {shotNumber} 个说话镜头超过 4.0 秒；请按量化语速承载并在自然边界拆分或连续跨镜");
                continue;
            }
            if (KeyHeldBeatMarker().IsMatch(unquotedText))
            {
                if (shotSeconds > 4.001) errors.Add($"第 {shotNumber} 个关键情绪、重大揭示或有意停留镜头超过 4.0 秒");
                continue;
            }
            if (structuredShots)
            {
                if (shotSeconds > 4.001) errors.Add($"第 {shotNumber} 个普通镜头超过 4.0 秒；长镜头或复杂连续动作须有明确依据");
            }
            else if (shotSeconds > 4.001) errors.Add($"第 {shotNumber} 个普通镜头超过 4.0 秒；长镜头或复杂连续动作须有明确依据");
        }
    }

    /// <summary>
    /// Counts letters and digits inside all quotes, CJK included and punctuation excluded, and
    /// subtracts estimated pauses from the shot length. Characters per second are then compared
    /// with a cap chosen from markers on the line. Example: a 3-second shot whose quote holds six
    /// characters, a full-width comma and a full-width exclamation mark has 0.425 s of pauses. That
    /// leaves 2.575 s and about 2.33 characters per second, under the default 8.
    /// </summary>
    private static void ValidateSpeechRate(
        string line,
        MatchCollection speechMatches,
        double shotDuration,
        int shotNumber,
        List<string> errors)
    {
        var utteranceCharacters = 0;
        double punctuationPause = 0;
        foreach (Match speechMatch in speechMatches)
        {
            var utterance = speechMatch.Groups[1].Value;
            utteranceCharacters += utterance.Count(char.IsLetterOrDigit);
            punctuationPause += EstimatePunctuationPause(utterance);
        }
        // Quotes with no letters or digits impose no rate.
        if (utteranceCharacters == 0) return;

        var availableSeconds = shotDuration - punctuationPause;
        // A shot with 0.1 seconds or less left after pauses is reported, rather than dividing by a
        // tiny or negative time.
        if (availableSeconds <= 0.1)
        {
            errors.Add($"第 {shotNumber} 个说话镜头的标点停顿预算已超过可用时长");
            return;
        }

        var rate = utteranceCharacters / availableSeconds;
        var maximumRate = 8.0;
        var basis = "普通对白通常为 6—7 字/秒";
        // Markers are tried from the slowest to the voice-over case, and the first match sets the
        // cap, so a line with both a very slow and a rapid marker gets 3.5.
        if (VerySlowSpeechMarker().IsMatch(line))
        {
            maximumRate = 3.5;
            basis = "低于 3.5 字/秒必须有明确的哽咽、犹豫、重伤或戏剧停顿依据";
        }
        else if (SlowDramaticSpeechMarker().IsMatch(line))
        {
            maximumRate = 5.0;
            basis = "悲痛、震惊、庄重或重大揭示应为 3.5—4.5 字/秒";
        }
        else if (RapidSpeechMarker().IsMatch(line))
        {
            maximumRate = 8.5;
            basis = "紧张争执、快速交锋应为 7—8 字/秒";
        }
        else if (VoiceOverSpeechMarker().IsMatch(line))
        {
            maximumRate = 7.0;
            basis = "平静旁白或普通画外音应为 5.5—6.5 字/秒";
        }

        // Only exceeding the cap by more than 0.001 is reported; the ranges in the messages are
        // guidance, and slow speech is never flagged.
        if (rate > maximumRate + 0.001)
            errors.Add($"第 {shotNumber} 个说话镜头语速过快（约 {rate:F2} 字/秒）；{basis}，不得抢读或压缩原文");
    }

    /// <summary>
    /// Adds 0.15 s per comma or enumeration comma, and 0.275 s per full stop, exclamation, question
    /// mark or semicolon in either width. A run of ellipses, or of one dash character, adds 0.6 s
    /// once. Example: 好，走吧…… gives 0.15 + 0.6 = 0.75.
    /// </summary>
    private static double EstimatePunctuationPause(string utterance)
    {
        double pauseSeconds = 0;
        for (var index = 0; index < utterance.Length; index++)
        {
            var character = utterance[index];
            if (character is ',' or '，' or '、')
            {
                pauseSeconds += 0.15;
            }
            else if (character is '。' or '!' or '！' or '?' or '？' or ';' or '；')
            {
                pauseSeconds += 0.275;
            }
            else if (character == '…')
            {
                pauseSeconds += 0.60;
                while (index + 1 < utterance.Length && utterance[index + 1] == '…') index++;
            }
            else if (character is '–' or '—')
            {
                pauseSeconds += 0.60;
                while (index + 1 < utterance.Length && utterance[index + 1] == character) index++;
            }
        }
        return pauseSeconds;
    }
}
