/*
 * Runs one cycle of the client's periodic security scan against the game process and reports each
 * detection through ReportAsync. A per-call tick counter sets the schedule: debugger checks run
 * every cycle, rule refresh and the challenge run on tick 5 and every 45th tick, and process,
 * driver, integrity, runtime, file and overlay scans run on tick 1 and every interval-th tick.
 * Strict mode adds memory and injector scans timed by IsDue, and the module pass runs only when
 * new modules appear. Hash sets keyed by composite strings, ids or addresses persist across
 * cycles, so a finding is reported once per monitor lifetime.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alletix.Client.Security;

internal sealed partial class ClientAntiCheatMonitor : IAsyncDisposable
{
    /// <summary>
    /// A cycle that runs to completion ends with a heartbeat report. An enforced integrity
    /// violation ends the process through Environment.FailFast before that point.
    /// </summary>
    private async Task RunScanCycleAsync()
    {
        // The first call sees tick 1, which triggers the interval scans. With the strict interval
        // of 50, those scans run on ticks 1, 50, 100 and so on.
        _tickCount = _tickCount + 1;

        // A heartbeat counts as timed out when the state is 1, a send time is recorded, and 15
        // seconds have passed. For example, a send at T checked at T+16s qualifies. The
        // CompareExchange from 1 to 2 lets only one caller win the transition if the state changes
        // concurrently.
        var heartbeatSentTicks = Interlocked.Read(ref _heartbeatSentTicks);
        if (Volatile.Read(ref _heartbeatState) == 1 && heartbeatSentTicks > 0L
            && new TimeSpan(DateTime.UtcNow.Ticks - heartbeatSentTicks) >= TimeSpan.FromSeconds(15d)
            && Interlocked.CompareExchange(ref _heartbeatState, 2, 1) == 1)
        {
            // Clearing the send time stops the elapsed check from firing again until a new send
            // time is stored.
            Interlocked.Exchange(ref _heartbeatSentTicks, 0L);
            await ReportAsync(SecurityText.CodeHeartbeatTimeout, SecurityText.SeverityInfo, 0.9,
                new { Mode = _mode, Reason = SecurityText.HeartbeatTimeoutReason, Recovered = true }, true)
                .ConfigureAwait(false);
        }

        // A null watchdog skips this check. A dead one is reported as critical and then replaced
        // by a new watchdog started on the game process id.
        if (_watchdog != null && !_watchdog.IsAlive)
        {
            await ReportAsync(SecurityText.CodeWatchdogStopped, SecurityText.SeverityCritical, 0.95,
                new { Reason = SecurityText.WatchdogStoppedReason, Mode = _mode }, true).ConfigureAwait(false);
            _watchdog = ProcessWatchdog.Start(_gameProcess.Id);
        }

        // Runs on ticks 5, 45, 90, 135 and so on.
        if (_tickCount == 5 || _tickCount % 45 == 0)
        {
            try
            {
                // Rules are refreshed before signatures. Only InvalidDataException is caught here;
                // any other exception leaves the cycle.
                await _rules.RefreshRulesAsync(_cancellation.Token).ConfigureAwait(false);
                await _rules.RefreshSignaturesAsync(_cancellation.Token).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                LogWarning(string.Concat(SecurityText.RulesUpdateFailed, ex.Message));
            }

            // The challenge runs even when the refresh above failed.
            var (success, status, detail) = await _rules.RunChallengeAsync(_cancellation.Token).ConfigureAwait(false);
            // A successful result with the None status falls through both branches and reports
            // nothing. Failures with None, Pending or Unavailable are also silent.
            if (success && status != SecurityText.ChallengeStatusNone)
            {
                await ReportAsync(SecurityText.CodeChallengePassed, SecurityText.SeverityInfo, 1d,
                    new
                    {
                        Status = status,
                        Detail = detail,
                        _rules.RulesVersion,
                        Rare = _rules.LastChallengeRare,
                        DistinctUsers = _rules.LastChallengeDistinctUsers
                    }, true).ConfigureAwait(false);
            }
            else if (status != SecurityText.ChallengeStatusNone
                     && status != SecurityText.ChallengeStatusPending
                     && status != SecurityText.ChallengeStatusUnavailable)
            {
                // These four statuses are reported as tampering. Any other failing status is
                // reported as a plain challenge failure with the same critical severity.
                var tampered = status == SecurityText.ChallengeStatusMismatch
                               || status == SecurityText.ChallengeStatusForged
                               || status == SecurityText.ChallengeStatusReplayed
                               || status == SecurityText.ChallengeStatusExpired;

                await ReportAsync(tampered ? SecurityText.CodeChallengeTampered : SecurityText.CodeChallengeFailed,
                    SecurityText.SeverityCritical, 0.95,
                    new
                    {
                        Status = status,
                        Detail = detail,
                        Rare = _rules.LastChallengeRare,
                        DistinctUsers = _rules.LastChallengeDistinctUsers,
                        Hint = SecurityText.ChallengeFailureHint
                    }, true).ConfigureAwait(false);
            }
        }

        // Checked every tick. The payload queries both flags again, so its values can differ from
        // the ones that passed this condition.
        if (ProcessInspector.IsDebuggerPresent() || ProcessInspector.IsRemoteDebuggerPresent())
        {
            await ReportAsync(SecurityText.CodeDebugger, SecurityText.SeverityHigh, 0.95,
                new
                {
                    ProcessId = _gameProcess.Id,
                    Local = ProcessInspector.IsDebuggerPresent(),
                    Remote = ProcessInspector.IsRemoteDebuggerPresent()
                }, true).ConfigureAwait(false);
        }

        // The same interval gates the overlay-window scan later in this method.
        var interval = _mode == SecurityText.ModeStrict ? 50 : 60;
        if (_tickCount == 1 || _tickCount % interval == 0)
        {
            // At most eight process entries go into the report.
            var suspiciousProcesses = ProcessInspector.FindSuspiciousProcesses();
            if (suspiciousProcesses.Count > 0)
            {
                await ReportAsync(SecurityText.CodeSuspiciousProcesses, SecurityText.SeverityHigh, 0.7,
                    new { Processes = suspiciousProcesses.Take(8).ToArray() }, true).ConfigureAwait(false);
            }

            if (_mode == SecurityText.ModeStrict)
            {
                foreach (var handle in ProcessInspector.FindForeignHandles(_gameProcess.Id))
                {
                    // The key is the process id plus the access mask, so the same process holding
                    // a different access mask is reported again.
                    if (!_reportedHandles.Add($"{handle.ProcessId}{SecurityText.KeySeparator}{handle.Access}"))
                        continue;

                    await ReportAsync(SecurityText.CodeInjection, SecurityText.SeverityCritical, 0.9,
                        new
                        {
                            Kind = SecurityText.HandleDetectionKind,
                            handle.ProcessId,
                            handle.ProcessName,
                            handle.ProcessPath,
                            handle.Access,
                            handle.Signer,
                            handle.SignatureVerified
                        }, true).ConfigureAwait(false);
                }
            }

            var suspiciousDrivers = ProcessInspector.FindSuspiciousDrivers();
            if (suspiciousDrivers.Count > 0)
            {
                await ReportAsync(SecurityText.CodeIntegrityViolation, SecurityText.SeverityHigh, 0.8,
                    new { Drivers = suspiciousDrivers.Take(8).ToArray() }, true).ConfigureAwait(false);
            }

            // Violations act only when enforcement is on. The sequence is: report, write an
            // incident, kill the game process tree unless in test mode, cancel, then fail fast.
            var violations = IntegrityInspector.GetViolations();
            if (violations.Count > 0 && IntegrityInspector.IsEnforced())
            {
                await ReportAsync(SecurityText.CodeFatalViolation, SecurityText.SeverityCritical, 0.95,
                    new
                    {
                        Scope = SecurityText.ScopeSystem,
                        Violations = violations.Take(6).ToArray(),
                        Source = IntegrityInspector.GetSource(),
                        Version = IntegrityInspector.GetVersion()
                    }, true).ConfigureAwait(false);

                // Failures in the incident write or the kill are swallowed, so cancellation and
                // FailFast still happen.
                try
                {
                    WriteIncident(SecurityText.IncidentTitle, SecurityText.CodeFatalViolation,
                        SecurityText.FatalViolationMessage);
                    if (!IsTestMode())
                        _gameProcess.Kill(true);
                }
                catch
                {
                }

                // Cancelling first signals token holders, such as the rules and file scanner
                // calls, before FailFast terminates the process without returning.
                _cancellation.Cancel();
                Environment.FailFast(SecurityText.FailFastMessage);
            }

            // An exception here abandons the remaining runtime findings for this cycle. Keys
            // already added to the set stay marked as reported.
            try
            {
                foreach (var finding in RuntimeScanner.Scan(_gameProcess.Id))
                {
                    // The key is category, code and description joined by the separator.
                    if (!_reportedRuntimeFindings.Add(
                            $"{finding.Category}{SecurityText.KeySeparator}{finding.Code}{SecurityText.KeySeparator}{finding.Description}"))
                        continue;

                    await ReportAsync(finding.Code, finding.Severity, finding.Confidence,
                        new { finding.Category, finding.Description, finding.Evidence }, true).ConfigureAwait(false);

                    // Runtime findings are enforced only in strict mode. The file and memory loops
                    // below sit inside strict-only blocks, so they check only the ShouldEnforce
                    // threshold.
                    if (_mode == SecurityText.ModeStrict && ShouldEnforce(finding.Severity, finding.Confidence))
                        Enforce(finding.Description, finding.Code);
                }
            }
            catch
            {
            }

            if (_mode == SecurityText.ModeStrict)
            {
                try
                {
                    // Scans the client directory. Any failure skips all file findings for this
                    // cycle.
                    var fileFindings = await _fileScanner.ScanAsync(_clientDirectory, _cancellation.Token)
                        .ConfigureAwait(false);

                    foreach (var finding in fileFindings)
                    {
                        // The key is category, code and path, so the same finding at a different
                        // path is reported separately.
                        if (!_reportedFileFindings.Add(
                                $"{finding.Category}{SecurityText.KeySeparator}{finding.Code}{SecurityText.KeySeparator}{finding.Path}"))
                            continue;

                        await ReportAsync(finding.Code, finding.Severity, finding.Confidence,
                            new { finding.Category, finding.Description, finding.Path, finding.Details }, true)
                            .ConfigureAwait(false);

                        if (ShouldEnforce(finding.Severity, finding.Confidence))
                            Enforce(finding.Description, finding.Code);
                    }
                }
                catch
                {
                }
            }
        }

        if (_mode == SecurityText.ModeStrict)
        {
            // This scan is timed by IsDue against _lastMemoryScan with a one-minute period,
            // independent of the tick schedule.
            if (IsDue(ref _lastMemoryScan, TimeSpan.FromMinutes(1d)))
            {
                try
                {
                    // Memory findings report their own Details object as the payload, unlike the
                    // other scanners.
                    foreach (var finding in MemoryScanner.Scan(_gameProcess))
                    {
                        if (!_reportedMemoryFindings.Add(string.Concat(finding.Code, SecurityText.KeySeparator,
                                finding.Description)))
                            continue;

                        await ReportAsync(finding.Code, finding.Severity, finding.Confidence, finding.Details, true)
                            .ConfigureAwait(false);

                        if (ShouldEnforce(finding.Severity, finding.Confidence))
                            Enforce(finding.Description, finding.Code);
                    }
                }
                catch
                {
                }
            }

            // Runs on a two-minute period. This loop has no try block, so an exception from it
            // leaves the cycle.
            if (IsDue(ref _lastInjectorScan, TimeSpan.FromMinutes(2d)))
            {
                foreach (var injector in ProcessInspector.FindInjectors(_gameProcess.Id))
                {
                    // Deduplicated by process id. Each newly seen injector is reported and then
                    // enforced without a severity check.
                    if (!_reportedInjectors.Add(injector.ProcessId))
                        continue;

                    await ReportAsync(SecurityText.CodeInjection, SecurityText.SeverityCritical, 0.99,
                        new
                        {
                            injector.DetectionKind,
                            injector.ProcessId,
                            injector.ProcessName,
                            injector.PayloadPath,
                            injector.Sha256,
                            injector.Indicators,
                            injector.HasDangerousHandle,
                            injector.HandleAccess
                        }, true).ConfigureAwait(false);

                    Enforce(string.Concat(SecurityText.InjectorTerminatedPrefix, injector.ProcessName),
                        SecurityText.CodeInjection);
                }
            }
        }

        // Runs on the same schedule as the block above, but after the timed strict scans.
        // System-wide overlay windows are tagged with the system scope; windows tied to the game
        // process, in strict mode only, are tagged with the strict mode value.
        if (_tickCount == 1 || _tickCount % interval == 0)
        {
            foreach (var window in WindowInspector.FindOverlayWindows())
                await ReportWindowAsync(window, SecurityText.ScopeSystem).ConfigureAwait(false);

            if (_mode == SecurityText.ModeStrict)
            {
                foreach (var window in WindowInspector.FindOverlayWindows(_gameProcess))
                    await ReportWindowAsync(window, SecurityText.ModeStrict).ConfigureAwait(false);
            }
        }

        // The counter advances only when a click monitor exists, because of the short-circuit. The
        // post-increment compares the old value, so analysis runs on the 10th, 20th and later
        // cycles.
        if (_clickMonitor != null && _clickSampleCounter++ % 10 == 9)
        {
            var clicks = _clickMonitor.Analyze(25);
            // A null result is skipped. Any synthetic clicks raise the severity to High;
            // machine-like timing alone gives Medium.
            if (clicks != null && (clicks.MachineLikeTiming || clicks.SyntheticClicks > 0L))
            {
                await ReportAsync(SecurityText.CodeAutoClicker,
                    clicks.SyntheticClicks > 0L ? SecurityText.SeverityHigh : SecurityText.SeverityMedium, 0.8,
                    new
                    {
                        Kind = clicks.SyntheticClicks > 0L
                            ? SecurityText.SyntheticClicksKind
                            : SecurityText.MachineTimingKind,
                        ProcessId = _gameProcess.Id,
                        clicks.TotalClicks,
                        clicks.SampleSize,
                        clicks.SyntheticClicks,
                        clicks.MaxClicksPerSecond,
                        clicks.MeanIntervalMs,
                        clicks.IntervalStdDevMs,
                        clicks.MinIntervalMs
                    }, true).ConfigureAwait(false);
            }
        }

        if (_captureGuard != null)
            await RunCaptureGuardAsync().ConfigureAwait(false);

        // Modules are collected every cycle, but classification runs only when new ones appear.
        // The module count still feeds the heartbeat.
        var modules = CollectModules(out var hasNewModules);
        if (hasNewModules)
        {
            // The exchange resets the flag, so only the first batch with new modules counts as
            // baseline. During that batch only unknown modules are reported.
            var isBaseline = Interlocked.Exchange(ref _baselinePending, 0) == 1;
            // A null main module gives a null executable path, and Path.GetDirectoryName then
            // returns null.
            var gameExecutable = _gameProcess.MainModule?.FileName;
            var gameDirectory = Path.GetDirectoryName(gameExecutable);

            foreach (var module in modules)
            {
                // Each module path is classified once. Later cycles skip paths already seen.
                if (!_reportedModules.Add(module.Path))
                    continue;

                var trustedLocation = IsTrustedLocation(module.Path);
                // A signature is accepted only when it was read and its status is not a failure
                // status. The trusted flag is a separate output.
                var signatureRead = SignatureVerifier.TryVerify(module.Path, out var signer, out var trusted,
                    out var signatureStatus);
                var signatureFailed = signatureRead && SignatureVerifier.IsFailureStatus(signatureStatus);
                var signatureAccepted = signatureRead && !signatureFailed;
                // The hash is computed only when ShouldHash allows it. Without a hash, the module
                // cannot count as allowlisted.
                var sha256 = ShouldHash(module, trustedLocation) ? ComputeSha256(module.Path) : null;
                var allowlistedHash = sha256 != null && _rules.IsAllowlistedHash(sha256);

                // The result is three-valued: true when trusted, false when the read returned a
                // failure status, and null otherwise.
                bool? signed = trusted ? true : signatureFailed ? false : null;
                // The status text is null when the signature was unreadable or trusted. Otherwise
                // it is the prefixed status in the configured format.
                var signatureStatusText = !signatureRead || trusted
                    ? null
                    : SecurityText.HexPrefix + signatureStatus.ToString(SecurityText.StatusFormat);

                // A foreign module is reported as injection and skips the normal classification
                // below.
                if (ProcessInspector.IsForeignModule(module.Path, _clientDirectory, gameDirectory))
                {
                    await ReportAsync(SecurityText.CodeInjection, SecurityText.SeverityCritical, 0.88,
                        new
                        {
                            module.Name,
                            module.Path,
                            Sha256 = sha256,
                            Signer = signer,
                            Signed = signed,
                            SignatureStatus = signatureStatusText
                        }, true).ConfigureAwait(false);
                    continue;
                }

                // A module is unknown only when all three trust signals are absent. For example,
                // an untrusted location with a failed signature and no allowlisted hash gives
                // Unknown, High, 0.82. Any one signal gives Observed, Info, 0.25.
                var code = !trustedLocation && !signatureAccepted && !allowlistedHash
                    ? SecurityText.CodeUnknownModule
                    : SecurityText.CodeModuleObserved;
                var severity = code == SecurityText.CodeUnknownModule
                    ? SecurityText.SeverityHigh
                    : SecurityText.SeverityInfo;
                var confidence = code == SecurityText.CodeUnknownModule ? 0.82 : 0.25;

                // During the baseline batch, observed modules are marked as seen but not reported.
                if (isBaseline && code != SecurityText.CodeUnknownModule)
                    continue;

                await ReportAsync(code, severity, confidence,
                    new
                    {
                        module.Name,
                        module.Path,
                        module.Size,
                        Sha256 = sha256,
                        Signer = signer,
                        SignatureAccepted = signatureAccepted,
                        Signed = signed,
                        SignatureStatus = signatureStatusText,
                        TrustedLocation = trustedLocation,
                        AllowlistedHash = allowlistedHash
                    }, true).ConfigureAwait(false);
            }

            if (_mode == SecurityText.ModeStrict)
                await VerifyModulesAsync(modules).ConfigureAwait(false);

            if (_mode == SecurityText.ModeStrict)
            {
                // Images found this way are deduplicated by base address. Both address and
                // protection are formatted as prefixed text.
                foreach (var region in ProcessInspector.FindUnbackedImages(_gameProcess.Handle))
                {
                    if (!_reportedRegions.Add(region.BaseAddress))
                        continue;

                    await ReportAsync(SecurityText.CodeIntegrityViolation, SecurityText.SeverityHigh, 0.9,
                        new
                        {
                            Kind = SecurityText.ManualMapKind,
                            ProcessId = _gameProcess.Id,
                            BaseAddress = SecurityText.HexPrefix + region.BaseAddress.ToString(SecurityText.AddressFormat),
                            region.ImageSize,
                            Protect = SecurityText.HexPrefix + region.Protect.ToString(SecurityText.AddressFormat),
                            region.HeaderHash
                        }, true).ConfigureAwait(false);
                }
            }
        }

        // Self-tampering is reported under the debugger code.
        var selfTampered = DetectSelfTampering();
        if (selfTampered)
        {
            await ReportAsync(SecurityText.CodeDebugger, SecurityText.SeverityHigh, 0.9,
                new { ProcessId = _gameProcess.Id }, true).ConfigureAwait(false);
        }

        // The final heartbeat carries scan state. WatchdogAlive is null when no watchdog exists,
        // and HasToken is false for a null or whitespace token.
        await ReportAsync(SecurityText.CodeHeartbeat, SecurityText.SeverityInfo, 1d,
            new
            {
                ProcessId = _gameProcess.Id,
                ModuleCount = modules.Count,
                NewModules = hasNewModules,
                SelfTampered = selfTampered,
                Version = 4,
                Mode = _mode,
                _rules.RulesVersion,
                _rules.TestMode,
                HasToken = !string.IsNullOrWhiteSpace(_rules.AcToken),
                WatchdogAlive = _watchdog?.IsAlive
            }, true).ConfigureAwait(false);
    }
}
