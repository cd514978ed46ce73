namespace Galretor.AiComicDrama;

/// <summary>
/// Installs the skills bundled with this client version (folders under skills/ beside
/// AlviVik.dll) into the skills root when the installed ones fail the integrity check. Any failure
/// throws; nothing is written to stdout.
/// </summary>
internal static class PackagedSkillInstaller
{
    internal static void ApplyIfPresent()
    {
        string bundle = Path.Combine(AppContext.BaseDirectory, "skills");
        if (!Directory.Exists(bundle) || InstalledSkillIntegrity.Verify(null).Success) return;
        var sources = Directory.GetDirectories(bundle).ToDictionary(directory => Path.GetFileName(directory), directory => directory);
        using var update = new ManagedSkillUpdate(InstalledSkillIntegrity.SkillsRoot, sources);
        update.Commit();
    }
}
