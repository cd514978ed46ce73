/*
 * Checks for and stages a newer client. The check is rate-limited by a stamp file, then the signed
 * manifest is downloaded and verified and its version compared with the running one. For a newer
 * version the package is downloaded, its SHA-256 checked, and it is extracted under versions
 * before current.json is repointed. The signature covers the version, package URL and hash, and
 * the hash covers the package bytes, so the staged package is tied to the signed manifest. Each
 * outcome, including exceptions, is returned as a ServiceResult, with Success true for the
 * nothing-to-do cases.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Galretor.AiComicDrama;

/// <summary>
/// Checks the signed update manifest (GALRETOR_UPDATE_MANIFEST, else
/// GeneratedOnlineConfig.UpdateManifestUrl) and stages a newer client for the launcher under
/// GALRETOR_INSTALL_ROOT. The manifest is {"version","packageUrl","sha256","signature"}; the
/// signature is RSA PKCS#1 SHA-256 over "version\npackageUrl\nsha256" in UTF-8.
/// </summary>
internal static class UpdateService
{
    internal static async Task<ServiceResult> CheckAndStageAsync(bool force = false)
    {
        try
        {
            if (!GeneratedOnlineConfig.UpdateEnabled) return new ServiceResult(true, "本版本未启用在线更新。");
            // The background check runs at most once a day; the stamp's write time records the last one.
            string stamp = Path.Combine(MachineIdentity.DataDirectory, "update-check.stamp");
            // force skips the limit; without it, a stamp written 20 hours ago means no check.
            if (!force && File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromDays(1))
                return new ServiceResult(true, "今日已检查过更新。");
            Directory.CreateDirectory(MachineIdentity.DataDirectory);
            // Written before any network access, so a failed check still counts for the day.
            await File.WriteAllTextAsync(stamp, DateTime.UtcNow.ToString("O"));
            var manifestUrl = new Uri(Environment.GetEnvironmentVariable("GALRETOR_UPDATE_MANIFEST") is { Length: > 0 } configured ? configured : GeneratedOnlineConfig.UpdateManifestUrl);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            using var response = await http.GetAsync(manifestUrl);
            if (!response.IsSuccessStatusCode) return new ServiceResult(false, $"更新清单获取失败（HTTP {(int)response.StatusCode}）。");
            using var manifest = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // Missing or non-string fields read as empty, which makes the signature check fail
            // rather than throwing.
            string Field(string name) => manifest.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            string version = Field("version"), packageUrl = Field("packageUrl"), sha256 = Field("sha256");
            using var rsa = RSA.Create();
            rsa.ImportFromPem(Encoding.ASCII.GetString(Convert.FromBase64String(GeneratedOnlineConfig.UpdatePublicKeyPemBase64)));
            byte[] signature;
            // Bad base64 becomes an empty signature, which fails verification.
            try { signature = Convert.FromBase64String(Field("signature")); } catch (FormatException) { signature = []; }
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(version + "\n" + packageUrl + "\n" + sha256), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return new ServiceResult(false, "更新清单签名无效，已拒绝更新。");
            // The version is parsed only after the signature holds.
            if (!Version.TryParse(version, out var offered)) return new ServiceResult(false, "更新清单版本号无效：" + version);
            // An equal or older offer counts as success; a malformed client version throws into
            // the catch below.
            if (offered <= Version.Parse(GeneratedSecurity.ClientVersion)) return new ServiceResult(true, "已是最新版本：" + GeneratedSecurity.ClientVersion);
            string installRoot = Environment.GetEnvironmentVariable("GALRETOR_INSTALL_ROOT") ?? "";
            if (installRoot.Length == 0 || !Directory.Exists(installRoot))
                return new ServiceResult(false, $"发现新版本 {version}，但客户端不是由启动器启动的，无法暂存更新。");
            // packageUrl is resolved against the manifest URL, so a relative path is read from the
            // same location as the manifest.
            byte[] package = await http.GetByteArrayAsync(new Uri(manifestUrl, packageUrl));
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(package)), sha256, StringComparison.OrdinalIgnoreCase))
                return new ServiceResult(false, "更新包 SHA-256 校验失败，已放弃更新。");
            // Each staging folder gets a unique suffix, so two concurrent runs never extract into
            // the same place.
            string target = Path.Combine(installRoot, "versions", version), staging = target + ".staging-" + Guid.NewGuid().ToString("N");
            ZipFile.ExtractToDirectory(new MemoryStream(package), staging);
            if (!File.Exists(Path.Combine(staging, "AlviVik.dll")))
            {
                Directory.Delete(staging, true);
                return new ServiceResult(false, "更新包缺少 AlviVik.dll，已放弃更新。");
            }
            // A previously staged copy of the same version is replaced.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
            // current.json is replaced only after the new version is complete, so a failure above
            // leaves the launcher on the current version.
            string pointer = Path.Combine(installRoot, "current.json");
            // The pointer is written under another name and then moved over current.json, so
            // readers never see a partly written pointer.
            await File.WriteAllTextAsync(pointer + ".new", JsonSerializer.Serialize(new { version }));
            File.Move(pointer + ".new", pointer, true);
            return new ServiceResult(true, $"新版本 {version} 已暂存，下次启动生效。");
        }
        catch (Exception ex)
        {
            return new ServiceResult(false, "检查更新失败：" + ex.Message);
        }
    }
}
