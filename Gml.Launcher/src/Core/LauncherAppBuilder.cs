using Avalonia;
using Avalonia.ReactiveUI;
using Sentry;

namespace Gml.Launcher.Core;

public static class LauncherAppBuilder
{
    /// <summary>The launcher's Avalonia app with ReactiveUI, reporting through Sentry.</summary>
    public static AppBuilder Build(string[] args)
    {
        SentrySdk.Init(options => options.Dsn = Environment.GetEnvironmentVariable("SENTRY_DSN") ?? "");
        return AppBuilder.Configure<App>().UseReactiveUI().LogToTrace();
    }
}
