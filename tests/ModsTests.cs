/*
 * Drives ModsPageViewModel against StubHost, with a proxied ISystemService whose game folder is a
 * new temp folder. The test waits for the optional mod list to fill and then toggles its single
 * mod twice. The first toggle must put the jar in the profile's mods folder and select the mod.
 * The second must leave only the file with a .disabled suffix and clear the selection.
 */
using System.Reactive.Linq;
using System.Reflection;
using Avalonia.Headless.XUnit;
using Backend.Stub;
using Gml.Dto.Profile;
using Gml.Launcher.Core;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels;
using Gml.Launcher.ViewModels.Pages;
using ReactiveUI;
using Xunit;

namespace Gml.Launcher.Tests;

public class ModsTests
{
    /// <summary>A system whose game folder is a fresh temporary one.</summary>
    public class TempGameFolder : DispatchProxy
    {
        /// <summary>
        /// Each proxy instance gets one temp root, and GetGameFolder joins its first argument under
        /// it.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("mods").FullName;

        /// <summary>
        /// Every other ISystemService member returns null.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == nameof(ISystemService.GetGameFolder) ? Path.Combine(Root, (string)args![0]!) : null;
    }

    [AvaloniaFact]
    public async Task AnOptionalModIsSwitchedOnAndOffOnDisk()
    {
        await using var backend = StubHost.Build(["--urls", "http://127.0.0.1:0"],
            Path.Combine(AppContext.BaseDirectory, "data.json"));
        await backend.StartAsync();
        // DispatchProxy.Create builds the proxy at runtime, and casting it through object later
        // reaches its Root.
        var system = DispatchProxy.Create<ISystemService, TempGameFolder>();
        var page = new ModsPageViewModel(new MainWindowViewModel(), new ProfileReadDto { Name = "ObvoTia Season" }, null!,
            new GmlClientManager(new Uri(backend.Urls.First())), system);
        // The list fills asynchronously from the host, so the test waits up to ten seconds for the
        // first non-empty value and expects exactly one mod.
        var mod = (await page.WhenAnyValue(p => p.ProfileOptionalMods).FirstAsync(m => m.Count > 0)
            .Timeout(TimeSpan.FromSeconds(10))).Single();
        var jar = Path.Combine(((TempGameFolder)(object)system).Root, "game data",
            LauncherConfiguration.Current.ProfileName, "mods", mod.Name + ".jar");
        Assert.Equal("Миникарта", page.OptionalModsDetails[mod.Name + ".jar"].Title);

        await page.ToggleModCommand.Execute(mod);
        Assert.True(File.Exists(jar) && mod.IsSelected);

        await page.ToggleModCommand.Execute(mod);
        Assert.True(File.Exists(jar + ".disabled") && !File.Exists(jar) && !mod.IsSelected);
    }
}
