/*
 * Command-line entry point for the authorization client, which picks one mode from its arguments.
 * An optional skills root is resolved first, then packaged skills are applied, and only then are
 * the mode flags tested in a fixed order where the first match runs and returns. MCP mode runs the
 * server while an online license monitor works beside it. The other flags print machine, device,
 * integrity, license or update results with a distinct exit code. With no flag matched, it falls
 * back to an interactive prompt for online activation.
 */
using System.Text.Json;
using Galretor.AiComicDrama;

internal class Program {
    private static async Task Main(string[] args) {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.InputEncoding = System.Text.Encoding.UTF8;
        // The skills root is handled before anything else, so the environment variable is already
        // set for every later step in this process.
        int skillsRootIndex = Array.FindIndex(args, value => string.Equals(value, "--skills-root", StringComparison.OrdinalIgnoreCase));
        if (skillsRootIndex >= 0) {
            if (skillsRootIndex + 1 >= args.Length || string.IsNullOrWhiteSpace(args[skillsRootIndex + 1])) {
                Console.Error.WriteLine("--skills-root 缺少目录参数。");
                Environment.ExitCode = 2;
                return;
            }
            // A relative value is resolved against the current directory, so "skills" becomes the
            // full path of a skills folder beneath it.
            Environment.SetEnvironmentVariable("GALRETOR_SKILLS_ROOT", Path.GetFullPath(args[skillsRootIndex + 1]));
        }
        try {
            // A failure here ends the process with exit code 6 before any mode flag is examined.
            PackagedSkillInstaller.ApplyIfPresent();
        } catch (Exception ex) {
            Console.Error.WriteLine("客户侧 Skill 自动更新失败：" + ex.Message);
            Environment.ExitCode = 6;
            return;
        }
        var service = new AuthorizationService();
        if (args.Contains("--mcp", StringComparer.OrdinalIgnoreCase)) {
            // The update check is started and its task discarded, so the server starts without
            // waiting for it.
            _ = Task.Run(() => UpdateService.CheckAndStageAsync());
            using var lifetime = new CancellationTokenSource();
            Task onlineMonitor = OnlineLicenseService.MonitorAsync(lifetime.Token);
            try { await new McpServer(service, new ProtectedSkillStore()).RunAsync(); }
            finally { lifetime.Cancel(); await onlineMonitor; }
            return;
        }
        if (args.Contains("--machine-code", StringComparer.OrdinalIgnoreCase)) {
            var binding = MachineIdentity.GetBindingStatus();
            Console.WriteLine(binding.MachineCode);
            // The machine code is printed even when binding is unsupported; only the exit code, 7,
            // signals that case.
            Environment.ExitCode = binding.Supported ? 0 : 7;
            return;
        }
        if (args.Contains("--device-binding-status", StringComparer.OrdinalIgnoreCase)) {
            var binding = MachineIdentity.GetBindingStatus();
            Console.WriteLine(JsonSerializer.Serialize(new {
                supported = binding.Supported, machineCode = binding.MachineCode, deviceKeyHash = binding.DeviceKeyHash,
                hardwareAnchorHash = binding.HardwareAnchorHash, environmentClass = binding.EnvironmentClass,
                protection = binding.KeyProtection, publicKey = binding.PublicKeyBase64, message = binding.Message
            }));
            Environment.ExitCode = binding.Supported ? 0 : 7;
            return;
        }
        int deviceProofIndex = Array.FindIndex(args, value => string.Equals(value, "--device-proof", StringComparison.OrdinalIgnoreCase));
        if (deviceProofIndex >= 0) {
            // All three values must follow the flag; an index plus three at or past the array
            // length means at least one is absent.
            if (deviceProofIndex + 3 >= args.Length) {
                Console.Error.WriteLine("--device-proof 需要 challengeId、nonce、username 三个参数。");
                Environment.ExitCode = 2;
                return;
            }
            try { Console.WriteLine(MachineIdentity.SignActivationProof(args[deviceProofIndex + 1], args[deviceProofIndex + 2], args[deviceProofIndex + 3])); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 7; }
            return;
        }
        if (args.Contains("--skill-integrity-status", StringComparer.OrdinalIgnoreCase)) {
            var integrity = InstalledSkillIntegrity.Verify(null);
            Console.WriteLine(JsonSerializer.Serialize(new { success = integrity.Success, message = integrity.Message }));
            Environment.ExitCode = integrity.Success ? 0 : 5; return;
        }
        if (args.Contains("--license-check", StringComparer.OrdinalIgnoreCase)) {
            var activation = await service.VerifyCurrentAsync();
            // The JSON also reports how long to wait before checking again, computed from the same
            // activation result.
            Console.WriteLine(JsonSerializer.Serialize(new { authorized = activation.Success, message = activation.Message, validUntilUtc = activation.ValidUntilUtc, checkAfterMs = OnlineLicenseService.CheckAfterMilliseconds(activation) }));
            Environment.ExitCode = activation.Success ? 0 : 3; return;
        }
        if (args.Contains("--license-status", StringComparer.OrdinalIgnoreCase)) {
            Console.WriteLine(await service.GetStatusJsonAsync());
            return;
        }
        int onlineActivateIndex = Array.FindIndex(args, value => string.Equals(value, "--online-activate", StringComparison.OrdinalIgnoreCase));
        // If the flag has no following value, this branch is skipped and the remaining flags are
        // still tested.
        if (onlineActivateIndex >= 0 && onlineActivateIndex + 1 < args.Length) {
            var result = await OnlineLicenseService.ActivateAsync(args[onlineActivateIndex + 1]);
            Console.WriteLine(result.Message); Environment.ExitCode = result.Success ? 0 : 3;
            return;
        }
        if (args.Contains("--check-update", StringComparer.OrdinalIgnoreCase)) {
            // This call passes true and waits for the result, so the outcome is reported with exit
            // code 4 on failure.
            var result = await UpdateService.CheckAndStageAsync(true);
            Console.WriteLine(result.Message); Environment.ExitCode = result.Success ? 0 : 4;
            return;
        }
        // No mode flag matched, so the status is printed and the user is asked for a username.
        Console.WriteLine("青禾AI漫剧授权客户端 v3.3.02（流程 v3.3.02）");
        Console.WriteLine("本机机器码：" + MachineIdentity.GetMachineCode());
        Console.WriteLine(await service.GetStatusTextAsync());
        Console.WriteLine();
        Console.Write("请输入服务器后台已绑定的用户名（直接回车退出）：");
        string? username = Console.ReadLine()?.Trim();
        // Empty or whitespace input skips activation and leaves the exit code unchanged.
        if (!string.IsNullOrWhiteSpace(username)) {
            var result = await OnlineLicenseService.ActivateAsync(username);
            Console.WriteLine(result.Message);
            Environment.ExitCode = result.Success ? 0 : 3;
        }
    }
}
