using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Gml.Launcher.ViewModels;

/// <summary>The start-up splash: a progress bar and the line under it.</summary>
public partial class SplashScreenViewModel : ReactiveObject
{
    [Reactive] public partial bool IsIndeterminate { get; set; } = true;
    [Reactive] public partial double Progress { get; set; }
    [Reactive] public partial string Message { get; set; } = string.Empty;
}
