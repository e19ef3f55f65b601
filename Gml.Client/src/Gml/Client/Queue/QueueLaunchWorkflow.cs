/*
 * Runs a game launch through a server queue. It reads the queue snapshot and configuration,
 * prepares and verifies the profile files, confirms an admission grant, and launches while a
 * dispatch guard holds the grant. With no current queue entry, it joins and confirms before
 * preparing files. With an existing entry, it prepares first, then joins and confirms after
 * checking that the grant points at the prepared profile. A linked cancellation source is
 * cancelled when the queue reports Replaced, and that cancellation is rethrown as
 * QueueReplacedException. When FileCheckV2 is on, an integrity session captures the file state so
 * that ReverifyAsync can decide whether preparation must run again.
 */
using System.Threading;
using System.Threading.Tasks;
using Gml.Client.Extensions;
using Gml.Client.Helpers.Files;
using Gml.Client.Interfaces.Queue;
using Gml.Client.Managers;
using Gml.Client.Protocol;
using Gml.Dto.Messages;
using Gml.Dto.Profile;

namespace Gml.Client.Queue;

public sealed class QueueLaunchWorkflow(IQueueClient queue, IGameLoader gameLoader, string installationDirectory)
{
    public event Action<QueueLaunchStage>? StageChanged;

    public async Task RunAsync(QueueConfiguration configuration, string? profileName,
        Func<string?, int, CancellationToken, Task<ResponseMessage<ProfileReadInfoDto?>>> getProfile,
        Func<ResponseMessage<ProfileReadInfoDto?>, CancellationToken, Task> beforeLaunch,
        CancellationToken cancellationToken = default)
    {
        // Set by the queue callback and read by the catch filter, so that a cancellation caused by
        // replacement can be told apart from the caller's own.
        var replaced = false;
        var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        using var presence = queue.StateChanged(state =>
        {
            if (state != QueueConnectionState.Replaced) return;
            replaced = true;
            attempt.Cancel();
        });

        try
        {
            var snapshot = await queue.GetSnapshotAsync(attempt.Token);
            // The configuration from the server overrides the one passed in. In the no-entry path
            // it is overridden again by the grant's configuration.
            configuration = await queue.GetConfigurationAsync(attempt.Token);

            ResponseMessage<ProfileReadInfoDto?> info;
            Guid? preparedProfileId = null;
            if (snapshot.Current is null)
            {
                var join = await queue.JoinAsync(profileName, attempt.Token);
                // A conflict or version mismatch ends the run quietly after acknowledging, with no
                // exception.
                if (join.Status is QueueJoinStatus.Conflict or QueueJoinStatus.VersionMismatch)
                {
                    queue.AcknowledgeTerminalState();
                    return;
                }

                if (join.Status == QueueJoinStatus.Rejected)
                    throw join.Failure ?? join.Result.ToOutcome();

                // Rejected joins have already thrown, so any other status must carry a grant.
                var grant = join.Grant ??
                            throw new DataMisalignedException(
                                "Queue join did not return an admission grant");

                configuration = grant.Configuration;
                StageChanged?.Invoke(QueueLaunchStage.PreparingProfiles);
                info = Required(await getProfile(profileName, 0, attempt.Token));
                preparedProfileId = info.Data!.Id;
                queue.AcknowledgeTerminalState();

                StageChanged?.Invoke(QueueLaunchStage.CheckingServer);

                // Passed to the dispatch guard. When FileCheckV2 is off, it fetches the profile
                // again with 1 as the second argument, where the normal fetches use 0.
                async Task Refresh(CancellationToken operationToken)
                {
                    if (!configuration.FileCheckV2)
                        await getProfile(profileName, 1, operationToken);
                }

                Task Renew(CancellationToken operationToken) => queue.RenewAsync(grant, operationToken);
                // Declared inside the if block, so this guard is disposed when the block ends and
                // covers only the confirmation.
                await using var checkGuard =
                    await QueueDispatchGuard.StartAsync(grant, Refresh, Renew, attempt.Token);
                var status = await queue.ConfirmAsync(grant, attempt.Token);
                if (status != QueueOperationResult.Committed)
                    throw new QueueOperationException(status);
                StageChanged?.Invoke(QueueLaunchStage.PreparingProfiles);
            }
            else
            {
                // With an existing queue entry there is no join yet. The profile is fetched
                // without a name.
                queue.AcknowledgeTerminalState();
                info = Required(await getProfile(null, 0, attempt.Token));
                preparedProfileId = info.Data!.Id;
            }

            // Holds the launch guard on the profile's relative path for the rest of the run.
            await using var launchGuard = await QueueLaunchGuard.AcquireAsync(
                info.Data!.ReleativePath!, installationDirectory);
            StageChanged?.Invoke(QueueLaunchStage.PreparingProfiles);

            Required(await getProfile(profileName, 0, attempt.Token));
            // Without FileCheckV2 this stays null. ReverifyAsync then treats the files as changed
            // and runs preparation again every time it is called.
            var integrity = configuration.FileCheckV2
                ? await ProfileIntegritySession.CaptureAsync(info.Data, installationDirectory, attempt.Token)
                : null;
            try
            {
                await QueuePreparationRecovery.PrepareAsync(gameLoader, info, attempt.Token);

                // Repairs when no session exists or the session reports a change. The old session
                // is disposed before preparing, and a fresh one is captured afterwards.
                async Task ReverifyAsync(ResponseMessage<ProfileReadInfoDto?> info)
                {
                    var check = integrity is null
                        ? null
                        : await integrity.CheckAsync(info.Data!, attempt.Token);
                    if (check is not { Unchanged: true })
                    {
                        StageChanged?.Invoke(QueueLaunchStage.RepairingFiles);
                        integrity?.Dispose();
                        integrity = null;
                        await QueuePreparationRecovery.PrepareAsync(gameLoader, info, attempt.Token);
                        if (configuration.FileCheckV2)
                            integrity = await ProfileIntegritySession.CaptureAsync(info.Data!,
                                installationDirectory, attempt.Token);
                    }
                }

                await beforeLaunch(info, attempt.Token);
                {
                    await ReverifyAsync(info);

                    StageChanged?.Invoke(QueueLaunchStage.ConfirmingAdmission);
                    AdmissionGrant? grant = null;
                    // Existing-entry path: the join happens only now, after the files are prepared
                    // and verified.
                    if (snapshot.Current is not null)
                    {
                        var join = await queue.JoinAsync(profileName, attempt.Token);
                        if (join.Status is QueueJoinStatus.Conflict or QueueJoinStatus.VersionMismatch)
                        {
                            queue.AcknowledgeTerminalState();
                            return;
                        }

                        if (join.Status == QueueJoinStatus.Rejected)
                            throw join.Failure ?? join.Result.ToOutcome();

                        var currentGrant = join.Grant ??
                                           throw new DataMisalignedException(
                                               "Queue join did not return an admission grant");
                        var probe = Required(await getProfile(currentGrant.ProfileId.ToString(), 0,
                            attempt.Token));
                        // The profile resolved from the grant must be the same profile that was
                        // prepared, or the prepared files are stale for this admission.
                        if (probe.Data!.Id != preparedProfileId)
                            throw new QueueStaleContextException();

                        grant = currentGrant;
                        await ReverifyAsync(probe);
                        // The refresh and renewal callbacks are no-ops here, so this guard adds
                        // nothing during confirmation beyond starting with the grant.
                        await using var confirmGuard = await QueueDispatchGuard.StartAsync(grant, _ => Task.CompletedTask,
                            _ => Task.CompletedTask, attempt.Token);
                        var status = await queue.ConfirmAsync(grant, attempt.Token);
                        if (status != QueueOperationResult.Committed)
                            throw new QueueOperationException(status);
                    }

                    StageChanged?.Invoke(QueueLaunchStage.Launching);

                    await gameLoader.StartCheckerAsync(info, attempt.Token);
                    // Sets the layouts' is_enabled to the FileCheckV2 value. Disposal at the end
                    // of the block restores any file the launch left as written.
                    await using var heldUi = await InGameUiGuard.ApplyAsync(info.Data!,
                        LauncherPaths.ProfileRoot(SystemIoProcedures.NormalizeSystemPath(info.Data!.ReleativePath!)),
                        configuration.FileCheckV2, attempt.Token);
                    // Here grant is still null in the no-entry path, because its earlier grant was
                    // scoped to the if block, so it joins again. A conflict surfaces as a
                    // cancellation tied to the caller's token.
                    grant ??= await queue.JoinAsync(profileName, attempt.Token) switch
                    {
                        { Status: QueueJoinStatus.Granted } granted => granted.Grant ?? throw new DataMisalignedException(
                            "Queue join did not return an admission grant"),
                        { Status: QueueJoinStatus.Conflict or QueueJoinStatus.VersionMismatch } result =>
                            throw new OperationCanceledException(cancellationToken),
                        { Failure: { } failure } => throw failure,
                        { Result: { } result } => throw result.ToOutcome()
                    };

                    async Task RefreshAsync(CancellationToken operationToken)
                    {
                        if (!configuration.FileCheckV2)
                            await getProfile(profileName, 1, operationToken);
                    }

                    Task RenewAsync(CancellationToken operationToken) => queue.RenewAsync(grant, operationToken);
                    // Repeats the same-profile check against this grant before verifying the files
                    // one last time.
                    var probeResponse = Required(await getProfile(grant.ProfileId.ToString(), 0, attempt.Token));
                    if (probeResponse.Data!.Id != preparedProfileId)
                        throw new QueueStaleContextException();
                    await ReverifyAsync(probeResponse);

                    // Keeps the grant renewed, and refreshes when FileCheckV2 is off, while
                    // LaunchGame runs.
                    await using var guard =
                        await QueueDispatchGuard.StartAsync(grant, RefreshAsync, RenewAsync, attempt.Token);
                    gameLoader.LaunchGame(profileName);
                }
                // Reached only after the launch block's guards have been disposed.
                queue.AcknowledgeTerminalState();
            }
            finally
            {
                // Disposes whichever integrity session is current, including one that
                // ReverifyAsync replaced.
                integrity?.Dispose();
            }
        }
        catch (OperationCanceledException) when (replaced && !cancellationToken.IsCancellationRequested)
        {
            // Only when the caller did not cancel.
            throw new QueueReplacedException();
        }
        finally
        {
            // The replacement callback is detached first, so it cannot cancel a disposed source.
            presence.Dispose();
            attempt.Dispose();
        }
    }

    private static ResponseMessage<ProfileReadInfoDto?> Required(ResponseMessage<ProfileReadInfoDto?> response)
    {
        // A null response and a response with null Data both count as a profile that did not load.
        if (response?.Data is null) throw new ProfileNotLoadedException();

        return response;
    }
}
