using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ValdaRio;
/// <summary>
/// Launcher sits in an install root or its "launcher" subfolder; current.json names a version under
/// versions, whose length 1 to 31 and charset are checked before use, then the resolved path must
/// still start with versions plus a trailing separator, so "versions2" cannot match. With --mcp,
/// stdin is piped live and the child's stdin is closed when it ends; the child's stdout ending also counts as done, after which stdin is closed
/// so a blocked input copy cannot hold the launcher open. Otherwise both streams are read
/// concurrently, so a full stderr pipe cannot stall the child.
/// </summary>
internal static class Program { private static async Task<int> Main(string[] args) { try { var launcherDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); var installRoot = Path.GetFileName(launcherDirectory).Equals("launcher", StringComparison.OrdinalIgnoreCase) ? Directory.GetParent(launcherDirectory)?.FullName ?? launcherDirectory : launcherDirectory; var state = Path.Combine(installRoot, "current.json"); if (!File.Exists(state)) throw new FileNotFoundException("客户端版本指针不存在。", state); using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(state)); var version = document.RootElement.GetProperty("version").GetString() ?? ""; if (!SafeVersion(version)) throw new InvalidOperationException("客户端版本指针无效。"); var versions = Path.GetFullPath(Path.Combine(installRoot, "versions")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; var entry = Path.GetFullPath(Path.Combine(versions, version, "AlviVik.dll")); if (!entry.StartsWith(versions, StringComparison.OrdinalIgnoreCase) || !File.Exists(entry)) throw new FileNotFoundException("本地 MCP 客户端文件不完整。", entry); var mcp = args.Contains("--mcp", StringComparer.OrdinalIgnoreCase); var info = new System.Diagnostics.ProcessStartInfo { FileName = Path.Combine(installRoot, "runtime", "dotnet.exe"), UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = mcp, RedirectStandardOutput = true, RedirectStandardError = true }; info.Environment["GALRETOR_INSTALL_ROOT"] = installRoot; info.Environment["DOTNET_ROOT"] = Path.Combine(installRoot, "runtime"); info.ArgumentList.Add(entry); foreach (var arg in args) info.ArgumentList.Add(arg); using var child = System.Diagnostics.Process.Start(info) ?? throw new InvalidOperationException("本地 MCP 客户端无法启动。"); if (mcp) { var input = Console.OpenStandardInput().CopyToAsync(child.StandardInput.BaseStream).ContinueWith(_ => child.StandardInput.Close()); var output = child.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput()); var error = child.StandardError.BaseStream.CopyToAsync(Console.OpenStandardError()); await Task.WhenAny(child.WaitForExitAsync(), output); try { child.StandardInput.Close(); } catch { } if (!child.HasExited) await child.WaitForExitAsync(); await Task.WhenAll(Ignore(input), Ignore(output), Ignore(error)); } else { var outputTask = child.StandardOutput.ReadToEndAsync(); var errorTask = child.StandardError.ReadToEndAsync(); var output = await outputTask; var error = await errorTask; await child.WaitForExitAsync(); if (!string.IsNullOrEmpty(output)) await Console.Out.WriteAsync(output); if (!string.IsNullOrEmpty(error)) await Console.Error.WriteAsync(error); } return child.ExitCode; } catch (Exception error) { await Console.Error.WriteLineAsync(error.Message); return 1; } }
/// <summary>
/// Awaits a copy task and drops its failure, since a pipe closing at shutdown is expected.
/// </summary>
private static async Task Ignore(Task task) { try { await task; } catch { } }
/// <summary>
/// Allows only ASCII letters, digits, '-' and '.', so no separator can reach the path.
/// </summary>
private static bool SafeVersion(string value) => value.Length is > 0 and < 32 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'); }
