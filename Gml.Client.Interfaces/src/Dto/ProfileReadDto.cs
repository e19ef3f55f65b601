namespace Gml.Dto.Profile;

/// <summary>A game profile (build) as the backend lists it.</summary>
public class ProfileReadDto
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string GameVersion { get; set; } = string.Empty;
    /// <summary>The memory the build asks for, in MB; 0 when it names none.</summary>
    public int RecommendedRamMb { get; set; }
}
