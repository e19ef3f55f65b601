/*
 * Turns launcher settings into a Minecraft launch plan. Resolve picks the preset, with blank
 * meaning Balanced, and computes the maximum heap first. The minimum heap, the JVM flag string and
 * the log summary are all derived from that maximum. Heap size never appears in the flag string:
 * the G1 sets have no -Xms/-Xmx, and custom flags have them stripped. Any other preset name falls
 * into the Balanced arm of every switch.
 */
using System;
using System.Text.RegularExpressions;

namespace Gml.Launcher.Models;

/// <summary>
/// Готовые профили памяти и сборщика мусора для запуска Minecraft (без написания -Xms/-Xmx вручную).
/// </summary>
public static class JvmPresets
{
    public const string Balanced = "Balanced";
    public const string Performance = "Performance";
    public const string LowEnd = "LowEnd";
    public const string Custom = "Custom";

    /// <summary>
    /// Короткое описание профиля для подсказки в настройках лаунчера.
    /// </summary>
    public static string Describe(string preset) => preset switch
    {
        Performance => "Агрессивный G1GC, короткие паузы сборщика и Xms=Xmx — меньше фризов, выше FPS.",
        LowEnd => "Меньше RAM и мягкий GC, чтобы Windows и видеокарта не уходили в своп.",
        Custom => "Ваши флаги JVM. -Xms/-Xmx задаёт ползунок памяти, а не это поле.",
        _ => "G1GC и память выделяются сразу. Стабильная игра без лишних пауз GC."
    };

    /// <summary>
    /// Вычисляет JVM-аргументы и память для запуска Minecraft.
    /// </summary>
    /// <param name="settings">Настройки лаунчера (профиль, динамическая память, аргументы).</param>
    /// <param name="recommendedRamMb">Сервер предложил сколько надо ОЗУ.</param>
    /// <param name="totalRamMb">Всего ОЗУ в ПК.</param>
    /// <returns>Минимум/максимум памяти, аргументы и описание для лога.</returns>
    public static JvmLaunchPlan Resolve(SettingsInfo settings, int recommendedRamMb, int totalRamMb)
    {
        string preset = string.IsNullOrWhiteSpace(settings.JvmPreset) ? Balanced : settings.JvmPreset;
        int maxRamMb = ResolveMaxRamMb(settings, recommendedRamMb, totalRamMb, preset);
        // LowEnd and Custom start at half the max, but not below 768 or 1024 MB, or below the max
        // itself if that is smaller. For example, LowEnd with a 1024 max gives 768, while other
        // presets use min equal to max.
        int minRamMb = ResolveMinRamMb(preset, maxRamMb);
        string arguments = BuildArguments(preset, settings.JvmArguments, maxRamMb);
        string summary = BuildSummary(preset, minRamMb, maxRamMb);

        return new JvmLaunchPlan(minRamMb, maxRamMb, arguments, summary);
    }

    /// <summary>
    /// Сколько мегабайт выделить Minecraft (ползунок или авто по ОЗУ игрока и сборке).
    /// </summary>
    private static int ResolveMaxRamMb(SettingsInfo settings, int recommendedRamMb, int totalRamMb, string preset)
    {
        // The slider wins only when dynamic RAM is off and its rounded value is positive. Zero or
        // a negative value falls through to automatic sizing.
        if (!settings.IsDynamicRam)
        {
            var manual = (int)Math.Round(settings.RamValue);

            if (manual > 0)
            {
                // Leaves 1 GB for the system, so 8192 MB total with a slider at 10000 gives 7168.
                // With total RAM unknown (0 or less), only the 512 MB floor applies.
                var manualCap = totalRamMb > 0 ? Math.Max(512, totalRamMb - 1024) : Math.Max(512, manual);

                return Math.Clamp(manual, 512, manualCap);
            }
        }

        // Automatic sizing starts from the server's recommendation, or 6144 MB when there is none.
        var requestedMb = recommendedRamMb > 0 ? recommendedRamMb : 6144;

        if (preset == LowEnd)
            requestedMb = Math.Min(requestedMb, 3072);

        // Резерв под систему: 4 GB на ПК до 16 GB, иначе 3 GB.
        var headroomMb = totalRamMb > 0 && totalRamMb <= 16384 ? 4096 : 3072;

        // Нижняя граница Xmx для пресета.
        var presetXmxFloor = preset switch
        {
            LowEnd => 1536,
            Performance => 3072,
            _ => 2048
        };

        var totalCap = totalRamMb > 0
            ? Math.Max(presetXmxFloor, totalRamMb - headroomMb)
            : requestedMb;

        // The ceilings are 4096 for LowEnd, 6144 up to 16 GB and 8192 otherwise, including an
        // unknown total. For example, Balanced on 16384 MB with no recommendation: cap max(2048,
        // 12288)=12288, cut to 6144, result 6144.
        if (preset == LowEnd)
            totalCap = Math.Min(totalCap, 4096);
        else if (totalRamMb > 0 && totalRamMb <= 16384)
            totalCap = Math.Min(totalCap, 6144);
        else
            totalCap = Math.Min(totalCap, 8192);

        // Lets a small cap beat the floor. LowEnd with an unknown total and a 1024 recommendation
        // gives cap 1024, so the floor drops from 1536 and the result is 1024.
        if (totalCap < presetXmxFloor)
            presetXmxFloor = totalCap;

        // Math.Max keeps the upper bound at or above the lower one, so Math.Clamp cannot throw.
        return Math.Clamp(requestedMb, presetXmxFloor, Math.Max(presetXmxFloor, totalCap));
    }

