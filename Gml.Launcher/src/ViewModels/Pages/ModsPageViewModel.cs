using System.Collections.Generic;
using System.Reactive;
using System.Windows.Input;
using Gml.Client.Interfaces;
using Gml.Dto.Mods;
using Gml.Dto.Profile;
using Gml.Launcher.Core.Services;
using Gml.Launcher.ViewModels.Base;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Sentry;

namespace Gml.Launcher.ViewModels.Pages;

/// <summary>
/// The optional mods of a profile: the backend lists them, and each is switched on or off in the
/// game's mods folder through <see cref="OptionalModFiles"/>, its file downloaded the first time.
/// </summary>
public partial class ModsPageViewModel : PageViewModelBase
{
    private readonly ProfileReadDto _profile;
    private readonly IGmlClientManager _gmlManager;
    private readonly string _modsDirectory;

    public ModsPageViewModel(IScreen screen, ProfileReadDto profile, ILauncherUser user, IGmlClientManager gmlManager,
        ISystemService systemService) : base(screen)
    {
        _profile = profile;
        _gmlManager = gmlManager;
        // The mods folder of the game folder the launch plays from.
        _modsDirectory = systemService.GetGameFolder(Path.Combine(MinecraftLaunchService.ProfileGameFolder, "mods"), false);
        ToggleModCommand = ReactiveCommand.CreateFromTask<ExternalModReadDto>(ToggleAsync);
        ToggleModCommand.ThrownExceptions.Subscribe(e => ShowError("Error", e.Message));
        GoBackCommand = ReactiveCommand.CreateFromObservable(() => screen.Router.NavigateBack.Execute());
        _ = LoadAsync();
    }

    public ICommand GoBackCommand { get; }

    public ReactiveCommand<ExternalModReadDto, Unit> ToggleModCommand { get; }

    /// <summary>The switch of <see cref="ToggleModCommand"/> for callers holding a plain command.</summary>
    public ICommand ChangeOptionalModState => ToggleModCommand;

    [Reactive] public partial IReadOnlyList<ExternalModReadDto> ProfileOptionalMods { get; private set; } = [];

    public IReadOnlyList<ExternalModReadDto> OptionalMods => ProfileOptionalMods;

    /// <summary>Title and description by mod file name (name plus ".jar"), from the mods catalogue.</summary>
    [Reactive] public partial IReadOnlyDictionary<string, ModsDetailsInfoDto> OptionalModsDetails { get; private set; } =
        new Dictionary<string, ModsDetailsInfoDto>();

    [Reactive] public partial bool IsEmptyModsList { get; private set; }

    private async Task LoadAsync()
    {
        try
        {
            var mods = (await _gmlManager.GetOptionalMods(_profile.Name)).ToList();
            foreach (var mod in mods)
                mod.IsSelected = OptionalModFiles.IsEnabled(_modsDirectory, mod.Name);
            OptionalModsDetails = mods
                .Select(m => (Name: m.Name + ".jar", Entry: OptionalModPresentation.Find(m.Name)))
                .Where(x => x.Entry != null)
                .ToDictionary(x => x.Name, x => new ModsDetailsInfoDto { Title = x.Entry!.Title, Description = x.Entry.Description });
            ProfileOptionalMods = mods;
            this.RaisePropertyChanged(nameof(OptionalMods));
            IsEmptyModsList = mods.Count == 0;
        }
        catch (Exception exception)
        {
            ShowError("Error", exception.Message);
            SentrySdk.CaptureException(exception);
        }
    }

    /// <summary>Switches the mod to the other state of its file on disk.</summary>
    private async Task ToggleAsync(ExternalModReadDto mod)
    {
        var enabled = !OptionalModFiles.IsEnabled(_modsDirectory, mod.Name);
        try
        {
            await OptionalModFiles.SetEnabledAsync(_modsDirectory, mod.Name, enabled, () =>
                _gmlManager.DownloadOptionalMod(_profile.Name, mod.Name,
                    OptionalModFiles.GetPath(_modsDirectory, mod.Name) + ".disabled"));
        }
        finally
        {
            mod.IsSelected = OptionalModFiles.IsEnabled(_modsDirectory, mod.Name);
        }
    }
}
