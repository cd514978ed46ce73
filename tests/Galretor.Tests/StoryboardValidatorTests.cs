/*
 * Checks the client's storyboard rules through StoryboardValidator, MotherImagePolicy and
 * StoryboardStylePolicy, all fed the routing and style files from Prompts. Most tests start from a
 * passing prompt, change one substring, and look for an exact error message, so the assertions
 * depend both on the prompt texts and on the wording of the messages. Errors fixes the audio
 * reference count at zero, and the combat intensity defaults to not_applicable unless a test
 * passes another value.
 */
using Galretor.AiComicDrama;
using System.Text.Json;
using Xunit;

namespace Galretor.Tests;

/// <summary>
/// The client's (001) validator rules, against the stand-in routing contract.
/// </summary>
public class StoryboardValidatorTests
{
    /// <summary>
    /// Only the error list of the outcome is checked here; its other fields are ignored.
    /// </summary>
    private static IReadOnlyList<string> Errors(string plan, string prompt, int images = 1, double duration = 4, string combat = "not_applicable") =>
        StoryboardValidator.Validate(plan, prompt, images, 0, duration, combat, routing: Prompts.RoutingJson).Errors;

    [Theory]
    [InlineData("standard_text", Prompts.StandardText, 1)]
    [InlineData("one_image_contact_sheet", Prompts.OneImage, 1)]
    [InlineData("first_frame_open", Prompts.FirstFrame, 1)]
    [InlineData("first_last_frame", Prompts.FirstLastFrame, 2)]
    public void EachPlanAcceptsItsLayout(string plan, string prompt, int images)
    {
        // Each plan, given its own image count, must produce no errors at all.
        Assert.Empty(Errors(plan, prompt, images));
    }

    [Fact]
    public void PlanLayoutsRejectTheirDefects()
    {
        // The seedance plan passes with the default image1 mapping, without the @ prefix.
        Assert.Empty(Errors("seedance_2_5_text", Prompts.Seedance()));
        // Removing the space before the colon breaks the first-line form required for one
        // reference image.
        Assert.Contains("参考图片数量为 1 时，首个非空行必须是 image1 ：（参考图对应名称）", Errors("standard_text", Prompts.StandardText.Replace("image1 ：", "image1："), 1));
        Assert.Contains("第 1 个镜头字段必须按构图、运镜、主体动作、可选对白/声音、限制排序", Errors("seedance_2_5_text", Prompts.Seedance().Replace("构图：（林川）居中站立。\n运镜：缓慢推近。", "运镜：缓慢推近。\n构图：（林川）居中站立。")));
        // Renaming one entry leaves three entries named 对应分镜, below the minimum of four.
        Assert.Contains("【时间与动作】必须包含 4—9 条对应分镜；一格严格对应一个真实剪辑镜头的首帧，不得用伪切镜凑足六格", Errors("one_image_contact_sheet", Prompts.OneImage.Replace("对应分镜04", "分镜04")));
        Assert.Contains("【结束状态】必须写出具体可见落点", Errors("first_frame_open", Prompts.FirstFrame.Replace("（林川）停在崖边，衣袂仍在飘动。", "自然结束。")));
        Assert.Contains("【尾帧落点】必须明确写出最终对齐尾帧", Errors("first_last_frame", Prompts.FirstLastFrame.Replace("与尾帧完全对齐", "与首帧完全对齐"), 2));
        // storyboard_grid has no validation contract, so the result reports that instead of
        // checking a layout.
        Assert.Contains("当前 Skill 未提供该方案的校验合同", Errors("storyboard_grid", Prompts.StandardText));
    }

    [Fact]
    public void CombatSixSectionFormIsEnforced()
    {
        Assert.Empty(Errors("standard_text", Prompts.Combat, 0, combat: "high_energy"));
        // Drops 慢推 from the forbidden list and removes the space-lock section; combat is given as
        // " High_Energy ", and the high-energy errors still appear, so the value is trimmed and
        // matched regardless of case.
        var errors = Errors("standard_text", Prompts.Combat.Replace("慢推、", "").Replace("【人物与空间锁定】\n（林川）在左，（黑衣人）在右。\n", ""), 0, combat: " High_Energy ");
        Assert.Contains("高燃战斗的【核心运镜铁律】必须明确禁止 慢推", errors);
        Assert.Contains("高燃战斗六段式缺少固定部分 【人物与空间锁定】", errors);
        // Even ordinary combat requires the three bracket tags after each timed shot heading.
        Assert.Contains("镜头 【2-4秒】 后必须依次写 [景深][拍摄角度][景别与单一主要运镜]", Errors("standard_text", Prompts.Combat.Replace("[深景深][俯视][全景快摇]", "[深景深]"), 0, combat: "ordinary"));
        Assert.Contains("combat_intensity 必须是 not_applicable、ordinary 或 high_energy", Errors("standard_text", Prompts.StandardText, combat: "epic"));
    }

