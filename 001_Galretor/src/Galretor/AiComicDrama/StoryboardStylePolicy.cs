/*
 * Checks a storyboard prompt against a style document whose "### " headings carry IDs such as A01.
 * Each section's bracketed four-phrase line becomes that style's required phrase. The prompt must
 * include the selected style's phrase, no other style's phrase, and never the bare ID.
 */
using System.Text.RegularExpressions;
namespace Galretor.AiComicDrama;
internal static class StoryboardStylePolicy {
 internal static IReadOnlyList<string> Validate(string selected, string prompt, string styleDocument) {
  var errors = new List<string>();
  var blocks = Regex.Matches(styleDocument, @"(?ms)^### ([A-D]\d{2})[｜|].*?(?=^### |\z)");
  var expected = new Dictionary<string,string>(StringComparer.Ordinal);
  foreach(Match block in blocks) {
   var phrase = Regex.Match(block.Value,@"(?m)^【[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+，[^，】\r\n]+】\r?$");
   if(phrase.Success) expected[block.Groups[1].Value] = phrase.Value.TrimEnd();
  }
  if(selected.Length>0 && !Regex.IsMatch(styleDocument,"(?m)^### "+Regex.Escape(selected)+@"[｜|]")) errors.Add("所选风格不在当前完整规则中。");
  // The lookarounds stop "A01" from matching inside "BA012". An empty selection skips both this
  // check and the existence check.
  if(selected.Length>0 && Regex.IsMatch(prompt,@"(?<![A-Z0-9])"+Regex.Escape(selected)+@"(?![A-Z0-9])")) errors.Add("客户可见分镜提示词不得包含内部风格编号。");
  if(expected.TryGetValue(selected,out var required) && !prompt.Contains(required,StringComparison.Ordinal)) errors.Add("分镜缺少当前风格库规定的四短语风格约束。");
  if(expected.Any(pair=>pair.Key!=selected && prompt.Contains(pair.Value,StringComparison.Ordinal))) errors.Add("分镜使用了其他风格的四短语约束。");
  return errors;
 }
}
