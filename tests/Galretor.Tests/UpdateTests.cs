/*
 * Runs the client's --check-update against a local server whose manifest signature does not
 * verify, and expects exit code 4 with nothing written to the install root. It then requests a
 * manifest the server lacks and expects exit code 4 with HTTP 404 in the output.
 */
using Xunit;

namespace Galretor.Tests;

public class UpdateTests
{
    [Fact]
    public void ManifestWithABadSignatureStagesNothing()
    {
        var served = Programs.TempFolder();
        // The manifest fields are well-formed, but the signature does not verify.
        File.WriteAllText(Path.Combine(served, "stable.json"), "{\"version\":\"9.9.9\",\"packageUrl\":\"client.zip\",\"sha256\":\"00\",\"signature\":\"AAAA\"}");
        var installRoot = Programs.TempFolder();
        File.WriteAllText(Path.Combine(installRoot, "current.json"), "{\"version\":\"3.3.02\"}");
        var (server, address) = Programs.StartServer(served);
        try
        {
            var result = Programs.Run(Programs.ClientAssembly, ["--check-update"], environment: new Dictionary<string, string>
            {
                ["GALRETOR_UPDATE_MANIFEST"] = address + "/stable.json", ["GALRETOR_INSTALL_ROOT"] = installRoot
            });
            Assert.Equal(4, result.Code);
            Assert.Contains("签名无效", result.Out);
            // No versions folder and an unchanged current.json show that nothing was staged and
            // the current version was not switched.
            Assert.False(Directory.Exists(Path.Combine(installRoot, "versions")));
            Assert.Equal("{\"version\":\"3.3.02\"}", File.ReadAllText(Path.Combine(installRoot, "current.json")));

            var missing = Programs.Run(Programs.ClientAssembly, ["--check-update"], environment: new Dictionary<string, string> { ["GALRETOR_UPDATE_MANIFEST"] = address + "/none.json" });
            Assert.Equal(4, missing.Code);
            Assert.Contains("HTTP 404", missing.Out);
        }
        finally { server.Kill(); }
    }
}
