/*
 * Runs the client with licence flags, each time against a fresh per-user data folder, and checks
 * the exit code 3 and the JSON or console text it gives when no valid lease exists. The cases are:
 * no lease stored, a stored lease that fails the signature or format check, a licence server that
 * refuses, and no server listening.
 */
using Xunit;

namespace Galretor.Tests;

public class LicenseTests
{
    [Fact]
    public void LicenseCheckRefusesWithoutALease()
    {
        var result = Programs.Client("--license-check");
        Assert.Equal(3, result.Code);
        Assert.False(result.Json.GetProperty("authorized").GetBoolean());
        // With no lease stored, checkAfterMs is expected to be zero.
        Assert.Equal(0, result.Json.GetProperty("checkAfterMs").GetInt64());
        Assert.Contains("尚未激活", result.Json.GetProperty("message").GetString());
    }

    [Fact]
    public void LicenseStatusPrintsTheStatusJson()
    {
        var result = Programs.Client("--license-status");
        Assert.Equal(0, result.Code);
        Assert.False(result.Json.GetProperty("authorized").GetBoolean());
        // The status JSON carries the same machine code that --machine-code prints, compared after
        // trimming that output's newline.
        Assert.Equal(Programs.Client("--machine-code").Out.Trim(), result.Json.GetProperty("machineCode").GetString());
    }

    [Theory]
    [InlineData("{\"payload\":\"e30=\",\"signature\":\"AAAA\"}", "授权文件签名无效。")]
    [InlineData("{\"payload\":42}", "授权文件格式无效。")]
    public void StoredLeaseThatDoesNotVerifyIsRefused(string lease, string message)
    {
        var data = Programs.TempFolder();
        Directory.CreateDirectory(Path.Combine(data, "Galretor"));
        File.WriteAllText(Path.Combine(data, "Galretor", "license.lease"), lease);
        // This XDG_DATA_HOME replaces the fresh folder Run assigns, so the client finds the lease
        // written under Galretor/license.lease.
        var result = Programs.Run(Programs.ClientAssembly, ["--license-check"], environment: new Dictionary<string, string> { ["XDG_DATA_HOME"] = data });
        Assert.Equal(3, result.Code);
        Assert.Equal(message, result.Json.GetProperty("message").GetString());
    }

    [Fact]
    public void OnlineActivationGetsTheServerRefusal()
    {
        var (server, address) = Programs.StartServer(Programs.TempFolder());
        try
        {
            var environment = new Dictionary<string, string> { ["GALRETOR_LICENSE_SERVER"] = address };
            // Activation is tried twice: once with --online-activate and a user name, and once
            // with no arguments and the name typed at the interactive prompt, which also prints
            // the machine code.
            var flag = Programs.Run(Programs.ClientAssembly, ["--online-activate", "alice"], environment: environment);
            Assert.Equal(3, flag.Code);
            Assert.Contains("授权服务替身拒绝所有授权请求", flag.Out);
            var prompt = Programs.Run(Programs.ClientAssembly, [], "alice\n", environment);
            Assert.Equal(3, prompt.Code);
            Assert.Contains("本机机器码：", prompt.Out);
            Assert.Contains("授权服务替身拒绝所有授权请求", prompt.Out);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void OnlineActivationWithoutAServerSaysSo()
    {
        var result = Programs.Client("--online-activate", "alice");
        Assert.Equal(3, result.Code);
        // Run points GALRETOR_LICENSE_SERVER at a loopback port nothing listens on, so activation
        // cannot connect.
        Assert.Contains("无法连接授权服务器", result.Out);
    }

    [Fact]
    public void InteractivePromptExitsOnAnEmptyLine()
    {
        // A single newline at the prompt ends the session with code 0 after the status is printed,
        // without any connection attempt.
        var result = Programs.Run(Programs.ClientAssembly, [], "\n");
        Assert.Equal(0, result.Code);
        Assert.Contains("授权状态：未授权", result.Out);
        Assert.DoesNotContain("无法连接", result.Out);
    }
}
