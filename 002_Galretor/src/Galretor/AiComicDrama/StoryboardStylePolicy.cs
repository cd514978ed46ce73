/*
 * Checks a storyboard prompt against a Markdown style document and returns error messages, with an
 * empty list meaning it passes. Each section headed by a code from A to D plus two digits yields a
 * four-phrase anchor line and a voice-limit line. The prompt must contain the selected style's
 * lines, must not contain its code, and must not use any other style's anchor.
 */
using System.Text.RegularExpressions;

namespace Galretor.AiComicDrama;

internal static class StoryboardStylePolicy {
    internal static IReadOnlyList<string> Validate(string selected, string prompt, string styleDocument) {
        var errors = new List<string>();
        // Each match runs from its heading to the next "### " line or the end of the text, and
        // group 1 holds the code.
        var sections = Regex.Matches(styleDocument, @"(?ms)^### ([A-D]\d{2})[｜|].*?(?=^### |\z)");
        var anchors = new Dictionary<string,string>(StringComparer.Ordinal);
        var voice = new Dictionary<string,string>(StringComparer.Ordinal);
        foreach(Match section in sections){
            // Only the first anchor line of a section is taken; if a code repeats, the later
            // section's lines replace the earlier ones.
            var anchor=Regex.Match(section.Value,@"(?m)^【[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+】\r?$");
            if(anchor.Success)anchors[section.Groups[1].Value]=anchor.Value.TrimEnd();
            var voiceRule=Regex.Match(section.Value,@"(?m)^【全局声音限制】：[^\r\n]+");
            if(voiceRule.Success)voice[section.Groups[1].Value]=voiceRule.Value.TrimEnd();
        }
        // An empty selection skips both the existence check and the code-leak check.
        if(selected.Length>0 && !Regex.IsMatch(styleDocument,@"(?m)^### "+Regex.Escape(selected)+@"[｜|]"))errors.Add("所选风格不在当前完整规则中。");
        // The lookarounds keep "A01" from matching inside "A012" or "XA01".
        if(selected.Length>0 && Regex.IsMatch(prompt,@"(?<![A-Z0-9])"+Regex.Escape(selected)+@"(?![A-Z0-9])"))
            errors.Add("客户可见分镜提示词不得包含内部风格编号。");
        // A style without an anchor line gets no error here. With an empty selection, the
        // other-style check below flags any known anchor.
        if(anchors.TryGetValue(selected,out var required) && !prompt.Contains(required,StringComparison.Ordinal))
            errors.Add("分镜缺少当前风格库规定的四短语风格约束。");
        if(anchors.Any(pair=>pair.Key!=selected && prompt.Contains(pair.Value,StringComparison.Ordinal)))
            errors.Add("分镜使用了其他风格的四短语约束。");
        // The voice line also passes if the prompt holds it with "不要字幕。" replaced by "不要额外字幕。".
        if(voice.TryGetValue(selected,out var requiredVoice)
            && !prompt.Contains(requiredVoice,StringComparison.Ordinal)
            && !prompt.Contains(requiredVoice.Replace("不要字幕。","不要额外字幕。"),StringComparison.Ordinal))
            errors.Add("分镜缺少当前风格规定的全局声音限制。");
        return errors;
    }
}
