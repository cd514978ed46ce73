/*
 * Immutable record reporting whether device binding is supported, alongside identifying codes,
 * hashes, key details and a status message.
 */
namespace Galretor.AiComicDrama;

internal sealed record DeviceBindingStatus(
    bool Supported,
    string MachineCode,
    string DeviceKeyHash,
    string HardwareAnchorHash,
    string EnvironmentClass,
    string KeyProtection,
    string PublicKeyBase64,
    string Message);
