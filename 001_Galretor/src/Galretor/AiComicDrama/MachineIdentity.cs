using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
namespace Galretor.AiComicDrama;

/// <summary>
/// Device binding: the machine code comes from a hardware anchor (the registry MachineGuid on
/// Windows, /etc/machine-id on Linux) and the product id; a per-user ECDSA P-256 device key, made
/// once and kept in the per-user data folder, signs activation proofs.
/// </summary>
internal static class MachineIdentity
{
    /// <summary>
    /// Per-user data (lease, device key, update stamp); on Linux $XDG_DATA_HOME or ~/.local/share.
    /// </summary>
    internal static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Galretor");

    private static string DeviceKeyPath => Path.Combine(DataDirectory, "device-key.pem");

    internal static DeviceBindingStatus GetBindingStatus()
    {
        string? anchor = ReadHardwareAnchor();
        string environmentClass = (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsMacOS() ? "macos" : "other")
            + "-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(anchor))
            return new DeviceBindingStatus(false, "", "", "", environmentClass, "none", "",
                OperatingSystem.IsWindows() ? "未读取到注册表 MachineGuid，本机不支持设备绑定。" : "未找到 /etc/machine-id，本机不支持设备绑定。");
        using var key = LoadOrCreateDeviceKey();
        byte[] publicKey = key.ExportSubjectPublicKeyInfo();
        return new DeviceBindingStatus(true, MachineCodeFrom(anchor), Convert.ToHexStringLower(SHA256.HashData(publicKey)),
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(anchor))), environmentClass,
            OperatingSystem.IsWindows() ? "user-profile-file" : "user-file-0600", Convert.ToBase64String(publicKey), "设备绑定可用。");
    }

    /// <summary>
    /// The machine code alone, without touching the device key; empty when there is no anchor.
    /// </summary>
    internal static string GetMachineCode() => ReadHardwareAnchor() is { } anchor && !string.IsNullOrWhiteSpace(anchor) ? MachineCodeFrom(anchor) : "";

    /// <summary>
    /// Signs challengeId, nonce, username and the machine code, one per line in UTF-8, with the
    /// device key (ECDSA P-256, SHA-256); the signature is returned in base64.
    /// </summary>
    internal static string SignActivationProof(string challengeId, string nonce, string username)
    {
        string machineCode = GetMachineCode();
        if (machineCode.Length == 0) throw new InvalidOperationException(GetBindingStatus().Message);
        using var key = LoadOrCreateDeviceKey();
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(string.Join("\n", challengeId, nonce, username, machineCode)), HashAlgorithmName.SHA256));
    }

    private static string? ReadHardwareAnchor()
    {
        if (OperatingSystem.IsWindows())
        {
            using var cryptography = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid") as string;
        }
        return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;
    }

    /// <summary>
    /// Five groups of four upper-case hex digits from SHA-256 of the product id and the anchor.
    /// </summary>
    private static string MachineCodeFrom(string anchor)
    {
        string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GeneratedSecurity.ProductId + ":" + anchor)));
        return string.Join("-", Enumerable.Range(0, 5).Select(group => hex.Substring(group * 4, 4)));
    }

    private static ECDsa LoadOrCreateDeviceKey()
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(DeviceKeyPath))
        {
            key.ImportFromPem(File.ReadAllText(DeviceKeyPath));
            return key;
        }
        Directory.CreateDirectory(DataDirectory);
        // CreateNew keeps a key written by a concurrent first start; the loser reads that one.
        try
        {
            using var file = OperatingSystem.IsWindows()
                ? new FileStream(DeviceKeyPath, FileMode.CreateNew, FileAccess.Write)
                : new FileStream(DeviceKeyPath, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            using var writer = new StreamWriter(file, new UTF8Encoding(false));
            writer.Write(key.ExportPkcs8PrivateKeyPem());
        }
        catch (IOException) when (File.Exists(DeviceKeyPath))
        {
            key.ImportFromPem(File.ReadAllText(DeviceKeyPath));
        }
        return key;
    }
}
