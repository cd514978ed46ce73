/*
 * Holds compile-time constants for distribution: a remote service base address and an update
 * manifest address, each paired with an encoded public key, a table of expected strings for
 * bundled skill files, and product identity and version strings. The only logic here is two
 * derived flags. Any change to these values takes effect only through a rebuild.
 */
namespace Galretor.AiComicDrama;
/// <summary>
/// The two feature switches are derived from the four constants below rather than stored, so they
/// always follow whatever values are compiled in.
/// </summary>
internal static class GeneratedOnlineConfig {
 internal const string LicenseServerBaseUrl = "https://license.example/";
 internal const string LeasePublicKeyPemBase64 = "LS0tLS1CRUdJTiBQVUJMSUMgS0VZLS0tLS0KTUlJQm9qQU5CZ2txaGtpRzl3MEJBUUVGQUFPQ0FZOEFNSUlCaWdLQ0FZRUFycDJKSVdPZzg5ak9xM2dUUjMrTwovUG9QUGZWemdFZm1XRVJFV0NGWGFOY3h1NjA4OWx6R29XeHZsU1hKK2dtZlljRHBycTR4VnJ5aGJBdVhNb2grCjNvTmNZek16RTljRmJuY2tqUW5FWmJuUmRCUHZSMlhCN0tITU1nOGJIaE1rcGJrU1FERldFekw5YmlMb1IrSGwKNm84eXN0WkRXZUhCUlJHam93VzZJRVlCWXRqdGR6RU9GNWpvcDROTjRtTU5qUG1TcXdVQm9EaExJNk0wNWhVdgpIM2RiYmNwaEVwSm1rbXJiN1hhWnV4QUxCS1JvbklnMHkrTjdrUmJrM2w3R0liQkRDWGJ0S3BvSzJieCt5NnpnClN3TmlWWUVVc2p1MS8wNlArTzNTNlp4U2pteUl2UE95VzUwSDhmZ1JGdFNKS1ZMVFBFZDdrZmVka0FVOHg4QzMKNENsL2l6eG5yTWN2Z2JZa3Z1ZDYyL1UrTEQwWDZJMnNTNmJCcnVvKzEwRE5maUxEbXZJaWNtS3RNRTFXT1JVOQo5RHlQUlEzcFAzVmlZWVB4RkRnMUF3a1hKU0FZbXk2TTNoMVJWVnIybXN4ZXlOZEo3UjBDeVZDblhEMUlqQ3d2CllNVDJhaVVjYnZ3cEZ3cVgzQjRqbE93eWhYeENwWFZIeTVvcTRVTjFZTUgxQWdNQkFBRT0KLS0tLS1FTkQgUFVCTElDIEtFWS0tLS0t";
 internal const string UpdateManifestUrl = "https://license.example/updates/ai-comic-drama/stable.json";
 internal const string UpdatePublicKeyPemBase64 = "LS0tLS1CRUdJTiBQVUJMSUMgS0VZLS0tLS0KTUlJQm9qQU5CZ2txaGtpRzl3MEJBUUVGQUFPQ0FZOEFNSUlCaWdLQ0FZRUFtbTM2b3lqZnJVOHJtaDhuYXpCVgpZK0FtTzk4MXJyVEM0Z1o2dzJodWljL0FaVERyV0xYd050RlFPZ2txQ3JkMSswWVBweW9YRHhqcVhJWlVKazBrCk5GdERvVXU3U0hsYis0SmxxczdqS2FYZDV2V2ZZaTdxVGN0UWVKUzdtaHY1WC8rRHlwTHF3WEFLeWN5VXVUSzIKbURxWmVsbWM3Z1ppVDJXcWI0MVFIMlEzR1NDbzFsUHNKM1FISkFJcUVxVXZTWDVYbEh3SHU0UW5VVVlRbnQ4Kwp1SFNLT3NLR1dSdFpPV1NaVGxWQndZNjB1MS9LUjhWeGlkR1QydWg1RUY5RU9kUHY1Yng1bVpkck5UNm5tbHV0CngwLzBkZjBCNWFES2c1MHR2N1pML1pxL2dURVREUG1tb2RWdUNEZlpGS0hvcWtiNXRSK3N5VWVnQnJrWnZSM0QKMTNkTGh1NnA0VFllSlRub3QxcDZpQWYyU01lM2NhTTNSOFA2bVpsa1NJQnZ3anh2Y3J3VWZDNzZjQVBCdjFjNgpDTHV0SmZrWllTemd4VkNtbWVmSlBLdE9HREw0TTJUQkxhcUhQQ3B6RjErekRtancvcEoyVDlkMzlMYTlrNUFMCnpJbTlPbUZXU0x3MWtENlZMbHlWV2EyUVJTaW5VQndxSmYvMHBadzMrdUdkQWdNQkFBRT0KLS0tLS1FTkQgUFVCTElDIEtFWS0tLS0t";
 internal static bool Enabled=>LicenseServerBaseUrl.StartsWith("https://",StringComparison.Ordinal)&&LeasePublicKeyPemBase64.Length>0;
 /// <summary>
 /// Applies the same rule as Enabled to the update manifest address and its key, independently of
 /// Enabled, so either flag can be true while the other is false.
 /// </summary>
 internal static bool UpdateEnabled=>UpdateManifestUrl.StartsWith("https://",StringComparison.Ordinal)&&UpdatePublicKeyPemBase64.Length>0;
}
internal static class GeneratedThinSkillIntegrity {
 /// <summary>
 /// Keys are relative paths under skill folders, compared ignoring case, so "SKILL.md" and
 /// "skill.md" address the same entry. Because the initializer uses indexer assignment, a second
 /// entry differing only in case would silently overwrite the first instead of throwing. Each value
 /// is a 64-character lowercase hex string.
 /// </summary>
 internal static readonly IReadOnlyDictionary<string,string> Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["produce-ai-comic-drama/agents/openai.yaml"]="e70830ad160b2b24eb72adf92726796cb2c6805c96a2f61ea3de8946788ce4d7",["produce-ai-comic-drama/SKILL.md"]="eb309ff50b4ec4677c119e95181140ceb3d0a22aea102545c417d95be97557ae",["douziai-mj/agents/openai.yaml"]="e024f8fea9c54e2f5766836e4b2b379efa81ea8883c2524a271196bb4f6087dd",["douziai-mj/SKILL.md"]="e2d51514f21ab26a4e040163bbeac93a5ddc26048349c0fd804df9f9273d2a33",["douziai-writing/agents/openai.yaml"]="fc717067ed87259e00a3248f529ef72657087337ae2bda46e4170fadf9e25b98",["douziai-writing/SKILL.md"]="20cb6c558942d0f32619997ab58a9d3de867032e2dfbe606d3d98a4c3a3d0fc5",["douziai-video/agents/openai.yaml"]="de407cd21a92dc2380e7c2960299853ad0c092a5af960132b56b3ebf2e45bd9e",["douziai-video/references/api.md"]="0cf1bd0c2b40b274fecd54ae6d22f09ba65ac792b6c18568f528ecb85e21440c",["douziai-video/references/erase.md"]="c75c0a6d88e85953e408a019a8ae27fe47e5f22383a7d03ddec3faace084e697",["douziai-video/scripts/douziai_video.py"]="e610b0582827152979999f5b745d2dbc7d0c7ad4ee039991bb658643f458d700",["douziai-video/scripts/test_api_contract.py"]="d9c13c91a009864d03f4bf73bda1ffdd56c57a8657bba1cc048c6cfbece48320",["douziai-video/scripts/test_asset_filenames.py"]="bf6342caa975738d18494740f7e5ede6490ccdaab5c3d18763cd387972c15011",["douziai-video/scripts/test_erase.py"]="f38b43af118c2b739bcc63df6abe00af6c6958cf057d42567b0b607d41d7a921",["douziai-video/scripts/test_fast_midjourney.py"]="a9cf80face25b523e3bfff00d8f61d4944557e42eac28b7d68a7ec17bdce3809",["douziai-video/scripts/test_midjourney.py"]="c7ef3abf97622eb8f4c324eef49f3ac1d68bbaa722acf0a4e283c2fdacd19d16",["douziai-video/scripts/test_video_submission.py"]="904ae53113162ccaa61f023bedf2906a5b8d1db36e8a84ce524abb282ee9373e",["douziai-video/SKILL.md"]="96407f58a987150a636a485c56a57c7967201e025f22c78fd928ef2fea381b18"};
}
/// <summary>
/// These are const fields, so their values are inlined into the code that reads them, and changing
/// one requires rebuilding that code.
/// </summary>
internal static class GeneratedSecurity {
 internal const string ProductId="alvivik-v3";
 internal const string RequiredFeature="protected_skill_mcp";
 /// <summary>
 /// Client and workflow versions are separate constants that hold the same value here. Nothing
 /// shown ties them together, so each must be updated on its own.
 /// </summary>
 internal const string ClientVersion="3.3.02";
 internal const string WorkflowVersion="3.3.02";
 internal const string KeyPartA="KEY_PART_A_PLACEHOLDER";
 internal const string KeyPartB="KEY_PART_B_PLACEHOLDER";
}
