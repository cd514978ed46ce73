/*
 * Validates a one-image contact-sheet submission against the mother-image revision policy in the
 * routing JSON, and returns error and warning messages plus a flag saying the result was accepted
 * with known defects. Any other plan returns at once with empty lists. The checks run in order:
 * revision counting, the unlimited-revision flag and its evidence, QC status, pixel size, and
 * finally aspect ratio against the storyboard ratio. The flag is fixed before the ratio check, so
 * a ratio mismatch becomes a warning on an accepted-with-issues result and an error otherwise. The
 * Int and Text helpers turn missing or wrongly typed fields into -1 or an empty string, so absent
 * data fails the checks.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Galretor.AiComicDrama;

internal sealed record MotherImageOutcome(bool AcceptDimensionDefects,IReadOnlyList<string> Errors,IReadOnlyList<string> Warnings);

internal static class MotherImagePolicy {
    internal static MotherImageOutcome Validate(JsonElement args,string plan,JsonElement routing) {
        var errors=new List<string>(); var warnings=new List<string>();
        // Any plan other than the contact sheet skips every check and gets a false flag.
        if(plan!="one_image_contact_sheet") return new(false,errors,warnings);
        var policy=routing.GetProperty("mother_image_revision_policy");
        int defaultMax=policy.GetProperty("default_max_revisions").GetInt32();
        // A policy that counts the first generation as a revision, or sets
        // authorized_max_revisions to anything but JSON null, throws instead of producing
        // messages.
        if(policy.GetProperty("initial_generation_counts_as_revision").GetBoolean()||policy.GetProperty("authorized_max_revisions").ValueKind!=JsonValueKind.Null)
            throw new InvalidDataException("母图修订策略与客户端语义不一致");
        int generation=Int(args,"contact_sheet_generation_count");
        int revision=Int(args,"contact_sheet_revision_count");
        string qcStatus=Text(args,"contact_sheet_qc_status");
        string revisionEvidence=Text(args,"contact_sheet_revision_authorization_evidence");
        string acceptEvidence=Text(args,"contact_sheet_acceptance_evidence");
        bool unlimitedProvided=args.TryGetProperty("contact_sheet_unlimited_revision_authorized",out var unlimited)
            && unlimited.ValueKind is JsonValueKind.True or JsonValueKind.False;
        bool unlimitedApplies=unlimitedProvided&&unlimited.GetBoolean();
        if(generation<1)errors.Add("母图必须提交真实的累计生成次数 contact_sheet_generation_count");
        // The first generation is not a revision, so generation 3 must come with revision 2; a
        // missing count (-1) always fails here.
        if(revision<0||generation<1||revision!=generation-1)
            errors.Add("母图修改次数必须为累计生成次数减1；初次生成不计修改");
        if(!unlimitedProvided)errors.Add("母图必须明确提交 contact_sheet_unlimited_revision_authorized");
        // With default_max_revisions 2, revision 3 needs authorization evidence, and so does any
        // submission whose unlimited flag is true.
        if((unlimitedApplies||revision>defaultMax)&&string.IsNullOrWhiteSpace(revisionEvidence))
            errors.Add("授权续改或超出默认修改预算必须提供真实用户授权依据和适用范围");
        if(qcStatus!="pass"&&qcStatus!="limit_reached"&&qcStatus!="accepted_with_issues")
            errors.Add("母图检查尚未完成或仍有内容问题；交付当前图片，由用户决定是否修改");
        if(qcStatus=="limit_reached"){
            if(revision<defaultMax)errors.Add("尚未达到默认修改预算，不能标记 limit_reached");
            if(unlimitedApplies)errors.Add("已有不限次数续改授权，不能因累计次数标记 limit_reached");
            // The warning is added even when the two checks above add errors.
            warnings.Add($"母图已完成{revision}次修改，交付实际第{generation}版；图片仍有缺陷，格式通过不代表图片通过。");
        }
        if(qcStatus=="accepted_with_issues"){
            if(string.IsNullOrWhiteSpace(acceptEvidence))errors.Add("接受缺陷版必须提供用户对当前版本的明确接受依据");
            warnings.Add("用户接受当前带缺陷母图；格式通过不代表图片通过。");
        }
        int width=Int(args,"contact_sheet_width_px");
        int height=Int(args,"contact_sheet_height_px");
        if(width<=0||height<=0)errors.Add("一张图母图方案须提交实际可读图片的正整数宽高元数据");
        // Trimming lets "16 : 9" split into "16" and "9"; an empty or colon-less value gives one
        // part and fails.
        var ratioParts=Text(args,"storyboard_video_ratio").Split(':',StringSplitOptions.TrimEntries);
        bool ratioOk=ratioParts.Length==2
            && double.TryParse(ratioParts[0],NumberStyles.Float,CultureInfo.InvariantCulture,out var ratioWidth)
            && double.TryParse(ratioParts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var ratioHeight)
            && double.IsFinite(ratioWidth)&&double.IsFinite(ratioHeight)
            && ratioWidth>0&&ratioHeight>0&&double.IsFinite(ratioWidth/ratioHeight);
        if(!ratioOk)errors.Add("必须提交第一步实际视频比例 storyboard_video_ratio，格式为正数W:H");
        // Computed before the ratio check, so a ratio mismatch decides whether its own message is
        // an error or a warning but never changes this flag.
        bool acceptedWithIssues=errors.Count==0 && qcStatus is "limit_reached" or "accepted_with_issues";
        if(ratioOk&&width>0&&height>0){
            double expected=double.Parse(ratioParts[0],CultureInfo.InvariantCulture)/double.Parse(ratioParts[1],CultureInfo.InvariantCulture);
            // Relative difference: 1920x1088 against 16:9 gives 1.7647 vs 1.7778, about 0.0074,
            // which exceeds the 0.005 limit; 1920x1080 gives 0.
            double diff=Math.Abs((double)width/height-expected)/expected;
            var ratioMessages=new List<string>();
            if(diff>0.005) ratioMessages.Add("母图实际宽高比不符合第一步视频比例");
            if(acceptedWithIssues) warnings.AddRange(ratioMessages); else errors.AddRange(ratioMessages);
        }
        return new(acceptedWithIssues,errors,warnings);
    }
    static int Int(JsonElement value,string name)=>value.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt32(out var n)?n:-1;
    static string Text(JsonElement value,string name)=>value.TryGetProperty(name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()??"":"";
}
