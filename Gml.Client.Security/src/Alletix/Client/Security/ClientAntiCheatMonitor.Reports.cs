/*
 * Runs the anti-cheat monitor's background heartbeat check and turns runtime proofs, launcher log
 * lines and native process scans into reports sent through ReportAsync. Each kind of finding is
 * keyed into a hash-set field, so a finding already seen by this monitor instance is not sent
 * again. The log reader keeps a byte-offset cursor file beside the log, so each call reads only
 * text appended since the previous successful pass. Native scanning branches by OS: Windows checks
 * hooks, foreign threads and overlay windows, while Linux checks executable memory mappings.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Alletix.Client.Security;

internal sealed partial class ClientAntiCheatMonitor : IAsyncDisposable
{
    private async Task RunAsync()
    {
        // The loop ends either on cancellation of _stop or when IsStopped reports true, checked
        // before each wait.
        while (!_stop.IsCancellationRequested && !IsStopped())
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay ends the loop quietly instead of letting the
                // exception escape the task.
                break;
            }

            // The staleness limit is twice the heartbeat interval with a 15-second floor: 5 s
            // gives max(15, 10) = 15 s, 20 s gives 40 s. While _hostLost stays 0 and no heartbeat
            // arrives, this fires again on every five-second pass.
            if (Volatile.Read(ref _hostLost) == 0 &&
                DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastHeartbeat) >= TimeSpan.FromSeconds(Math.Max(15, _heartbeatSeconds * 2)).Ticks)
            {
                await ReportAsync("heartbeat_lost", "client", 1.0,
                    new { heartbeat_age_seconds = HeartbeatAgeSeconds(), protocol = 4, launch_id = _launchId, lost = true, ac = !string.IsNullOrWhiteSpace(_session.AcToken), ac_module = _acModule?.IsAlive }, false).ConfigureAwait(false);
            }
        }
    }

    private async Task ReportRuntimeProofAsync(string scope, ClientNativeMonitor.RuntimeProof proof)
    {
        // The key leaves out Detail and the artifact, so a proof differing only in those fields is
        // treated as already reported.
        if (!_runtimeProofKeys.Add($"{scope}|{proof.Kind}|{proof.Source}|{proof.Value}")) return;

        await ReportAsync("runtime_proof", "runtime", 0.92,
                new
                {
                    kind = proof.Kind,
                    scope,
                    source = proof.Source,
                    value = proof.Value,
                    detail = proof.Detail,
                    process_id = _gameProcess.Id,
                    session_id = ClientNativeMonitor.CurrentSessionId(),
                    artifact_path = proof.Artifact?.Path,
                    artifact_sha256 = proof.Artifact?.Sha256,
                    artifact_size = proof.Artifact?.Size,
                    artifact_last_write_utc = proof.Artifact?.LastWriteUtc,
                    artifact_manifest = proof.Artifact?.Manifest,
                    artifact_indicators = proof.Artifact?.Indicators,
                    has_artifact = proof.Artifact is not null,
                    artifact_in_game_dir = proof.Artifact is not null && IsUnderGameDirectory(proof.Artifact.Path)
                }, true)
            .ConfigureAwait(false);
    }

    private async Task ReportLauncherEnforcementLogAsync()
    {
        try
        {
            var path = EnforcementLogPath;
            if (!File.Exists(path)) return;
            var cursor = path + ".anticheat_offset";
            long offset = 0;
            // A missing or unparsable cursor leaves the offset at 0, so the whole log is read.
            try { offset = long.Parse(File.ReadAllText(cursor).Trim()); } catch { }
            var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            // A log shorter than the stored offset is read from the start: a cursor of 5000
            // against a 1200-byte file resets to 0.
            if (offset > bytes.Length) offset = 0;
            if (offset == bytes.Length) return;
            var cutoff = DateTimeOffset.UtcNow.AddDays(-7);
            // Keeps lines mentioning anti-cheat or anticheat in any case whose first
            // space-separated token parses as a time within the last seven days, then keeps only
            // the last 30 and strips ANSI codes.
            var lines = Encoding.UTF8.GetString(bytes, (int)offset, bytes.Length - (int)offset)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.ToLowerInvariant().Contains("anti-cheat") ||
                               line.ToLowerInvariant().Contains("anticheat"))
                .Where(line => DateTimeOffset.TryParse(line.Split(' ', 2)[0], out var at) && at >= cutoff)
                .TakeLast(30).Select(StripAnsi).ToArray();
            if (lines.Length > 0)
                await ReportAsync("launcher_enforcement_log", "client", 1.0, new { lines, launch_id = _launchId }, true).ConfigureAwait(false);
            // The cursor advances even when no line matched, so skipped lines are not read again.
            await File.WriteAllTextAsync(cursor, bytes.Length.ToString()).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // A failure before the cursor write leaves the old offset, so the same text is retried
            // on the next call.
            LogError("Failed to report launcher enforcement log: " + e.GetType().Name + ": " + e.Message);
        }
    }

    private async Task ReportNativeHookEvidenceAsync(List<ModuleEntry> entries)
    {
        nint handle;
        // Reading Handle can throw, for example once the process has exited, and then no scan
        // runs.
        try { handle = _gameProcess.Handle; }
        catch { return; }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var modules = entries.Where(IsHookScanCandidate).Select(ToModuleReference).ToList();
            foreach (var hook in ClientNativeMonitor.ScanRemoteHooks(handle, modules))
            {
                // The remote bytes are part of the key, so a changed patch on an already reported
                // API is reported again.
                if (!_remoteHookKeys.Add($"{hook.Api}|{hook.OwnerModule}|{hook.RemoteBytes}")) continue;
                await ReportAsync("remote_hook", "process", 0.8,
                        new { hook.Api, hook.RemoteBytes, hook.LocalBytes, hook.TargetAddress, hook.OwnerModule, hook.OwnerPath, process_id = _gameProcess.Id }, true)
                    .ConfigureAwait(false);
            }

            foreach (var thread in ClientNativeMonitor.ScanRemoteThreads(_gameProcess, handle))
            {
                // Threads are deduplicated by start address alone, and each new one is also passed
                // to RecordEvidence.
                if (!_seenRemoteThreads.Add(thread.StartAddress)) continue;
                await ReportAsync("remote_thread", "process", 0.85,
                        new { process_id = _gameProcess.Id, thread.ThreadId, thread.StartAddress, thread.Protect, foreign = true }, true)
                    .ConfigureAwait(false);
                RecordEvidence("remote_thread:" + thread.StartAddress, "remote_thread");
            }

            // Both window scans need a captured window context and are skipped without one.
            var context = CaptureWindowContext();
            if (context.HasValue)
            {
                foreach (var window in ClientNativeMonitor.FindAffinityWindows(_gameProcess.Id, context.Value))
                {
                    if (!_windowKeys.Add($"{window.ProcessId}|{window.ProcessPath}|{window.Affinity}")) continue;
                    await ReportAsync("overlay_window", "process", 0.75,
                            new { reason = "display_affinity", window.ProcessId, window.ProcessName, window.ProcessPath, window.Title, window.Affinity, window.Rect }, true)
                        .ConfigureAwait(false);
                }

                foreach (var window in ClientNativeMonitor.FindLayeredWindows(_gameProcess.Id, context.Value))
                {
                    // The layered: prefix keeps these keys apart from display-affinity keys in the
                    // shared _windowKeys set.
                    if (!_windowKeys.Add($"layered:{window.ProcessId}|{window.ProcessPath}|{window.ExStyle}")) continue;
                    await ReportAsync("overlay_window", "process", 0.85,
                            new { reason = "layered_window", window.ProcessId, window.ProcessName, window.ProcessPath, window.Title, window.ExStyle, window.Rect }, true)
                        .ConfigureAwait(false);
                }
            }
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            foreach (var region in ClientNativeMonitor.ScanExecutableMappings(_gameProcess.Id))
            {
                // Mappings are deduplicated by their mapping text only, so a range or permission
                // change on the same text is not reported.
                if (!_targetRegionKeys.Add(region.Mapping)) continue;
                await ReportAsync("executable_mapping", "process", 0.7,
                        new { process_id = _gameProcess.Id, region.Mapping, region.Range, region.Permissions, session_id = ClientNativeMonitor.CurrentSessionId() }, true)
                    .ConfigureAwait(false);
            }
        }
    }
}
