/*
 * Replaces a set of skill directories under one root with new copies, while an exclusive lock file
 * beside the root is held. The constructor validates every source and existing directory, picks
 * which existing directories to remove, and stages copies plus a new inventory in a workspace
 * folder beside the root. Commit moves the old directories into the workspace, moves the staged
 * ones into place and swaps the inventory, undoing finished steps if any step throws. Dispose
 * deletes the workspace unless a failed recovery must keep it, then releases the lock.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
namespace Galretor.AiComicDrama;
/// <summary>
/// 更新 Skill 集合时不能把文件系统同步误当成事务。这里先验证、分阶段复制，再用
/// 原子重命名切换；只替换确认由旧版本管理的名称。
/// </summary>
internal sealed class ManagedSkillUpdate : IDisposable
{
    /// <summary>
    /// The inventory file in the root: a header line followed by one managed name per line.
    /// </summary>
    internal const string InventoryName = ".galretor-managed-skills";
    private const string InventoryHeader = "galretor-managed-skills-v1";
    /// <summary>
    /// These names count as managed even when no inventory lists them.
    /// </summary>
    private static readonly string[] HistoricalNames = [
        "produce-ai-comic-drama", "douziai-mj", "douziai-writing", "douziai-video",
        "douziai-xianxiajg", "midjourney-ai-comic-style-router",
        "oriental-xianxia-megastructure", "screenplay-writing-workshop"];
    private readonly string root, workspace;
    /// <summary>
    /// Opened with FileShare.None and held until Dispose, so a second update of the same root
    /// cannot open the lock while this one lives.
    /// </summary>
    private readonly FileStream updateLock;
    private readonly Dictionary<string, string> sources;
    private bool preserveBackup;
    /// <summary>
    /// A case-insensitive union of historical, source and inventory names. It decides what gets
    /// removed and is written out as the new inventory.
    /// </summary>
    private readonly HashSet<string> knownNames =
        new HashSet<string>(HistoricalNames, StringComparer.OrdinalIgnoreCase);
    private readonly List<string> removals = new List<string>();
    internal ManagedSkillUpdate(string skillsRoot,
                                IDictionary<string, string> skillSources)
    {
        // Trimming the separator lets GetDirectoryName and GetFileName give the parent and the
        // folder name, e.g. "/x/skills/" gives the lock "/x/skills.galretor-update.lock".
        root = Path.GetFullPath(skillsRoot).TrimEnd(Path.DirectorySeparatorChar);
        CheckAncestors(root);
        Directory.CreateDirectory(root);
        string parent = Path.GetDirectoryName(root)!;
        string lockPath = Path.Combine(parent, Path.GetFileName(root) + ".galretor-update.lock");
        if (File.Exists(lockPath)) RefuseLink(lockPath);
        updateLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                    FileShare.None);
        // The workspace shares the root's parent, so the moves in Commit stay inside one parent
        // directory.
        workspace = Path.Combine(parent, ".galretor-skill-update-" + Guid.NewGuid().ToString("N"));
        sources = new Dictionary<string, string>(skillSources, StringComparer.OrdinalIgnoreCase);
        try
        {
            if (sources.Count == 0) throw new InvalidDataException("新版 Skill 清单为空，已停止更新。");
            foreach (var source in sources)
            {
                ValidateName(source.Key);
                ValidateTree(source.Value);
                // The front-matter name in the source's SKILL.md must equal the key. A missing or
                // unparsable file yields "", which never matches.
                if (!string.Equals(ReadSkillName(source.Value), source.Key,
                                   StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("新版 Skill 名称或入口不完整：" + source.Key);
                knownNames.Add(source.Key);
                // A file with this name would make the later Directory.Move into the root fail.
                if (File.Exists(Path.Combine(root, source.Key)))
                    throw new IOException("Skill 目标被同名文件占用：" + source.Key);
            }
            string inventory = Path.Combine(root, InventoryName);
            if (File.Exists(inventory))
            {
                RefuseLink(inventory);
                string[] lines = File.ReadAllLines(inventory);
                // Every name after the header must pass ValidateName; one bad line aborts the
                // whole update.
                if (lines.Length == 0 || lines[0] != InventoryHeader)
                    throw new InvalidDataException("晨星 Skill 安装清单损坏。");
                foreach (string name in lines.Skip(1)) { ValidateName(name); knownNames.Add(name); }
            }
            else if (Directory.Exists(inventory))
                throw new IOException("Skill 清单路径被目录占用。");
            foreach (string directory in Directory.GetDirectories(root))
            {
                string name = Path.GetFileName(directory);
                if (name == ".system") continue;
                // An unlisted folder still counts as managed if it is not a link and its SKILL.md
                // declares a known name. For example, "mj-old" declaring douziai-mj is removed.
                // SKILL.md is only read for unlisted, non-link folders.
                bool declaredName = !knownNames.Contains(name)
                    && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0
                    && knownNames.Contains(ReadSkillName(directory));
                if (!knownNames.Contains(name) && !declaredName)
                    continue;
                ValidateTree(directory);
                removals.Add(directory);
            }
            foreach (var source in sources)
            {
                string staged = Path.Combine(workspace, "new", source.Key);
                CopyTree(source.Value, staged);
                // Staged files are made read-only; DeleteTree clears the flag before deleting.
                foreach (string file in Directory.GetFiles(staged, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.ReadOnly);
            }
            Directory.CreateDirectory(Path.Combine(workspace, "old"));
            // Names are sorted case-insensitively and written as UTF-8 without a byte order mark.
            File.WriteAllLines(Path.Combine(workspace, "inventory"),
                               new[] { InventoryHeader }.Concat(knownNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)),
                               new UTF8Encoding(false));
        }
        catch { Dispose(); throw; }
    }
    internal void Commit()
    {
        var moved = new List<string>();
        var installed = new List<string>();
        string inventoryTarget = Path.Combine(root, InventoryName);
        string oldInventory = Path.Combine(workspace, "old-inventory");
        bool inventoryInstalled = false;
        try
        {
            // Links are checked again, because paths may change between construction and Commit.
            CheckAncestors(root);
            foreach (string directory in removals) ValidateTree(directory);
            // Every source name is in knownNames, so an existing folder with a new skill's name is
            // moved out here before the install move needs that name.
            foreach (string directory in removals)
            {
                string destination = Path.Combine(workspace, "old", Path.GetFileName(directory));
                Directory.Move(directory, destination);
                moved.Add(directory);
            }
            foreach (string name in sources.Keys)
            {
                string target = Path.Combine(root, name);
                Directory.Move(Path.Combine(workspace, "new", name), target);
                installed.Add(target);
            }
            // The previous inventory waits in the workspace so recovery can restore it.
            if (File.Exists(inventoryTarget)) File.Move(inventoryTarget, oldInventory);
            File.Move(Path.Combine(workspace, "inventory"), inventoryTarget);
            inventoryInstalled = true;
        }
        catch (Exception cause)
        {
            // Undoes in reverse: inventory first, then installed directories are deleted, then
            // moved directories go back to their original paths.
            try
            {
                if (inventoryInstalled) File.Delete(inventoryTarget);
                if (File.Exists(oldInventory)) File.Move(oldInventory, inventoryTarget);
                foreach (string directory in installed) DeleteTree(directory);
                foreach (string directory in moved)
                    Directory.Move(Path.Combine(workspace, "old", Path.GetFileName(directory)), directory);
            }
            catch (Exception recovery)
            {
                // Keeps the workspace, which holds the old directories, from being deleted by
                // Dispose.
                preserveBackup = true;
                throw new IOException("Skill 更新及恢复未完成，旧文件已保留在：" + workspace,
                                      new AggregateException(cause, recovery));
            }
            // Recovery succeeded, so the original failure is rethrown unchanged.
            throw;
        }
    }
    /// <summary>
    /// The finally releases the lock even if deleting the workspace throws.
    /// </summary>
    public void Dispose() { try { if (!preserveBackup && Directory.Exists(workspace)) DeleteTree(workspace); } finally { updateLock.Dispose(); } }
    private static void ValidateName(string name)
    {
        // Accepts groups of lowercase ASCII letters and digits joined by single hyphens, up to 128
        // characters. "douziai-mj" passes; "Douziai", "a--b" and "-a" fail.
        if (name.Length > 128 || !Regex.IsMatch(
            name, @"\A[a-z0-9]+(?:-[a-z0-9]+)*\z"))
            throw new InvalidDataException("Skill 清单含无效名称：" + name);
    }
    private static string ReadSkillName(string directory)
    {
        string file = Path.Combine(directory, "SKILL.md");
        if (!File.Exists(file)) return "";
        RefuseLink(file);
        using var reader = new StreamReader(file, Encoding.UTF8, true);
        // Front matter must start with a "---" line; the reader detects a byte order mark.
        if ((reader.ReadLine()?.Trim() ?? "") != "---") return "";
        // Reads at most 256 lines after the opening delimiter and stops at the closing "---". The
        // first name line wins, with optional matching quotes and a trailing # comment, and
        // letters may be of either case.
        for (int i = 0; i < 256; i++)
        {
            string? line = reader.ReadLine();
            if (line is null) break;
            if (line.Trim() == "---") break;
            var match = Regex.Match(line, @"^name:\s*(['""]?)([a-z0-9]+(?:-[a-z0-9]+)*)\1\s*(?:#.*)?$",
                                    RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[2].Value;
        }
        return "";
    }
    /// <summary>
    /// An iterative depth-first walk that throws on any link among the ancestors, the path itself
    /// or its entries. A linked directory is refused before it is pushed, so the walk never follows
    /// one.
    /// </summary>
    internal static void ValidateTree(string path)
    {
        CheckAncestors(path);
        var pending = new Stack<string>();
        pending.Push(path);
        while (pending.Count > 0)
        {
            string current = pending.Pop();
            RefuseLink(current);
            foreach (string entry in Directory.GetFileSystemEntries(current))
            {
                RefuseLink(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
            }
        }
    }
    private static void CheckAncestors(string path)
    {
        // Climbs from the full path to the filesystem root, checking each component that exists.
        for (string? probe = Path.GetFullPath(path); !string.IsNullOrEmpty(probe);
             probe = Path.GetDirectoryName(probe))
            if (Directory.Exists(probe) || File.Exists(probe)) RefuseLink(probe);
    }
    private static void RefuseLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Skill 更新路径含链接或重解析点，已停止：" + path);
    }
    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        foreach (string directory in Directory.GetDirectories(source))
            CopyTree(directory, Path.Combine(destination, Path.GetFileName(directory)));
    }
    private static void DeleteTree(string path)
    {
        // Validating first keeps the recursive delete from reaching through a link outside the
        // tree.
        ValidateTree(path);
        foreach (string entry in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories))
            File.SetAttributes(entry, File.GetAttributes(entry)
                                        & ~FileAttributes.ReadOnly);
        // Read-only flags are cleared on the root and every entry so they cannot block the
        // recursive delete.
        File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        Directory.Delete(path, true);
    }
}
