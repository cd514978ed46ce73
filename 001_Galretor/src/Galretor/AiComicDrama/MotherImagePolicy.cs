/*
 * Checks the metadata reported for a one-image contact-sheet mother image against a revision
 * policy read from routing JSON. Problems are collected as error and warning messages rather than
 * thrown. It verifies that generation and revision counts agree and that unlimited or over-budget
 * revisions carry authorization evidence. It also requires the QC status to be one of three final
 * values and the reported pixel size to match the storyboard ratio.
 */
using System.Text.Json;
namespace Galretor.AiComicDrama;
/// <summary>
/// AcceptDimensionDefects is true only when no errors arose and QC ended as limit_reached or
/// accepted_with_issues. In that case aspect-ratio mismatches are reported as warnings instead of
/// errors.
/// </summary>
internal sealed record MotherImageOutcome(bool AcceptDimensionDefects, IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings);
internal static class MotherImagePolicy {
 internal static MotherImageOutcome Validate(JsonElement args, string plan, JsonElement routing) {
  var errors=new List<string>(); var warnings=new List<string>();
  // Any other plan returns an empty, not-accepted outcome without reading args or routing.
  if(plan!="one_image_contact_sheet") return new(false,errors,warnings);
  var policy=routing.GetProperty("mother_image_revision_policy");
  int max=policy.GetProperty("default_max_revisions").GetInt32();
  // A policy that counts the first generation as a revision, or sets authorized_max_revisions to
  // anything but null, contradicts the count rule below, so this throws instead of adding an
  // error. A missing property throws from GetProperty.
  if(policy.GetProperty("initial_generation_counts_as_revision").GetBoolean() || policy.GetProperty("authorized_max_revisions").ValueKind!=JsonValueKind.Null) throw new InvalidDataException("母图修订策略与客户端语义不一致");
  int gen=Int(args,"contact_sheet_generation_count"), revisions=Int(args,"contact_sheet_revision_count"); var qc=Text(args,"contact_sheet_qc_status"); var authorization=Text(args,"contact_sheet_revision_authorization_evidence"); var acceptance=Text(args,"contact_sheet_acceptance_evidence");
  bool unlimitedReported=args.TryGetProperty("contact_sheet_unlimited_revision_authorized",out var authorized) && authorized.ValueKind is JsonValueKind.True or JsonValueKind.False;
  bool unlimited=unlimitedReported && authorized.GetBoolean();
  if(gen<1) errors.Add("母图必须提交真实的累计生成次数 contact_sheet_generation_count");
  // Revisions must equal generations minus one: gen 3 requires revisions 2, and gen 1 requires 0.
  // Missing fields read as -1 and fail.
  if(revisions<0 || gen<1 || revisions!=gen-1) errors.Add("母图修改次数必须为累计生成次数减1；初次生成不计修改");
  if(!unlimitedReported) errors.Add("母图必须明确提交 contact_sheet_unlimited_revision_authorized");
  if((unlimited || revisions>max) && string.IsNullOrWhiteSpace(authorization)) errors.Add("授权续改或超出默认修改预算必须提供真实用户授权依据和适用范围");
  if(qc!="pass" && qc!="limit_reached" && qc!="accepted_with_issues") errors.Add("母图检查尚未完成或仍有内容问题；交付当前图片，由用户决定是否修改");
  if(qc=="limit_reached") {
   // limit_reached is valid only once revisions reach the default budget; with max 2, revisions
   // must be at least 2.
   if(revisions<max) errors.Add("尚未达到默认修改预算，不能标记 limit_reached");
   if(unlimited) errors.Add("已有不限次数续改授权，不能因累计次数标记 limit_reached");
   warnings.Add($"母图已完成{revisions}次修改，交付实际第{gen}版；图片仍有缺陷，格式通过不代表图片通过。");
  }
  if(qc=="accepted_with_issues") {
   if(string.IsNullOrWhiteSpace(acceptance)) errors.Add("接受缺陷版必须提供用户对当前版本的明确接受依据");
   warnings.Add("用户接受当前带缺陷母图；格式通过不代表图片通过。");
  }
  int width=Int(args,"contact_sheet_width_px"), height=Int(args,"contact_sheet_height_px"); var ratio=Text(args,"storyboard_video_ratio");
  if(width<=0 || height<=0) errors.Add("一张图母图方案须提交实际可读图片的正整数宽高元数据");
  var parts=ratio.Split(':',StringSplitOptions.TrimEntries);
  bool ratioOk=parts.Length==2 && double.TryParse(parts[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var rw) && double.TryParse(parts[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double rh) && double.IsFinite(rw)&&double.IsFinite(rh)&&rw>0&&rh>0 && double.IsFinite(rw/rh);
  if(!ratioOk) errors.Add("必须提交第一步实际视频比例 storyboard_video_ratio，格式为正数W:H");
  // This is computed before the ratio check, so a ratio mismatch can never block acceptance.
  bool accepted=errors.Count==0 && (qc=="limit_reached" || qc=="accepted_with_issues");
  if(ratioOk && width>0 && height>0) {
   double expected=double.Parse(parts[0],System.Globalization.CultureInfo.InvariantCulture)/double.Parse(parts[1],System.Globalization.CultureInfo.InvariantCulture);
   var ratioErrors=new List<string>();
   // Uses a relative tolerance of 0.5%. For "16:9" the expected value is about 1.7778: 1920x1080
   // passes, while 1920x1090 gives about 1.7615, off by roughly 0.9%, and fails.
   if(Math.Abs(width/(double)height-expected)/expected>0.005) ratioErrors.Add("母图实际宽高比不符合第一步视频比例");
   if(accepted) warnings.AddRange(ratioErrors);
   else errors.AddRange(ratioErrors);
  }
  return new MotherImageOutcome(accepted,errors,warnings);
 }
 /// <summary>
 /// Returns -1 when the property is absent, not a number, or not representable as Int32, so the
 /// range checks above reject it.
 /// </summary>
 internal static int Int(JsonElement value,string name)=>value.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out int i)?i:-1;
 /// <summary>
 /// Returns an empty string for absent or non-string properties, so the comparisons above treat
 /// them as unset.
 /// </summary>
 internal static string Text(JsonElement value,string name)=>value.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
}
