/*
 * Activates this machine online in two POSTs and keeps the stored lease renewed. ActivateAsync
 * asks for a challenge with the product id, username and machine code, signs the returned
 * challenge id and nonce with the device key, and posts that proof with the public key and hashes.
 * The returned lease is written to LeasePath only after AuthorizationService.VerifyLease accepts
 * it for this machine. MonitorAsync rereads the stored lease in a loop, waits, and calls
 * ActivateAsync again with the username taken from the lease.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace Galretor.AiComicDrama;

/// <summary>
/// Online activation against the licence server (GALRETOR_LICENSE_SERVER, else
/// GeneratedOnlineConfig.LicenseServerBaseUrl): a challenge, a device proof, then a lease that is
/// stored only after it verifies.
/// </summary>
internal static class OnlineLicenseService
{
    internal static async Task<ActivationResult> ActivateAsync(string username)
    {
        if (!GeneratedOnlineConfig.Enabled) return new ActivationResult(false, "本版本未启用在线授权。");
        // Creates the device key on first use when an anchor exists, so the key is in place before
        // the proof is signed.
        var binding = MachineIdentity.GetBindingStatus();
        if (!binding.Supported) return new ActivationResult(false, binding.Message);
        string server = Environment.GetEnvironmentVariable("GALRETOR_LICENSE_SERVER") is { Length: > 0 } configured ? configured : GeneratedOnlineConfig.LicenseServerBaseUrl;
        try
        {
            // The trailing slash makes the relative API paths append to a base that has its own
            // path segment instead of replacing that segment.
            using var http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            var challenge = await PostAsync(http, "api/activation/challenge", new { productId = GeneratedSecurity.ProductId, username, machineCode = binding.MachineCode });
            // Missing fields throw and reach the general catch below as a failed activation.
            string challengeId = challenge.GetProperty("challengeId").GetString() ?? "", nonce = challenge.GetProperty("nonce").GetString() ?? "";
            var activation = await PostAsync(http, "api/activation/activate", new {
                productId = GeneratedSecurity.ProductId, username, machineCode = binding.MachineCode, challengeId, nonce,
                proof = MachineIdentity.SignActivationProof(challengeId, nonce, username), publicKey = binding.PublicKeyBase64,
                deviceKeyHash = binding.DeviceKeyHash, hardwareAnchorHash = binding.HardwareAnchorHash, clientVersion = GeneratedSecurity.ClientVersion
            });
            // The lease object's raw text is stored verbatim, so the saved bytes are exactly the
            // ones just verified.
            string lease = activation.GetProperty("lease").GetRawText();
            var verified = AuthorizationService.VerifyLease(lease).Result;
            // A rejected lease leaves any existing lease file untouched.
            if (!verified.Success) return new ActivationResult(false, "授权服务器返回的授权无效：" + verified.Message);
            Directory.CreateDirectory(MachineIdentity.DataDirectory);
            await File.WriteAllTextAsync(AuthorizationService.LeasePath, lease);
            // Keeps Success and ValidUntilUtc from the verification and replaces only the message.
            return verified with { Message = $"在线激活成功，授权有效期至 {verified.ValidUntilUtc:yyyy-MM-dd HH:mm}（UTC）。" };
        }
        catch (HttpRequestException ex) { return new ActivationResult(false, "无法连接授权服务器：" + ex.Message); }
        catch (TaskCanceledException) { return new ActivationResult(false, "连接授权服务器超时。"); }
        catch (Exception ex) { return new ActivationResult(false, ex is InvalidDataException ? ex.Message : "在线激活失败：" + ex.Message); }
    }

    /// <summary>
    /// Milliseconds until an authorized lease must be checked again; 0 when not authorized.
    /// </summary>
    internal static long CheckAfterMilliseconds(ActivationResult activation) =>
        activation is { Success: true, ValidUntilUtc: { } until } ? Math.Max(1, (long)(until - DateTimeOffset.UtcNow).TotalMilliseconds) : 0;

    /// <summary>
    /// Under --mcp: renews the stored lease online at half its remaining time (one minute to one
    /// day away) while it is valid; ends quietly when it is not, or when cancelled.
    /// </summary>
    internal static async Task MonitorAsync(CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                // Read again on each pass, so the wait is based on the lease the last renewal
                // wrote.
                var (current, username) = AuthorizationService.VerifyLease(AuthorizationService.StoredLease);
                // Renewal stops once the lease is invalid or expired, or carries no username.
                if (!current.Success || username.Length == 0) return;
                // Half the remaining time, kept between one minute and one day: with 10 days left
                // the wait is one day, and with 90 seconds left it is 60 seconds.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(CheckAfterMilliseconds(current) / 2, 60_000, 86_400_000)), cancellation);
                // The result is ignored; after a failed renewal the old lease stays, and the loop
                // ends once it expires.
                await ActivateAsync(username);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static async Task<JsonElement> PostAsync(HttpClient http, string path, object body)
    {
        using var response = await http.PostAsJsonAsync(path, body);
        string text = await response.Content.ReadAsStringAsync();
        // The root is cloned so it can be returned independently of the parsed document.
        if (response.IsSuccessStatusCode) return JsonDocument.Parse(text).RootElement.Clone();
        string reason = text;
        // Falls back to the raw body when it is not JSON or has no message.
        try { reason = JsonDocument.Parse(text).RootElement.GetProperty("message").GetString() ?? text; } catch { }
        throw new InvalidDataException($"授权服务器拒绝激活（HTTP {(int)response.StatusCode}）：{reason}");
    }
}
