using Gml.Launcher.Core.Services;
using ReactiveUI;
using Splat;

namespace Gml.Launcher.Core.Scene;

/// <summary>
/// Holds the scene settings (validated, kept in storage), drives the city weather and tells the
/// scene and the settings panel when anything changes.
/// </summary>
public sealed class EnvironmentController : ReactiveObject
{
    private static EnvironmentController? _current;
    private readonly IStorageService _storage;
    private readonly WeatherService _weather;
    private string _status;

    public EnvironmentController(IStorageService storage, WeatherService weather)
    {
        _storage = storage;
        _weather = weather;
        _status = weather.Status;
        Loaded = LoadAsync();
    }

    public static EnvironmentController Current =>
        _current ??= new(Locator.Current.GetService<IStorageService>()!, new WeatherService());

    public EnvironmentSettings Settings { get; private set; } = new();

    /// <summary>Completes once the stored settings are read.</summary>
    public Task Loaded { get; }

    public string Status
    {
        get => _status;
        private set => this.RaiseAndSetIfChanged(ref _status, value);
    }

    /// <summary>The city's weather when it came, else the demo cycle or the chosen weather.</summary>
    public SceneWeather Weather => _weather.Current ?? (Settings.WeatherMode == WeatherMode.Demo
        ? (SceneWeather)(DateTime.Now.Ticks / TimeSpan.FromMinutes(2).Ticks % 8)
        : Settings.Weather);

    public event Action? Changed;

    public async Task SetAsync(EnvironmentSettings settings)
    {
        Settings = settings.Validate();
        await _storage.SetAsync(StorageConstants.Environment, Settings);
        await UpdateWeather();
    }

    private async Task LoadAsync()
    {
        Settings = (await _storage.GetAsync<EnvironmentSettings>(StorageConstants.Environment) ?? new()).Validate();
        await UpdateWeather();
    }

    private async Task UpdateWeather()
    {
        _weather.Update(Settings);
        Status = _weather.Status;
        Changed?.Invoke();
        await _weather.Pending;
        Status = _weather.Status;
        Changed?.Invoke();
    }
}
