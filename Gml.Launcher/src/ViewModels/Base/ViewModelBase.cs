using System.Diagnostics.CodeAnalysis;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.ViewModels.Base;

/// <summary>
/// Базовая ViewModel. Имеет событие <see cref="OnClosed"/> для передачи результата окну.
/// </summary>
public class ViewModelBase : ReactiveObject
{
    /// <summary>
    /// A plain Subject keeps no value, so only subscribers present at OnNext receive the close
    /// result.
    /// </summary>
    protected internal readonly Subject<bool> OnClosed = new();
    public ViewModelBase() { }
}

/// <summary>
/// ViewModel для окна.
/// </summary>
public class WindowViewModelBase : ViewModelBase
{
    public WindowViewModelBase() { }
}
