/*
 * Takes one reading of physical memory and display adapters through Hardware.Info on a worker
 * thread and caches the task. Every ReadAsync call awaits that same result. Any exception during
 * the reading becomes HfHardware.Unknown, which the advisor answers with no advice.
 */
using Hardware.Info;

namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Reads the display adapters and memory the native library reports, once.
/// </summary>
public sealed class HardwareProbe : IHardwareProbe
{
    /// <summary>
    /// Lazy's default thread-safe mode ensures simultaneous first calls start only one Task.Run.
    /// </summary>
    private readonly Lazy<Task<HfHardware>> _snapshot =
        new(() => Task.Run(Read));

    /// <inheritdoc />
    public Task<HfHardware> ReadAsync() => _snapshot.Value;

    /// <remarks>
    /// Runs once on a worker thread; later calls reuse the same reading.
    /// </remarks>
    private static HfHardware Read()
    {
        try
        {
            var info = new HardwareInfo();
            info.RefreshMemoryStatus();
            info.RefreshVideoControllerList();

            // Null manufacturer or name become empty strings; an adapter with both empty is later
            // classed Ignored.
            var gpus = info.VideoControllerList
                .Select(v => new HfGpu(v.Manufacturer ?? string.Empty, v.Name ?? string.Empty))
                .ToList();

            // Bytes are converted to MiB by integer division, which drops any remainder.
            return new HfHardware(
                (long)(info.MemoryStatus.TotalPhysical / (1024UL * 1024UL)),
                gpus);
        }
        catch (Exception)
        {
            // No reading to be had is different from a weak machine: the
            // advisor must be able to tell the two apart.
            return HfHardware.Unknown;
        }
    }
}
