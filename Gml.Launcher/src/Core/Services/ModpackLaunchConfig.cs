/*
 * Two data holders with init-only properties. LaunchProgress describes one status update: headline
 * and description, a percentage or an indeterminate flag, and optional throughput and remaining
 * time. ModpackLaunchConfig holds a modpack's game and loader versions, archive and mirror URLs,
 * expected size and SHA-256, server address and recommended memory, with defaults for versions,
 * server and memory.
 */
using System;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

public class LaunchProgress
{
    public string Headline { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public int? Percentage { get; init; }
    public bool IsIndeterminate { get; init; }
    public double? BytesPerSecond { get; init; }
    public TimeSpan? Eta { get; init; }
}

public class ModpackLaunchConfig
{
    public string Version { get; init; }
    public string MinecraftVersion { get; init; } = "1.21.1";
    public string LoaderVersion { get; init; } = "21.1.265";
    public string ModsArchiveUrl { get; init; }
    public string MirrorUrl { get; init; }
    public long Size { get; init; }
    public string Sha256 { get; init; }
    public string ServerIp { get; init; } = "play.example";
    public int ServerPort { get; init; } = 25571;
    public int RecommendedRamMb { get; init; } = 6144;
}
