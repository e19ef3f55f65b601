// Stand-in for the Hardware.Info package (not served by the package registry): the memory total
// and the display adapters, read from what Linux exposes under /proc and /sys; elsewhere nothing.
namespace Hardware.Info;

public class MemoryStatus
{
    public ulong TotalPhysical { get; internal set; }
}

public class VideoController
{
    public string Manufacturer { get; internal set; } = string.Empty;
    public string Name { get; internal set; } = string.Empty;
}

public class HardwareInfo
{
    public MemoryStatus MemoryStatus { get; } = new();
    public List<VideoController> VideoControllerList { get; } = [];

    public void RefreshMemoryStatus()
    {
        // "MemTotal:       16318412 kB"
        var line = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        MemoryStatus.TotalPhysical = ulong.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
    }

    public void RefreshVideoControllerList()
    {
        VideoControllerList.Clear();
        const string devices = "/sys/bus/pci/devices";
        if (!Directory.Exists(devices)) return;
        // PCI class 0x03xxxx is a display controller.
        foreach (var device in Directory.GetDirectories(devices)
                     .Where(d => File.ReadAllText(Path.Combine(d, "class")).StartsWith("0x03")))
        {
            var vendor = File.ReadAllText(Path.Combine(device, "vendor")).Trim();
            VideoControllerList.Add(new VideoController
            {
                Manufacturer = vendor switch
                {
                    "0x10de" => "NVIDIA",
                    "0x1002" => "Advanced Micro Devices, Inc.",
                    "0x8086" => "Intel Corporation",
                    _ => vendor
                },
                Name = File.ReadAllText(Path.Combine(device, "device")).Trim()
            });
        }
    }
}
