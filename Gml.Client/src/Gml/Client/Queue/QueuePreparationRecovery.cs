using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Gml.Client.Dirty;
using Gml.Client.Helpers;
using Gml.Client.Helpers.Files;
using Gml.Dto.Profile;

namespace Gml.Client.Queue;

internal static class QueuePreparationRecovery
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Loops until preparation succeeds, the token is cancelled or a non-transient error is thrown,
    /// waiting five seconds between attempts.
    /// </summary>
    internal static async Task PrepareAsync(IGameLoader loader, Dto.Messages.ResponseMessage<ProfileReadInfoDto> profile, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                await loader.PrepareGameAsync(profile, token);
                return;
            }
            // A machine is not considered permanently stuck merely because its network changed while waiting in the
            // server queue. Retry only explicit transport/server/I/O faults; corrupt manifests and local policy denials
            // still fail immediately.
            catch (Exception error) when (!token.IsCancellationRequested && IsTransientNetworkFailure(error))
            {
                await Task.Delay(RetryDelay, token);
            }
        }
    }

    // Keep transient network, timeout, server and capacity faults distinct from security/corruption failures.
    private static bool IsTransientRequest(HttpRequestException error) =>
        error.StatusCode is null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            or >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599;

    /// <summary>
    /// An I/O error counts as transient only when an HTTP request failure is somewhere in its inner
    /// chain, and then only by that request's status.
    /// </summary>
    internal static bool IsTransientNetworkFailure(Exception error)
    {
        if (error is HttpRequestException request) return IsTransientRequest(request);
        if (error is not IOException) return false;
        for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
            if (inner is HttpRequestException innerRequest)
                return IsTransientRequest(innerRequest);
        return false;
    }
}
