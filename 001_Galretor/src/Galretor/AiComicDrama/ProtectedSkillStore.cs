namespace Galretor.AiComicDrama;

/// <summary>
/// The protected skill topics: plain files under protected/ beside AlviVik.dll, each keyed by its
/// path relative to that folder with '/'.
/// </summary>
internal sealed class ProtectedSkillStore
{
    private readonly string root = Path.Combine(AppContext.BaseDirectory, "protected");

    internal IEnumerable<string> Topics => Directory.Exists(root)
        ? Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(root, file).Replace('\\', '/')).Order(StringComparer.Ordinal)
        : [];

    internal string Get(string key) =>
        Topics.Contains(key, StringComparer.Ordinal)
            ? File.ReadAllText(Path.Combine(root, key))
            : throw new KeyNotFoundException("未知的 Skill 主题：" + key);
}