    [Fact]
    public void CaptionPolicyFollowsThePlotCaption()
    {
        // With a plot caption present, a blanket ban on captions is refused and the ending must
        // say no extra captions; the third check shows that one replacement clears both errors.
        var captioned = Prompts.StandardText.Replace("衣袂翻飞。", "衣袂翻飞。剧情字幕：“三年后”");
        Assert.Contains("本段已有剧情字幕，不得同时全面禁止字幕", Errors("standard_text", captioned));
        Assert.Contains("结尾必须精确为（不要BGM，不要额外字幕）", Errors("standard_text", captioned));
        Assert.Empty(Errors("standard_text", captioned.Replace("不要字幕", "不要额外字幕")));
        // The caption text must follow the marker inside the quotation marks “ and ”.
        Assert.Contains("剧情字幕必须按原文写成剧情字幕：“原文”", Errors("standard_text", Prompts.StandardText.Replace("衣袂翻飞。", "剧情字幕：三年后")));
        Assert.Contains("客户可见提示词不得写人物介绍字幕或后期制作说明", Errors("standard_text", Prompts.StandardText.Replace("衣袂翻飞。", "人物介绍字幕")));
    }

    [Fact]
    public void TimingMustRunContinuouslyToTheDeclaredLength()
    {
        // Starting the second interval at 2.5 leaves a gap after the first interval's end at 2.
        Assert.Contains("第 1 与第 2 个时间区间不连续", Errors("standard_text", Prompts.StandardText.Replace("2-4秒", "2.5-4秒")));
        // The shots end at 4 seconds, so declaring 5 fails the coverage rule and declaring 4.5
        // fails the whole-second rule.
        Assert.Contains("最后时间点必须精确覆盖声明时长", Errors("standard_text", Prompts.StandardText, duration: 5));
        Assert.Contains("每个生成段的最终总时长必须为整数秒", Errors("standard_text", Prompts.StandardText, duration: 4.5));
        Assert.Contains("时间区间必须从 0.0 秒开始", Errors("standard_text", Prompts.StandardText.Replace("0-2秒", "1-2秒")));
        // Two intervals on one field line of a structured shot are reported, not thrown.
        Assert.Contains("第 1 与第 2 个时间区间不连续", Errors("seedance_2_5_text", Prompts.Seedance().Replace("运镜：缓慢推近。", "运镜：0-1秒缓慢推近，1-2秒横移跟随。")));
    }

    [Fact]
    public void ShotLengthAndSpeechRateHaveLimits()
    {
        var longShot = Prompts.StandardText.Replace("2-4秒", "2-7秒");
        // Shot 2-7秒 lasts 5 seconds, over the 4.0-second limit for an ordinary shot, unless the
        // text marks it as one continuous take (一镜到底).
        Assert.Contains("第 2 个普通镜头超过 4.0 秒；长镜头或复杂连续动作须有明确依据", Errors("standard_text", longShot, duration: 7));
        Assert.DoesNotContain(Errors("standard_text", longShot.Replace("转身望向远山", "一镜到底转身望向远山"), duration: 7), error => error.Contains("超过 4.0 秒"));
        // The final shot may reserve its last second when the plan allows it: 3 s counts as 2.
        Assert.Empty(Errors("standard_text", Prompts.StandardText.Replace("2-4秒", "2-5秒").Replace("望向远山。", "望向远山，最后1秒延续本镜。"), duration: 5));
        // The shots become 0-1秒 and 1-4秒, so the same spoken line gets 1 second in the first shot
        // and 3 seconds in the second.
        var timed = Prompts.StandardText.Replace("0-2秒", "0-1秒").Replace("2-4秒", "1-4秒");
        const string Speech = "开口说：“我今天一定要把这件事情全部说清楚”";
        Assert.Contains(Errors("standard_text", timed.Replace("衣袂翻飞。", "衣袂翻飞，" + Speech)), error => error.StartsWith("第 1 个说话镜头语速过快"));
        Assert.DoesNotContain(Errors("standard_text", timed.Replace("望向远山。", "望向远山，" + Speech)), error => error.Contains("语速过快"));
        // Adding 哽咽着 to the three-second shot brings an error citing 3.5 characters per second
        // that the same line did not trigger before.
        Assert.Contains(Errors("standard_text", timed.Replace("望向远山。", "望向远山，哽咽着" + Speech)), error => error.Contains("低于 3.5 字/秒"));
    }

