/*
 * Runs the core executable as one tracked child process. StartAsync first writes a per-server JSON
 * config. It then launches the process with both output streams feeding one handler, and races a
 * line containing "started" against process exit and a fifteen-second delay. Any outcome but that
 * line stops the process and throws with the captured output. StopAsync and Dispose share the
 * _process field: whichever runs first takes the process, and later calls find null and return. A
 * start replaces the tracked process, so a running one must be stopped first.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrareRix.Models;

namespace BrareRix.Services;

/// <summary>
/// Runs the Xray core as a child process with a config for one server, offering a local SOCKS
/// proxy on 127.0.0.1:10808.
/// </summary>
public sealed class XrayProcessService : IDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Null properties are left out of the written config, so a server with no flow or short id
    /// yields no such key rather than a JSON null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly string _xrayPath;
    private readonly string _configPath;
    private Process? _process;

    public XrayProcessService(string xrayPath, string configPath)
    {
        _xrayPath = xrayPath;
        _configPath = configPath;
    }

    /// <summary>
    /// Completes once Xray prints that it started. When it exits first or the time-out passes, the
    /// exception's message carries what it printed.
    /// </summary>
    public async Task StartAsync(VpnServer server, DeviceActivation activation)
    {
        // The core reads the config from _configPath, given on its command line, so the file must
        // exist before launch; each start overwrites it.
        await File.WriteAllTextAsync(_configPath, JsonSerializer.Serialize(BuildConfig(server, activation), JsonOptions));

        var output = new StringBuilder();
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // output-reading thread that completes the task.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(_xrayPath)
            {
                ArgumentList = { "run", "-c", _configPath },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        // One handler serves stdout and stderr, so error lines feed both the captured text and the
        // started check. The two streams are read on separate threads, hence the lock around the
        // shared builder.
        DataReceivedEventHandler onLine = (_, line) =>
        {
            // Once started, the output is still read, so that Xray never blocks on it, but not kept.
            if (line.Data is null || started.Task.IsCompleted)
            {
                return;
            }

            lock (output)
            {
                output.AppendLine(line.Data);
            }

            // The test is a case-insensitive substring match, so "STARTED" or "core started now"
            // both complete the start.
            if (line.Data.Contains("started", StringComparison.OrdinalIgnoreCase))
            {
                started.TrySetResult();
            }
        };
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;
        process.Start();
        // Assigned before the wait so that a failed start can be ended through StopAsync.
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var exited = process.WaitForExitAsync();
        // If exit or the 15-second delay finishes before the started line, the start has failed;
        // the delay is not cancelled and completes on its own later.
        if (await Task.WhenAny(started.Task, exited, Task.Delay(StartTimeout)) != started.Task)
        {
            // ExitCode is read only when the exit task has completed. For example, exit code 1
            // gives "Xray exited with code 1." followed by the captured lines.
            var reason = exited.IsCompleted
                ? $"Xray exited with code {process.ExitCode}."
                : $"Xray did not start within {StartTimeout.TotalSeconds} seconds.";
            // Stopping waits until all of the output has been read.
            await StopAsync();
            // TrimEnd drops the newline the last AppendLine left, or the lone trailing space when
            // nothing was printed.
            throw new InvalidOperationException($"{reason} {output}".TrimEnd());
        }
    }

    public async Task StopAsync()
    {
        // Taking and clearing the field before any await means a second call, or Dispose, during
        // the wait finds null and returns.
        var process = _process;
        _process = null;
        if (process is null)
        {
            return;
        }

        // entireProcessTree also ends any children the core spawned; waiting for exit lets it
        // finish before the handle is released.
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
        process.Dispose();
    }

    public void Dispose()
    {
        // Unlike StopAsync this does not wait for the exit, since Dispose is synchronous.
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        _process = null;
    }

    private static object BuildConfig(VpnServer server, DeviceActivation activation) => new
    {
        inbounds = new[]
        {
            new { listen = "127.0.0.1", port = 10808, protocol = "socks", settings = new { udp = true } }
        },
        outbounds = new[]
        {
            new
            {
                protocol = "vless",
                settings = new
                {
                    vnext = new[]
                    {
                        new
                        {
                            // The user id comes from the activation, not the server. Missing
                            // encryption, network and security become "none", "tcp" and "reality",
                            // and other null fields are dropped by JsonOptions.
                            address = server.Address,
                            port = server.Port,
                            users = new[] { new { id = activation.VpnUserId, encryption = server.Encryption ?? "none", flow = server.Flow } }
                        }
                    }
                },
                streamSettings = new
                {
                    network = server.Network ?? "tcp",
                    security = server.Security ?? "reality",
                    realitySettings = new
                    {
                        serverName = server.Domain,
                        publicKey = server.PublicKey,
                        shortId = server.ShortId,
                        fingerprint = server.Fingerprint
                    }
                }
            }
        }
    };
}
