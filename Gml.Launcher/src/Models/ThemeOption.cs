/*
 * Immutable record pairing a theme id with its display title.
 */
namespace Gml.Launcher.Models;

public record ThemeOption(string Id, string Title);
