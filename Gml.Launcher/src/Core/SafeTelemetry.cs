/*
 * Reports launcher failures to Sentry as an error-level message carrying only a sanitized stage
 * tag and the exception's type name, not its message or stack trace.
 */
using System;
using Sentry;

namespace Gml.Launcher.Core;

/// <summary>Обёртка вокруг Sentry, чтобы случайно не слать чувствительные данные.</summary>
public static class SafeTelemetry
{
    public static void CaptureException(Exception exception, string stage = "launcher")
    {
        SentrySdk.CaptureMessage(
            "ObvoTia failure stage=" + SanitizeStage(stage) + " type=" + exception.GetType().Name,
            SentryLevel.Error);
    }

    private static string SanitizeStage(string stage)
    {
        // Any character outside ASCII letters, digits, '-' and '_' replaces the whole stage with
        // "launcher" (e.g. "load mods" fails on the space), and whitespace-only input trims to
        // empty and falls back too.
        var value = stage.Trim().ToLowerInvariant();
        foreach (var c in value)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')
                return "launcher";
        }
        return string.IsNullOrEmpty(value) ? "launcher" : value;
    }
}
