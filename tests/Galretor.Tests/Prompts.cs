/*
 * Supplies a prompt text that each storyboard plan accepts, all built around one shared
 * four-phrase style line, and reads the routing and style files from protected/ in the test
 * output. Tests derive defective prompts by replacing exact substrings of these texts, so any edit
 * here can change what those replacements hit.
 */
using System.Text.Json;

namespace Galretor.Tests;

/// <summary>
/// Passing storyboard prompts for each plan, and the stand-in routing and style library that the
/// client build copies into protected/.
/// </summary>
internal static class Prompts
{
    /// <summary>
    /// Both files are read once, at type initialization, which throws if either one is absent.
    /// </summary>
    internal static readonly string Routing = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "protected", "storyboard_routing"));
    internal static readonly string Styles = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "protected", "storyboard_styles"));
    /// <summary>
    /// Parsed again on every access, so each caller gets its own document.
    /// </summary>
    internal static JsonElement RoutingJson => JsonDocument.Parse(Routing).RootElement;

    /// <summary>
    /// Every plan prompt embeds this exact line; the style tests expect it to match style A01 in
    /// Styles and not B02.
    /// </summary>
    internal const string Style = "【水墨晕染，留白构图，冷青色调，柔光雾气】";

    /// <summary>
    /// The shots 0-2秒 and 2-4秒 cover a 4-second duration exactly; tests rewrite these exact
    /// substrings.
    /// </summary>
    internal const string StandardText = "image1 ：（林川）\n" + Style + "\n0-2秒：[浅景深][平视][中景缓推]（林川）站在崖边，衣袂翻飞。\n2-4秒：[深景深][俯视][全景横移]（林川）转身望向远山。\n（不要BGM，不要字幕）";

    /// <summary>
    /// The 002 validator wants mappings written @image1; the 001 one image1.
    /// </summary>
    internal static string Seedance(string mapping = "image1") =>
        mapping + " ：（林川）\n" + Style + "\n【全局视觉】：清晨山崖，薄雾流动。\n【全局声音限制】：保留环境声与人物原声，不要BGM，不要字幕。\n" +
        "【镜头01｜0-2秒｜50mm】\n构图：（林川）居中站立。\n运镜：缓慢推近。\n主体动作：（林川）抬头远望。\n限制：人物外观保持一致。\n" +
        "【镜头02｜2-4秒｜35mm】\n构图：（林川）侧身。\n运镜：横移跟随。\n主体动作：（林川）转身离开。\n限制：人物外观保持一致。\n（不要BGM，不要字幕）";

    /// <summary>
    /// Four entries named 对应分镜 of one second each meet the validator's minimum of four panels
    /// exactly.
    /// </summary>
    internal const string OneImage = "生成一段4秒的四格母图对应视频。\n【静态图片对应关系】\n母图四格依次对应四个镜头。\n【整体风格】\n" + Style + "\n【时间与动作】\n" +
        "对应分镜01：[浅景深][平视][中景][固定]0-1秒（林川）站立。\n对应分镜02：[浅景深][俯视][全景][横移]1-2秒（林川）转身。\n" +
        "对应分镜03：[深景深][仰视][近景][推近]2-3秒（林川）拔剑。\n对应分镜04：[深景深][平视][特写][固定]3-4秒（林川）凝视。\n【音效】\n风声。\n【严格限制】\n不要BGM，不要字幕。";

    internal const string FirstFrame = "生成一段4秒的单个连续镜头，以已上传图片作为首帧。\n【整体风格】\n" + Style + "\n【时间与动作】\n" +
        "0-2秒：[浅景深][平视][中景][缓推]（林川）抬头。\n2-4秒：[深景深][平视][全景][横移]（林川）迈步向前。\n【结束状态】\n（林川）停在崖边，衣袂仍在飘动。\n【音效】\n风声与脚步声。\n【严格限制】\n不要BGM，不要字幕。";

    /// <summary>
    /// Used with two reference images; its end section must mention aligning with the last frame
    /// (尾帧).
    /// </summary>
    internal const string FirstLastFrame = "生成一段4秒的单个连续镜头，以已上传首帧作为起点，以已上传尾帧作为终点。\n【整体风格】\n" + Style + "\n【时间与动作】\n" +
        "0-2秒：[浅景深][平视][中景][缓推]（林川）转身。\n2-4秒：[深景深][平视][全景][横移]（林川）自然减速，对齐尾帧。\n【尾帧落点】\n（林川）停在石阶上，与尾帧完全对齐。\n【音效】\n风声。\n【严格限制】\n不要BGM，不要字幕。";

    /// <summary>
    /// Holds the six fixed sections the high-energy combat check wants and lists every slow
    /// movement as forbidden; the tests use it with zero reference images.
    /// </summary>
    internal const string Combat = "【视频目标】\n（林川）与（黑衣人）在崖边交锋。\n【核心运镜铁律】\n全程只使用快速运镜，每个镜头只使用一种主要运镜；禁止慢推、慢拉、慢摇、慢移、慢绕、慢升降、慢动作、渐慢、速度坡降、漂浮。\n" +
        "【人物与空间锁定】\n（林川）在左，（黑衣人）在右。\n【逐镜分镜】\n【0-2秒】[浅景深][平视][中景快推]（林川）挥剑斩击。\n【2-4秒】[深景深][俯视][全景快摇]（黑衣人）格挡后退。\n" +
        "【声音与特效因果】\n剑刃碰撞声。\n【负面限制】\n不要BGM，不要字幕。";
}
