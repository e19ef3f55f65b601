namespace Gml.Dto.Mods;

/// <summary>An optional mod of a profile as the backend lists it; its file is the name plus ".jar".</summary>
public class ExternalModReadDto
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Whether the mod is switched on in the game folder.</summary>
    public bool IsSelected { get; set; }
}
