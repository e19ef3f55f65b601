/*
 * Launcher settings record whose defaults are a Russian UI, dynamic RAM, Discord presence on and a
 * 1000x600 window. JvmPreset and RamValue stay empty or zero until SettingsService supplies them.
 */
namespace Gml.Launcher.Models;

/// <summary>The launcher settings kept under <c>StorageConstants.Settings</c>; copied with <c>with</c>.</summary>
public record SettingsInfo
{
    public string LanguageCode { get; init; } = "ru-RU";
    public string JvmPreset { get; init; } = string.Empty;
    public string JvmArguments { get; init; } = string.Empty;
    public bool IsDynamicRam { get; init; } = true;
    public double RamValue { get; init; }
    public string? CustomSkinPath { get; init; }
    public bool DiscordRpcEnabled { get; init; } = true;
    public bool IsFullScreen { get; init; }
    public int WindowWidth { get; init; } = 1000;
    public int WindowHeight { get; init; } = 600;
}
