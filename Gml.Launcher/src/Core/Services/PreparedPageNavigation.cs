/*
 * Creates a page, navigates to it, then prepares it; a shared request counter lets any later
 * OpenAsync or CancelPending make earlier requests stale, so they skip navigation and error
 * reporting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Gml.Launcher.ViewModels.Base;

namespace Gml.Launcher.Core.Services;

public sealed class PreparedPageNavigation
{
    private int _request;

    public void CancelPending() => Interlocked.Increment(ref _request);

    public async Task OpenAsync(Func<PageViewModelBase> create, Func<PageViewModelBase, Task> navigate,
        Action<Exception> reportError, bool disposeSuperseded = true)
    {
        var request = Interlocked.Increment(ref _request);
        PageViewModelBase? page = null;
        var opened = false;

        try
        {
            page = create();
            // Stale requests stop here, before navigating.
            if (request != Volatile.Read(ref _request)) return;

            await navigate(page);
            opened = true;
            await page.PrepareAsync();
        }
        catch (Exception exception)
        {
            // Errors from superseded requests are dropped.
            if (request == Volatile.Read(ref _request)) reportError(exception);
        }
        finally
        {
            // A page that never finished navigating is disposed; after navigation it is kept even
            // if PrepareAsync throws.
            if (!opened && disposeSuperseded && page is IDisposable disposable) disposable.Dispose();
        }
    }
}
