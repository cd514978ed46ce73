/*
 * Runs the built validator DLL as a child process and checks the JSON it prints. Validate
 * assembles an input object from default args, optional source_dialogue and extra overrides, the
 * routing contract and the style list, then passes it on stdin. Errors reads the "errors" array
 * from the result. Most failing cases are made by string replacements on the passing prompt, so
 * each replaced fragment must occur verbatim in Passing or the test no longer changes anything.
 */
using System.Text.Json;
using Xunit;

namespace Galretor.Tests;

/// <summary>
/// The storyboard validator (002) as its user runs it: one JSON object on stdin, one on stdout.
/// </summary>
public class ValidatorProgramTests
{
    private static Programs.Result Validate(string prompt, object? sourceDialogue = null, Dictionary<string, object>? extra = null)
    {
        // The defaults describe a passing case with one reference image, no audio and a
        // four-second duration. Prompt edits such as "2-4秒" to "2-5秒" are judged against that four
        // seconds.
        var args = new Dictionary<string, object>
        {
            ["plan"] = "seedance_2_5_text", ["prompt"] = prompt, ["reference_image_count"] = 1, ["reference_audio_count"] = 0,
            ["duration_seconds"] = 4, ["selected_style_id"] = "A01"
        };
        if (sourceDialogue is not null) args["source_dialogue"] = sourceDialogue;
        // Extra entries are applied last, so they override defaults or add keys such as
        // combat_present. A null dictionary falls back to an empty collection, which adds nothing.
        foreach (var (key, value) in extra ?? []) args[key] = value;
        // Routing is spliced in as raw text, so Prompts.Routing must already be valid JSON, while
        // the args and styles are serialized.
        var input = $"{{\"args\":{JsonSerializer.Serialize(args)},\"routing\":{Prompts.Routing},\"style\":{JsonSerializer.Serialize(Prompts.Styles)}}}";
        return Programs.Run(Path.Combine(Programs.Output("002_Galretor/src"), "Galretor.dll"), [], input);
    }

    /// <summary>
    /// The null-forgiving operator assumes every entry in "errors" is a JSON string.
    /// </summary>
    private static string[] Errors(Programs.Result result) =>
        result.Json.GetProperty("errors").EnumerateArray().Select(error => error.GetString()!).ToArray();

    private static readonly string Passing = Prompts.Seedance("@image1");

    [Fact]
    public void ValidatorPrintsItsVerdict()
    {
        var passed = Validate(Passing);
        Assert.Equal(0, passed.Code);
        Assert.True(passed.Json.GetProperty("passed").GetBoolean());
        Assert.Empty(Errors(passed));

        var failed = Validate(Passing.Replace("2-4秒", "2-5秒").Replace("（不要BGM，不要字幕）", ""));
        Assert.False(failed.Json.GetProperty("passed").GetBoolean());
        Assert.Contains("最后时间点必须精确覆盖声明时长", Errors(failed));
        Assert.Contains("结尾必须精确为（不要BGM，不要字幕）", Errors(failed));
        Assert.Contains("第 1 与第 2 个时间区间不连续", Errors(Validate(Passing.Replace("运镜：缓慢推近。", "运镜：0-1秒缓慢推近，1-2秒横移跟随。"))));

        // With no routing or style in the input, the program exits with code 1 and prints an
        // "error" field instead of a verdict.
        var malformed = Programs.Run(Path.Combine(Programs.Output("002_Galretor/src"), "Galretor.dll"), [], "{\"args\":{}}");
        Assert.Equal(1, malformed.Code);
        Assert.Equal("分镜校验参数或内置合同无效。", malformed.Json.GetProperty("error").GetString());
    }

    [Fact]
    public void ImageMappingsMustCarryTheAtSign()
    {
        Assert.Contains("图片引用须使用 @image1 ：（正式资产名），行首须带 @", Errors(Validate(Prompts.Seedance())));
    }

    [Theory]
    [InlineData("（林川）说：“走吧。”", "（黑衣人）说：“等等。”", "[{\"speaker\":\"黑衣人\",\"kind\":\"对白\",\"text\":\"等等。\"},{\"speaker\":\"林川\",\"kind\":\"对白\",\"text\":\"走吧。\"}]", "原句1顺序、原文、次数或声源不符")]
    [InlineData("（林川）说：“我们今天”", "（林川）说：“就走。”", "[{\"speaker\":\"林川\",\"kind\":\"对白\",\"text\":\"我们今天就走。\"}]", "镜02 原句1（林川）拆句发声")]
    [InlineData("（林川）说：“我们今天就走。”", "", "[{\"speaker\":\"黑衣人\",\"kind\":\"对白\",\"text\":\"我们今天就走。\"}]", "声源/类型应为（黑衣人）对白")]
    public void SourceDialogueLedgerChecksOrderWholeSentencesAndSpeaker(string firstShot, string secondShot, string ledger, string error)
    {
        // Adds a dialogue line after each shot's action line. An empty secondShot leaves the
        // second shot without dialogue.
        var prompt = Passing.Replace("抬头远望。\n", "抬头远望。\n对白/声音：" + firstShot + "\n");
        if (secondShot.Length > 0) prompt = prompt.Replace("转身离开。\n", "转身离开。\n对白/声音：" + secondShot + "\n");
        Assert.Contains(Errors(Validate(prompt, JsonDocument.Parse(ledger).RootElement)), message => message.Contains(error));
        // Without a ledger, the same prompt yields a warning as the first entry instead.
        Assert.Contains("未提供控制剧本的 source_dialogue", Validate(prompt).Json.GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public void AssetNamesMustBeBracketedAndPronounsAreRefused()
    {
        var errors = Errors(Validate(Passing.Replace("主体动作：（林川）抬头远望。", "主体动作：林川抬头，他远望。")));
        Assert.Contains(errors, error => error.Contains("「林川」未写成括号标准名称"));
        Assert.Contains(errors, error => error.Contains("使用了代词或代称「他」"));
    }

    [Fact]
    public void StylesVoiceRuleMustBeInThePrompt()
    {
        // The single-element array asserts that removing the voice phrase produces this error and
        // no other.
        Assert.Equal(["分镜缺少当前风格规定的全局声音限制。"], Errors(Validate(Passing.Replace("保留环境声与人物原声，", ""))));
    }

    [Fact]
    public void CombatIntensityMustMatchTheCombatFlag()
    {
        Assert.Contains("战斗强度与当前段落的战斗标记不一致。", Errors(Validate(Passing, extra: new() { ["combat_intensity"] = "ordinary" })));
        // Setting combat_present to true alongside "ordinary" removes the mismatch error.
        Assert.DoesNotContain("战斗强度与当前段落的战斗标记不一致。", Errors(Validate(Passing, extra: new() { ["combat_intensity"] = "ordinary", ["combat_present"] = true })));
    }
}
