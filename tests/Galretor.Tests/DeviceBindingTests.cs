/*
 * Runs the client as a separate process and checks its device-binding commands from outside. The
 * tests cover the machine code's format and stability across runs, and that the reported key hash
 * matches the reported public key. They also check that a device proof verifies against that key
 * over the same four-line message MachineIdentity signs. The last test pins the exit code and
 * message for a proof request with too few values.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Galretor.Tests;

public class DeviceBindingTests
{
    [Fact]
    public void MachineCodeIsTheSameOnEveryRun()
    {
        var first = Programs.Client("--machine-code");
        Assert.Equal(0, first.Code);
        // Five groups of four upper-case hex digits joined by hyphens.
        Assert.Matches(@"^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", first.Out.Trim());
        Assert.Equal(first.Out, Programs.Client("--machine-code").Out);
    }

    [Fact]
    public void BindingStatusReportsTheDeviceKey()
    {
        var status = Programs.Client("--device-binding-status");
        Assert.Equal(0, status.Code);
        var json = status.Json;
        Assert.True(json.GetProperty("supported").GetBoolean());
        var publicKey = Convert.FromBase64String(json.GetProperty("publicKey").GetString()!);
        // The key hash is the lower-case hex SHA-256 of the exported public key bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(publicKey)), json.GetProperty("deviceKeyHash").GetString());
        Assert.Matches("^[0-9a-f]{64}$", json.GetProperty("hardwareAnchorHash").GetString()!);
    }

    [Fact]
    public void ProofVerifiesWithThePrintedPublicKeyAndDependsOnTheNonce()
    {
        var data = Programs.TempFolder();
        // On Linux this points the data folder at a fresh temporary folder, so all three runs
        // share the device key that the status run creates.
        var environment = new Dictionary<string, string> { ["XDG_DATA_HOME"] = data };
        var status = Programs.Run(Programs.ClientAssembly, ["--device-binding-status"], environment: environment).Json;
        var proof = Programs.Run(Programs.ClientAssembly, ["--device-proof", "c1", "n1", "alice"], environment: environment);
        var other = Programs.Run(Programs.ClientAssembly, ["--device-proof", "c1", "n2", "alice"], environment: environment);
        Assert.Equal(0, proof.Code);
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(status.GetProperty("publicKey").GetString()!), out _);
        // Rebuilds the exact message the client signs: challenge id, nonce, username and machine
        // code, joined by newlines.
        var signed = Encoding.UTF8.GetBytes(string.Join("\n", "c1", "n1", "alice", status.GetProperty("machineCode").GetString()));
        Assert.True(key.VerifyData(signed, Convert.FromBase64String(proof.Out.Trim()), HashAlgorithmName.SHA256));
        Assert.NotEqual(proof.Out, other.Out);
    }

    [Fact]
    public void ProofWithTooFewValuesIsRefused()
    {
        var result = Programs.Client("--device-proof", "c1");
        // Exit code 2 with an error text that names the three required values.
        Assert.Equal(2, result.Code);
        Assert.Contains("三个参数", result.Err);
    }
}
