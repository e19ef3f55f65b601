namespace Gml.Dto.Mods;

/// <summary>The readable title and description of a mod file.</summary>
public class ModsDetailsInfoDto
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
}
