/*
 * Finds the repository and the build outputs from the test assembly's own folder. It starts built
 * programs through the dotnet host with redirected streams and a controlled environment, and
 * collects the exit code, stdout and stderr into a Result. Each Run gets a fresh data folder and
 * points the licence and update URLs at unused loopback ports, unless the caller overrides them.
 * StartServer launches the local server project, and CopyTree assembles install trees for the
 * launcher and skill tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Galretor.Tests;

/// <summary>
/// Runs the built programs as their users do: dotnet &lt;assembly&gt; with arguments, environment
/// and standard input, each client run with its own temp per-user data folder.
/// </summary>
internal static class Programs
{
    /// <summary>
    /// Takes the name of the parent of the test output folder: from bin/Debug/net10.0/ this gives
    /// Debug, so Output reads the builds of the same configuration the tests were built in.
    /// </summary>
    private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)))!;

    internal static readonly string Root = FindRoot(AppContext.BaseDirectory);

    /// <summary>
    /// For example, Output("001_Galretor/src") gives
    /// &lt;Root&gt;/001_Galretor/src/bin/Debug/net10.0 in a Debug build.
    /// </summary>
    internal static string Output(string project) => Path.Combine(Root, project, "bin", Configuration, "net10.0");

    internal static string ClientAssembly => Path.Combine(Output("001_Galretor/src"), "AlviVik.dll");

    internal static string TempFolder()
    {
        // A GUID in N format (32 hex digits, no dashes) gives every call its own folder, so tests
        // running in parallel never share one.
        var folder = Path.Combine(Path.GetTempPath(), "galretor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal sealed record Result(int Code, string Out, string Err)
    {
        /// <summary>
        /// Parses Out again on each access and throws if the output is not a single JSON document.
        /// </summary>
        internal JsonElement Json => JsonDocument.Parse(Out).RootElement;
    }

    internal static Result Run(string assembly, IEnumerable<string> args, string? input = null, IDictionary<string, string>? environment = null)
    {
        // UTF-8 is used both ways so the Chinese messages survive; the input encoding writes no
        // BOM, which would otherwise arrive as the first bytes of the child's stdin.
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false)
        };
        info.ArgumentList.Add(assembly);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // A fresh XDG_DATA_HOME for each run gives the client empty per-user data, so no lease or
        // state carries over between runs.
        info.Environment["XDG_DATA_HOME"] = TempFolder();
        // No run reaches the addresses the client names: an unused local port stands in.
        info.Environment["GALRETOR_LICENSE_SERVER"] = "http://127.0.0.1:" + FreePort();
        info.Environment["GALRETOR_UPDATE_MANIFEST"] = "http://127.0.0.1:" + FreePort() + "/stable.json";
        // Caller entries are applied last, so they replace the defaults set above.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        // Both output streams are drained asynchronously before input is written, so a child that
        // fills one pipe cannot stall while the test waits on the other.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null) process.StandardInput.Write(input);
        // Closing stdin, even when there is no input, ends it, so a child that reads until end of
        // input can finish.
        process.StandardInput.Close();
        // After two minutes the whole process tree is killed and a TimeoutException carries the
        // command line.
        if (!process.WaitForExit(120_000)) { process.Kill(true); throw new TimeoutException(assembly + " " + string.Join(" ", args)); }
        return new Result(process.ExitCode, output.Result, error.Result);
    }

    internal static Result Client(params string[] args) => Run(ClientAssembly, args);

    internal static int FreePort()
    {
        // Port 0 lets the operating system pick a free loopback port, which is read back and
        // released at once.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the stand-in licence and update server on a free port, serving files from folder.
    /// </summary>
    internal static (Process Server, string Address) StartServer(string folder)
    {
        int port = FreePort();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        info.ArgumentList.Add(Path.Combine(Output("stubs/StandInServer"), "StandInServer.dll"));
        info.ArgumentList.Add(port.ToString());
        info.ArgumentList.Add(folder);
        var server = Process.Start(info)!;
        // Blocks until that line arrives, so callers only connect after the server listens.
        server.StandardOutput.ReadLine(); // it prints one line once it listens
        return (server, "http://127.0.0.1:" + port);
    }

    /// <summary>
    /// Copies a build output, keeping links (node.exe) as links.
    /// </summary>
    internal static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var entry in new DirectoryInfo(source).EnumerateFileSystemInfos())
        {
            var target = Path.Combine(destination, entry.Name);
            // LinkTarget is non-null only for symbolic links, which are recreated pointing at the
            // same target instead of being copied or followed.
            if (entry.LinkTarget is not null) File.CreateSymbolicLink(target, entry.LinkTarget);
            else if (entry is DirectoryInfo) CopyTree(entry.FullName, target);
            else File.Copy(entry.FullName, target);
        }
    }

    private static string FindRoot(string start)
    {
        var directory = new DirectoryInfo(start);
        while (!Directory.Exists(Path.Combine(directory.FullName, "001_Galretor"))) directory = directory.Parent!;
        return directory.FullName;
    }
}
