/*
 * Reads the stored lease file and turns it into an ActivationResult through VerifyLease, which the
 * status methods and the MCP licence gate call on every request. OnlineLicenseService also calls
 * VerifyLease on a freshly downloaded lease before storing it, and uses the username it returns
 * for renewal. Malformed JSON, bad base64, a bad signature or mismatched terms each return a
 * failed result with a message rather than throwing. The lease is re-read from disk on each call,
 * so a renewal written by the monitor is picked up by the next check without any shared in-memory
 * state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Galretor.AiComicDrama;

/// <summary>
/// Verifies the licence lease kept in the per-user data folder. A lease is
/// {"payload":base64(JSON terms),"signature":base64(RSA PKCS#1 SHA-256 over the payload bytes)},
/// signed by the licence server with the key behind GeneratedOnlineConfig.LeasePublicKeyPemBase64.
/// </summary>
internal sealed class AuthorizationService
{
    /// <summary>
    /// Bound from the payload with JsonSerializerOptions.Web, so payload keys are camelCase and
    /// matched case-insensitively; a payload without expiresUtc gets the default DateTimeOffset and
    /// so fails the expiry check.
    /// </summary>
    private sealed record LeaseTerms(string? ProductId, string[]? Features, string? MachineCode, string? Username, DateTimeOffset ExpiresUtc);

    internal static string LeasePath => Path.Combine(MachineIdentity.DataDirectory, "license.lease");

    /// <summary>
    /// Null when no lease file exists, which VerifyLease reports as not yet activated.
    /// </summary>
    internal static string? StoredLease => File.Exists(LeasePath) ? File.ReadAllText(LeasePath) : null;

    /// <summary>
    /// Completes synchronously; the trailing Result is the tuple element from VerifyLease, not
    /// Task.Result.
    /// </summary>
    internal Task<ActivationResult> VerifyCurrentAsync() => Task.FromResult(VerifyLease(StoredLease).Result);

    internal async Task<string> GetStatusJsonAsync()
    {
        var activation = await VerifyCurrentAsync();
        // The machine code is included even when unauthorized, and validUntilUtc is null in that
        // case.
        return JsonSerializer.Serialize(new {
            authorized = activation.Success, message = activation.Message, machineCode = MachineIdentity.GetMachineCode(),
            validUntilUtc = activation.ValidUntilUtc, clientVersion = GeneratedSecurity.ClientVersion
        });
    }

    internal async Task<string> GetStatusTextAsync()
    {
        var activation = await VerifyCurrentAsync();
        return activation.Success
            ? $"授权状态：已授权，有效期至 {activation.ValidUntilUtc:yyyy-MM-dd HH:mm}（UTC）"
            : "授权状态：未授权（" + activation.Message + "）";
    }

    /// <summary>
    /// Checks signature, product, feature, machine code and expiry, in that order; the username is
    /// returned for renewal.
    /// </summary>
    internal static (ActivationResult Result, string Username) VerifyLease(string? leaseText)
    {
        // Each check returns on its first failure, and the username is filled in only on success,
        // so renewal never sees a name from a rejected lease.
        if (!GeneratedOnlineConfig.Enabled) return (new ActivationResult(false, "本版本未启用在线授权。"), "");
        if (leaseText is null) return (new ActivationResult(false, "本机尚未激活，请输入服务器后台已绑定的用户名在线激活。"), "");
        byte[] payload, signature;
        try
        {
            using var document = JsonDocument.Parse(leaseText);
            // A missing property throws KeyNotFoundException and a non-string value throws
            // InvalidOperationException, both caught below; a JSON null becomes an empty array,
            // which then fails the signature check.
            payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString() ?? "");
            signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString() ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return (new ActivationResult(false, "授权文件格式无效。"), "");
        }
        using var rsa = RSA.Create();
        // The configured key is base64 of the PEM text, hence the double decode.
        rsa.ImportFromPem(Encoding.ASCII.GetString(Convert.FromBase64String(GeneratedOnlineConfig.LeasePublicKeyPemBase64)));
        // The signature covers the raw payload bytes, so they are verified before any term is
        // parsed.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return (new ActivationResult(false, "授权文件签名无效。"), "");
        LeaseTerms? lease;
        try { lease = JsonSerializer.Deserialize<LeaseTerms>(payload, JsonSerializerOptions.Web); }
        catch (JsonException) { lease = null; }
        if (lease is null) return (new ActivationResult(false, "授权文件格式无效。"), "");
        if (lease.ProductId != GeneratedSecurity.ProductId) return (new ActivationResult(false, "授权文件不属于本产品。"), "");
        // The comparison with true also rejects a missing features list.
        if (lease.Features?.Contains(GeneratedSecurity.RequiredFeature) != true)
            return (new ActivationResult(false, "授权未包含所需功能：" + GeneratedSecurity.RequiredFeature), "");
        string machineCode = MachineIdentity.GetMachineCode();
        // With no hardware anchor, the binding status message explains why and no device key is
        // created.
        if (machineCode.Length == 0) return (new ActivationResult(false, MachineIdentity.GetBindingStatus().Message), "");
        if (lease.MachineCode != machineCode) return (new ActivationResult(false, "授权文件不属于本机（机器码不符）。"), "");
        // A lease expiring exactly now already counts as expired.
        if (lease.ExpiresUtc <= DateTimeOffset.UtcNow)
            return (new ActivationResult(false, $"授权已于 {lease.ExpiresUtc:yyyy-MM-dd HH:mm}（UTC）过期，请重新在线激活。"), "");
        return (new ActivationResult(true, "授权有效。", lease.ExpiresUtc), lease.Username ?? "");
    }
}
