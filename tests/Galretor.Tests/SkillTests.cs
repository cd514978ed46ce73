/*
 * Covers the client's skill folder handling: the integrity status command run against an empty or
 * altered skills root, and ManagedSkillUpdate, which installs named skill folders from source
 * directories into a root. ManagedSkillUpdate records the names it manages in an inventory file
 * and leaves other folders alone. Skill writes a minimal SKILL.md whose front matter declares a
 * name that may differ from its folder's name. This lets tests show that the declared name, not
 * the folder name, decides which folders an update claims.
 */
using Galretor.AiComicDrama;
using Xunit;

namespace Galretor.Tests;

public class SkillTests
{
    private static string Skill(string parent, string folder, string declaredName)
    {
        var directory = Path.Combine(parent, folder);
        Directory.CreateDirectory(directory);
        // The front matter name is what the update compares with its key; the heading only repeats
        // the folder name.
        File.WriteAllText(Path.Combine(directory, "SKILL.md"), $"---\nname: {declaredName}\n---\n# {folder}\n");
        return directory;
    }

    [Fact]
    public void IntegrityStatusNamesTheFirstMissingOrChangedFile()
    {
        var root = Programs.TempFolder();
        // An empty root fails with code 5 and names the first missing file; once that file exists
        // with other content, it is reported as modified.
        var empty = Programs.Client("--skills-root", root, "--skill-integrity-status");
        Assert.Equal(5, empty.Code);
        Assert.False(empty.Json.GetProperty("success").GetBoolean());
        Assert.Contains("缺少文件：produce-ai-comic-drama/agents/openai.yaml", empty.Json.GetProperty("message").GetString());

        Directory.CreateDirectory(Path.Combine(root, "produce-ai-comic-drama", "agents"));
        File.WriteAllText(Path.Combine(root, "produce-ai-comic-drama", "agents", "openai.yaml"), "changed");
        var changed = Programs.Client("--skills-root", root, "--skill-integrity-status");
        Assert.Equal(5, changed.Code);
        Assert.Contains("已被修改：produce-ai-comic-drama/agents/openai.yaml", changed.Json.GetProperty("message").GetString());
    }

    [Fact]
    public void SkillsRootWithoutAValueIsRefused()
    {
        // --skills-root as the last argument has no value, so the client refuses with code 2 and
        // names the flag on stderr.
        var result = Programs.Client("--skill-integrity-status", "--skills-root");
        Assert.Equal(2, result.Code);
        Assert.Contains("--skills-root", result.Err);
    }

    [Fact]
    public void BundledSkillsAreInstalledOnEveryStart()
    {
        var client = Programs.TempFolder();
        // A private copy of the client build lets the test add bundled skills under its skills
        // folder without touching the shared build output.
        Programs.CopyTree(Programs.Output("001_Galretor/src"), client);
        Skill(Path.Combine(client, "skills"), "douziai-mj", "douziai-mj");
        var root = Programs.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "my-notes"));
        var assembly = Path.Combine(client, "AlviVik.dll");

        // Two starts show that the bundled skill is installed again on each start, that the user's
        // my-notes folder survives, and that the inventory keeps its entry.
        for (int start = 0; start < 2; start++)
        {
            var result = Programs.Run(assembly, ["--skills-root", root, "--license-status"]);
            Assert.Equal(0, result.Code);
            Assert.Contains("name: douziai-mj", File.ReadAllText(Path.Combine(root, "douziai-mj", "SKILL.md")));
            Assert.True(Directory.Exists(Path.Combine(root, "my-notes")));
            Assert.Contains("douziai-mj", File.ReadAllLines(Path.Combine(root, ManagedSkillUpdate.InventoryName)));
        }

        // A bundled folder named Bad_Name makes the start fail with code 6, and the sorted
        // snapshots before and after show that nothing under the root changed.
        Skill(Path.Combine(client, "skills"), "Bad_Name", "bad-name");
        var before = Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order().ToArray();
        var refused = Programs.Run(assembly, ["--skills-root", root, "--license-status"]);
        Assert.Equal(6, refused.Code);
        Assert.Contains("无效名称：Bad_Name", refused.Err);
        Assert.Equal(before, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order().ToArray());
    }

    [Fact]
    public void UpdateRefusesBadNamesMismatchedEntriesAndLinks()
    {
        var sources = Programs.TempFolder();
        var root = Path.Combine(Programs.TempFolder(), "skills");
        // Construction throws for three cases: a key with a path segment, a key that differs from
        // the declared name, and a source folder containing a symbolic link.
        Assert.Throws<InvalidDataException>(() => new ManagedSkillUpdate(root, new Dictionary<string, string> { ["../escape"] = Skill(sources, "escape", "escape") }));
        Assert.Throws<InvalidDataException>(() => new ManagedSkillUpdate(root, new Dictionary<string, string> { ["douziai-mj"] = Skill(sources, "mj", "douziai-video") }));
        var linked = Skill(sources, "linked", "linked-skill");
        File.CreateSymbolicLink(Path.Combine(linked, "outside"), Path.GetTempPath());
        Assert.Throws<IOException>(() => new ManagedSkillUpdate(root, new Dictionary<string, string> { ["linked-skill"] = linked }));
    }

    [Fact]
    public void UpdateClaimsDeclaredFoldersKeepsUserFoldersAndRemembersNames()
    {
        var sources = Programs.TempFolder();
        var root = Programs.TempFolder();
        Directory.CreateDirectory(Path.Combine(root, "my-notes"));
        Skill(root, "old-mj-copy", "douziai-mj");
        // old-mj-copy declares douziai-mj, so the first update claims and removes it, while
        // my-notes, which has no SKILL.md, stays.
        using (var first = new ManagedSkillUpdate(root, new Dictionary<string, string> { ["douziai-mj"] = Skill(sources, "v1", "douziai-mj"), ["alpha-skill"] = Skill(sources, "alpha", "alpha-skill") }))
            first.Commit();
        Assert.False(Directory.Exists(Path.Combine(root, "old-mj-copy")));
        Assert.True(Directory.Exists(Path.Combine(root, "my-notes")));

        // The second update leaves out alpha-skill: its folder is removed, yet its name is still
        // listed in the inventory.
        using (var second = new ManagedSkillUpdate(root, new Dictionary<string, string> { ["douziai-mj"] = Skill(sources, "v2", "douziai-mj") }))
            second.Commit();
        Assert.False(Directory.Exists(Path.Combine(root, "alpha-skill")));
        Assert.Contains("alpha-skill", File.ReadAllLines(Path.Combine(root, ManagedSkillUpdate.InventoryName)));
        // Only the user folder and the one current skill remain; OrderDescending puts my-notes
        // first.
        Assert.Equal(["my-notes", "douziai-mj"], Directory.GetDirectories(root).Select(Path.GetFileName).OrderDescending());
    }
}
