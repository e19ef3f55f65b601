/*
 * Static helpers for the screens: LogoutAsync erases the stored user and resets navigation to the
 * sign-in page, and OpenLink starts the system browser for web addresses only.
 */
using Gml.Launcher.Core.Services;
using ReactiveUI;
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Gml.Client.Interfaces;
using Sentry;

namespace Gml.Launcher.ViewModels.CaldaRio
{
    /// <summary>
    /// Общие действия сеанса CaldaRio: выход с очисткой сохранённого входа и возвратом на
    /// страницу входа, а также открытие ссылок в браузере.
    /// </summary>
    public static class HfSession
    {
        /// <summary>Очистка сохранённого входа и возврат на <paramref name="login"/>.</summary>
        public static async Task LogoutAsync(IStorageService storage, RoutingState router, Func<IRoutableViewModel> login)
        {
            // Writing null under the UserInfo key removes the saved sign-in, and this finishes
            // before navigation starts.
            await storage.SetAsync<ILauncherUser>("UserInfo", null);
            // NavigateAndReset clears the navigation stack, so Back cannot return to the signed-in
            // screens.
            await router.NavigateAndReset.Execute(login());
        }

        /// <summary>
        /// Открыть адрес из новости в браузере ОС — только http(s); ошибка запуска не роняет окно
        /// и уходит в Sentry.
        /// </summary>
        public static void OpenLink(string? url)
        {
            // Null, relative and non-web addresses return silently; a mailto link, for example,
            // fails the scheme check.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var link) || (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps))
            {
                return;
            }

            try
            {
                // Shell execute lets the operating system open the URL with its default handler.
                Process.Start(new ProcessStartInfo { FileName = link.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
            }
        }
    }
}
