/*
 * Builds a throwaway install tree from the client and launcher build outputs, then runs the
 * launcher as a child process. It checks that the launcher passes arguments, standard input,
 * standard output and exit codes through to the client version that current.json names. It also
 * checks that the launcher exits with code 1 and a single stderr message when that pointer is
 * missing, holds a relative path, or names a version with no files.
 */
using Xunit;

namespace Galretor.Tests;

public class LauncherTests
{
    /// <summary>
    /// An install root as the README lays it out: current.json, versions/3.3.02 with the client's
    /// build output, runtime/dotnet.exe linked to the machine's dotnet, the launcher in launcher/.
    /// </summary>
    private static string InstallRoot(string currentJson)
    {
        var root = Programs.TempFolder();
        File.WriteAllText(Path.Combine(root, "current.json"), currentJson);
        // The client is copied under versions/3.3.02, the version that current.json names unless a
        // test overwrites it.
        Programs.CopyTree(Programs.Output("001_Galretor/src"), Path.Combine(root, "versions", "3.3.02"));
        Programs.CopyTree(Programs.Output("003_ValdaRio/src"), Path.Combine(root, "launcher"));
        Directory.CreateDirectory(Path.Combine(root, "runtime"));
        // Takes the first PATH folder that holds a file named dotnet; First throws if there is
        // none, so these tests need the dotnet host on PATH.
        var dotnet = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "dotnet")).First(File.Exists);
        File.CreateSymbolicLink(Path.Combine(root, "runtime", "dotnet.exe"), dotnet);
        return root;
    }

    private static Programs.Result Launch(string root, string? input, params string[] args) =>
        Programs.Run(Path.Combine(root, "launcher", "ValdaRio.dll"), args, input);

    [Fact]
    public void LauncherRunsTheCurrentClientAndReturnsItsExitCode()
    {
        var root = InstallRoot("{\"version\":\"3.3.02\"}");
        var code = Launch(root, null, "--machine-code");
        Assert.Equal(0, code.Code);
        // The launcher's output must equal a direct client run, so it adds nothing of its own to
        // stdout.
        Assert.Equal(Programs.Client("--machine-code").Out, code.Out);
        var refused = Launch(root, null, "--device-proof", "c1");
        // A lone --device-proof argument is refused with exit code 2 and a stderr complaint, and
        // the launcher returns both unchanged.
        Assert.Equal(2, refused.Code);
        Assert.Contains("三个参数", refused.Err);
    }

    [Fact]
    public void LauncherPipesStdinLiveUnderMcp()
    {
        var root = InstallRoot("{\"version\":\"3.3.02\"}");
        var session = Launch(root, "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}\n", "--mcp");
        Assert.Equal(0, session.Code);
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":7,\"result\":{}}", session.Out.Trim());
    }

    [Theory]
    [InlineData(null, "客户端版本指针不存在。")]
    [InlineData("{\"version\":\"../3.3.02\"}", "客户端版本指针无效。")]
    [InlineData("{\"version\":\"3.3.03\"}", "本地 MCP 客户端文件不完整。")]
    public void LauncherRefusesABrokenInstall(string? currentJson, string message)
    {
        // Starts from an install whose current.json is an empty object, then deletes or replaces
        // it for each case; 3.3.03 has no versions folder, so its files are missing.
        var root = InstallRoot("{}");
        if (currentJson is null) File.Delete(Path.Combine(root, "current.json"));
        else File.WriteAllText(Path.Combine(root, "current.json"), currentJson);
        var result = Launch(root, null, "--machine-code");
        Assert.Equal(1, result.Code);
        Assert.Equal(message, result.Err.Trim());
    }
}
