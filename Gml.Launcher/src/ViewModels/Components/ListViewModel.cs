using System.Collections.ObjectModel;
using Gml.Dto.Profile;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Gml.Launcher.ViewModels.Components;

/// <summary>The profiles offered to play and the one picked.</summary>
public partial class ListViewModel : ReactiveObject
{
    [Reactive] public partial ObservableCollection<ProfileReadDto>? Profiles { get; set; }
    [Reactive] public partial ProfileReadDto? SelectedProfile { get; set; }
}
