/*
 * Immutable record pairing a preset Id with a Title string.
 */
namespace Gml.Launcher.ViewModels.Pages;

public record JvmPresetOption(string Id, string Title);