    /// <summary>
    /// Builds the contact-sheet fields as one JSON element; the evidence is empty unless given, and
    /// the video ratio is fixed at 9:16.
    /// </summary>
    private static MotherImageOutcome MotherImage(int generations, int revisions, string qc, int width = 1080, int height = 1920, bool unlimited = false, string evidence = "") =>
        MotherImagePolicy.Validate(JsonSerializer.SerializeToElement(new Dictionary<string, object>
        {
            ["contact_sheet_generation_count"] = generations, ["contact_sheet_revision_count"] = revisions, ["contact_sheet_qc_status"] = qc,
            ["contact_sheet_unlimited_revision_authorized"] = unlimited, ["contact_sheet_revision_authorization_evidence"] = evidence,
            ["contact_sheet_width_px"] = width, ["contact_sheet_height_px"] = height, ["storyboard_video_ratio"] = "9:16"
        }), "one_image_contact_sheet", Prompts.RoutingJson);

    [Fact]
    public void MotherImageRevisionBudgetAndRatio()
    {
        Assert.Empty(MotherImage(1, 0, "pass").Errors);
        // Revisions must equal generations minus one, so 2 generations with 2 revisions fail.
        Assert.Contains("母图修改次数必须为累计生成次数减1；初次生成不计修改", MotherImage(2, 2, "pass").Errors);
        // 5 generations with 4 revisions go past the default budget and need authorization
        // evidence, which the next check supplies.
        Assert.Contains("授权续改或超出默认修改预算必须提供真实用户授权依据和适用范围", MotherImage(5, 4, "pass").Errors);
        Assert.Empty(MotherImage(5, 4, "pass", evidence: "用户同意第4次修改").Errors);
        Assert.Contains("尚未达到默认修改预算，不能标记 limit_reached", MotherImage(2, 1, "limit_reached").Errors);
        // 1080 by 1900 does not match 9:16 (1080 by 1920 does), so with a pass status the mismatch
        // is an error.
        Assert.Contains("母图实际宽高比不符合第一步视频比例", MotherImage(1, 0, "pass", width: 1080, height: 1900).Errors);
        // Once 4 generations and 3 revisions reach the budget with limit_reached, the same ratio
        // defect turns into a warning and AcceptDimensionDefects is set.
        var accepted = MotherImage(4, 3, "limit_reached", width: 1080, height: 1900);
        Assert.True(accepted.AcceptDimensionDefects);
        Assert.Empty(accepted.Errors);
        Assert.Equal(["母图已完成3次修改，交付实际第4版；图片仍有缺陷，格式通过不代表图片通过。", "母图实际宽高比不符合第一步视频比例"], accepted.Warnings);
    }

    [Fact]
    public void StylePolicyChecksTheSelectedStylesPhrase()
    {
        Assert.Empty(StoryboardStylePolicy.Validate("A01", Prompts.StandardText, Prompts.Styles));
        // Choosing B02 with A01's phrase in the prompt gives the missing-phrase error first and
        // also the other-style error.
        Assert.Equal(["分镜缺少当前风格库规定的四短语风格约束。"], StoryboardStylePolicy.Validate("B02", Prompts.StandardText, Prompts.Styles).Take(1));
        Assert.Contains("分镜使用了其他风格的四短语约束。", StoryboardStylePolicy.Validate("B02", Prompts.StandardText, Prompts.Styles));
        // The internal style code must not appear in the prompt text visible to the customer.
        Assert.Contains("客户可见分镜提示词不得包含内部风格编号。", StoryboardStylePolicy.Validate("A01", Prompts.StandardText + "A01", Prompts.Styles));
        // An unknown style id yields this single error, even with no style phrase in the prompt.
        Assert.Equal(["所选风格不在当前完整规则中。"], StoryboardStylePolicy.Validate("D09", Prompts.StandardText.Replace(Prompts.Style, ""), Prompts.Styles));
    }
}
