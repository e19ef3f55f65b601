/*
 * Wraps a client manager in a runtime proxy so that the two sign-in calls pass through Guard,
 * while every other interface call goes straight to the wrapped instance. Guard rejects a blank
 * login or password before any request and lets success, or a request for a second-factor code,
 * through. It turns every other outcome, including thrown exceptions, into a user, a Russian
 * message and an error list.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Gml.Client.Interfaces;
using Gml.Client.Models;
using Sentry;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Прокси над клиентом: проверяет ввод при входе и превращает сбои
/// и отказы сервера в понятные сообщения для формы.
/// </summary>
public class HfAuthGuard : DispatchProxy
{
    private IGmlClientManager _inner = null!;

    public static IGmlClientManager Wrap(IGmlClientManager inner)
    {
        // Create builds a generated type that implements the interface, and the cast back to
        // HfAuthGuard lets Wrap set the private field that Invoke later uses.
        var proxy = Create<IGmlClientManager, HfAuthGuard>();
        ((HfAuthGuard)(object)proxy)._inner = inner;
        return proxy;
    }

    /// <summary>
    /// Понятное сообщение об ошибке связи с сервером.
    /// </summary>
    public static string ForException(Exception exception) =>
        exception is TimeoutException or OperationCanceledException
            ? "Сервер долго не отвечает. Попробуй ещё раз."
            : "Нет связи с сервером. Проверь интернет и попробуй ещё раз.";

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method == null)
            return null;

        args ??= Array.Empty<object?>();

        switch (method.Name)
        {
            // Only the three-argument Auth overload is guarded; calls with any other argument
            // count are forwarded unchanged.
            case nameof(IGmlClientManager.Auth) when args.Length == 3:
                return Guard(() => _inner.Auth(Text(args[0]), Text(args[1]), Text(args[2])), args, twoFactorStep: false);

            case nameof(IGmlClientManager.AuthWith2Fa):
                // The fourth argument is the code. When it is empty this is still the first step,
                // so a Has2Fa reply counts as success; when a code is given, a Has2Fa-only reply
                // is treated as a failure.
                return Guard(() => _inner.AuthWith2Fa(Text(args[0]), Text(args[1]), Text(args[2]), Text(args[3])),
                    args, twoFactorStep: !string.IsNullOrEmpty(Text(args[3])));
        }

        try
        {
            return method.Invoke(_inner, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            // Rethrows the inner exception with its original stack trace, so callers see what the
            // wrapped client threw rather than a reflection wrapper.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    /// <summary>
    /// A null or non-string argument becomes an empty string, which the blank checks in Guard then
    /// reject.
    /// </summary>
    private static string Text(object? arg) => arg as string ?? string.Empty;

    private static async Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)> Guard(
        Func<Task<(ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors)>> call, object?[] args, bool twoFactorStep)
    {
        var login = Text(args[0]);

        // Checked before the server is called, so blank input never sends a request; a
        // whitespace-only value counts as blank.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(Text(args[1])))
            return Refused(login, "Введи ник или почту и пароль.");

        try
        {
            var result = await call();

            // Вошёл — или сервер запросил код 2FA.
            if (result.User?.IsAuth == true || (!twoFactorStep && result.User?.Has2Fa == true))
                return result;

            // Blank entries are dropped, and if nothing remains the generic message below is used
            // instead.
            var errors = result.Errors?.Where(d => !string.IsNullOrWhiteSpace(d)).ToList() ?? new List<string>();
            if (errors.Count > 0)
                return (result.User ?? new AuthLauncherUser { Name = login }, result.ErrorMessage, errors);

            var message = twoFactorStep ? "Код не подошёл. Попробуй ещё раз." : "Неверный ник, почта или пароль.";

            // When the server returned no user, a stub named after the login is returned so the
            // form still gets a user object.
            return (result.User ?? new AuthLauncherUser { Name = login }, message, new[] { message });
        }
        catch (Exception e)
        {
            // Every exception is reported to Sentry and shown through ForException, so a
            // TimeoutException gives the slow-server text and anything else gives the
            // no-connection text.
            SentrySdk.CaptureException(e);
            return Refused(login, ForException(e));
        }
    }

    private static (ILauncherUser User, string ErrorMessage, IEnumerable<string>? Errors) Refused(string login, string reason) =>
        (new AuthLauncherUser { Name = login }, reason, new[] { reason });
}