    /// <summary>
    /// Минимальная память при старте (обычно равна максимуму).
    /// </summary>
    private static int ResolveMinRamMb(string preset, int maxRamMb) => preset switch
    {
        LowEnd => Math.Clamp(maxRamMb / 2, Math.Min(768, maxRamMb), maxRamMb),
        Custom => Math.Clamp(maxRamMb / 2, Math.Min(1024, maxRamMb), maxRamMb),
        _ => maxRamMb
    };

    /// <summary>
    /// Custom may call back here with Balanced, and Balanced never routes to Custom, so the
    /// recursion stops after one step.
    /// </summary>
    private static string BuildArguments(string preset, string customArguments, int ramMb) => preset switch
    {
        Performance => BuildG1Flags(ramMb, maxPauseMillis: 37, initiatingOccupancy: 15, alwaysPreTouch: true, newSizePercent: 20, maxNewSizePercent: 40),
        LowEnd => BuildG1Flags(ramMb, maxPauseMillis: 200, initiatingOccupancy: 35, alwaysPreTouch: false, newSizePercent: 30, maxNewSizePercent: 50),
        Custom => ResolveCustomArguments(customArguments, ramMb),
        _ => BuildG1Flags(ramMb, maxPauseMillis: 50, initiatingOccupancy: 20, alwaysPreTouch: true, newSizePercent: 20, maxNewSizePercent: 40)
    };

    /// <summary>
    /// Matches each -Xms/-Xmx/-Xmn token with its value and leading whitespace, in any letter case.
    /// </summary>
    private static readonly Regex HeapFlagRegex = new(
        @"\s*(?:-Xms|-Xmx|-Xmn)\S*",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Пользовательские JVM-аргументы или баланс, если поле пустое.
    /// </summary>
    private static string ResolveCustomArguments(string customArguments, int ramMb)
    {
        // For example, "-Xmx4G -XX:+UseZGC" becomes "-XX:+UseZGC". Null is treated as empty.
        var sanitized = HeapFlagRegex.Replace(customArguments ?? string.Empty, " ").Trim();
        sanitized = Regex.Replace(sanitized, @"\s+", " ");

        // If only heap flags or whitespace remained, the Balanced flag set is used instead.
        return !string.IsNullOrWhiteSpace(sanitized)
            ? sanitized
            : BuildArguments(Balanced, null, ramMb);
    }

    /// <summary>
    /// Строит JVM-аргументы G1GC.
    /// </summary>
    private static string BuildG1Flags(int ramMb, int maxPauseMillis, int initiatingOccupancy,
        bool alwaysPreTouch, int newSizePercent, int maxNewSizePercent)
    {
        // A heap of 8192 MB and up gets 32M, 4096 and up gets 16M, otherwise 8M, so 6144 gives
        // 16M.
        var regionSize = ramMb >= 8192 ? "32M" : ramMb >= 4096 ? "16M" : "8M";
        var preTouch = alwaysPreTouch ? " -XX:+AlwaysPreTouch" : string.Empty;

        // G1NewSizePercent and G1MaxNewSizePercent are experimental HotSpot options, so
        // UnlockExperimentalVMOptions comes first.
        return $"-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC -XX:+ParallelRefProcEnabled" +
               $" -XX:MaxGCPauseMillis={maxPauseMillis} -XX:+DisableExplicitGC{preTouch}" +
               $" -XX:G1NewSizePercent={newSizePercent} -XX:G1MaxNewSizePercent={maxNewSizePercent}" +
               $" -XX:G1HeapRegionSize={regionSize} -XX:G1ReservePercent=20 -XX:G1HeapWastePercent=5" +
               $" -XX:G1MixedGCCountTarget=4 -XX:InitiatingHeapOccupancyPercent={initiatingOccupancy}" +
               " -XX:G1MixedGCLiveThresholdPercent=90 -XX:G1RSetUpdatingPauseTimePercent=5" +
               " -XX:SurvivorRatio=32 -XX:+PerfDisableSharedMem -XX:MaxTenuringThreshold=1" +
               " -XX:+UseStringDeduplication -XX:+OmitStackTraceInFastThrow" +
               " -Dfile.encoding=UTF-8 -Dstdout.encoding=UTF-8 -Dstderr.encoding=UTF-8";
    }

    /// <summary>
    /// Текст для лога: профиль, объём памяти в MB и сборщик.
    /// </summary>
    private static string BuildSummary(string preset, int minRamMb, int maxRamMb)
    {
        var label = preset switch
        {
            Performance => "Больше FPS",
            LowEnd => "Слабый ПК",
            Custom => "Свои аргументы",
            _ => "Стабильно"
        };

        // Unequal values show as a range, such as "1536-3072 MB" for LowEnd at 3072. Equal values
        // add the Xms=Xmx marker.
        if (minRamMb != maxRamMb)
            return $"{label} · {minRamMb}-{maxRamMb} MB · G1GC";

        return $"{label} · {maxRamMb} MB · G1GC · Xms=Xmx";
    }
}
