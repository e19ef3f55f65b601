namespace Alletix.Dto.Profile;

/// <summary>The profile details JavaRuntimeService reads to tell the Java version a profile needs.</summary>
public class ProfileReadInfoDto
{
    public string? Arguments { get; set; }
    public string? ProfileName { get; set; }
    public string? JavaPath { get; set; }
    public string? MinecraftVersion { get; set; }
    public string? ClientVersion { get; set; }
    public string? LaunchVersion { get; set; }
    public List<ProfileFileReadDto>? Files { get; set; }
}

public class ProfileFileReadDto
{
    public string? Directory { get; set; }
}
