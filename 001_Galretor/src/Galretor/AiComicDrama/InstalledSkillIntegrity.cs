using System.Security.Cryptography;
namespace Galretor.AiComicDrama;

/// <summary>
/// Outcome of a skill integrity check or an update check.
/// </summary>
internal sealed record ServiceResult(bool Success, string Message);

/// <summary>
/// Checks the installed skills against the hashes listed in GeneratedThinSkillIntegrity.Files.
/// </summary>
internal static class InstalledSkillIntegrity
{
    /// <summary>
    /// GALRETOR_SKILLS_ROOT (set by Program from --skills-root), else ~/.codex/skills.
    /// </summary>
    internal static string SkillsRoot =>
        Environment.GetEnvironmentVariable("GALRETOR_SKILLS_ROOT") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "skills");

    internal static ServiceResult Verify(string? skillsRoot)
    {
        string root = skillsRoot ?? SkillsRoot;
        foreach (var (relativePath, expected) in GeneratedThinSkillIntegrity.Files)
        {
            string file = Path.Combine(root, relativePath);
            if (!File.Exists(file)) return new ServiceResult(false, "已安装 Skill 缺少文件：" + relativePath);
            using var stream = File.OpenRead(file);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase))
                return new ServiceResult(false, "已安装 Skill 文件已被修改：" + relativePath);
        }
        return new ServiceResult(true, "已安装 Skill 完整性校验通过。");
    }
}
