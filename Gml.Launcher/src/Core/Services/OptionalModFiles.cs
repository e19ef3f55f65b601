/*
 * Optional mods are switched on and off by renaming between "<name>.jar" and
 * "<name>.jar.disabled", so a disabled mod keeps its downloaded file and turning it on again needs
 * no download. A path counts as present only if the file exists and is non-empty.
 * SetGroupEnabledAsync runs SetEnabledAsync over a set of names, and on any exception moves each
 * changed mod back to the state it had before, then rethrows. GetPath validates each name before
 * it is used in a path.
 */
namespace Gml.Launcher.Core.Services;

/// <summary>Активация и отключение опционального мода без потери загруженного файла.</summary>
public static class OptionalModFiles
{
    public static async Task SetGroupEnabledAsync(
        string directory,
        IReadOnlyList<string> names,
        bool enabled,
        Func<string, Task> download)
    {
        // Names that differ only in case are merged so one mod is not handled twice, and every
        // name is validated before any file is touched.
        var modNames = names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var n in modNames)
            GetPath(directory, n);
        // Snapshot of each mod's state before any change, used by the rollback below.
        var originalEnabled = modNames.ToDictionary(n => n, n => IsEnabled(directory, n));

        try
        {
            // Missing files are downloaded first and stay disabled until the whole group is present
            if (enabled)
                foreach (var name in modNames)
                {
                    if (IsValidFile(GetPath(directory, name)) ||
                        IsValidFile(GetPath(directory, name) + ".disabled")) continue;

                    // If the download writes the active name, SetEnabledAsync renames it to
                    // .disabled.
                    await SetEnabledAsync(directory, name, enabled: false, download: () => download(name));
                }

            // Disabling walks the names in reverse of the enabling order.
            IEnumerable<string> order = enabled ? modNames : modNames.Reverse();
            foreach (var name in order)
            {
                // Mods that are already off are skipped, so disabling never triggers a download.
                if (!enabled && !IsEnabled(directory, name)) continue;
                await SetEnabledAsync(directory, name, enabled, () => download(name));
            }
        }
        catch (Exception)
        {
            // Rollback touches only mods whose state changed and passes a no-op download, so
            // restoring never fetches anything.
            foreach (var name in modNames.Reverse())
                if (IsEnabled(directory, name) != originalEnabled[name])
                    await SetEnabledAsync(directory, name, originalEnabled[name], () => Task.CompletedTask);
            throw;
        }
    }

    public static string GetPath(string directory, string modName)
    {
        // Example: "map-optional-mod" gives "<directory>/map-optional-mod.jar"; "map" or a name
        // with a path separator throws InvalidDataException.
        if (string.IsNullOrWhiteSpace(modName)
            || modName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !modName.EndsWith("-optional-mod", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Сервер вернул некорректное имя опционального мода.");
        return Path.Combine(directory, modName + ".jar");
    }

    public static bool IsEnabled(string directory, string modName) =>
        IsValidFile(GetPath(directory, modName));

    public static async Task SetEnabledAsync(
        string directory,
        string modName,
        bool enabled,
        Func<Task> download)
    {
        Directory.CreateDirectory(directory);
        var active = GetPath(directory, modName);
        var disabled = active + ".disabled";
        // The active copy is preferred when both names exist; null means neither is a non-empty
        // file.
        var current = IsValidFile(active) ? active
            : IsValidFile(disabled) ? disabled
            : null;

        if (current is null)
        {
            await download();
            // Checked again because the download may have written either name.
            current = IsValidFile(active) ? active
                : IsValidFile(disabled) ? disabled
                : null;
        }

        if (current is null)
            throw new IOException("Файл мода не загрузился. Повтори попытку.");

        var target = enabled ? active : disabled;
        if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) return;
        // File.Exists rather than IsValidFile, so even an empty file at the target blocks the
        // rename instead of being overwritten.
        if (File.Exists(target))
            throw new IOException("Обнаружены две копии мода. Переустанови профиль.");

        File.Move(current, target);
    }

    /// <summary>
    /// Zero-length files count as absent, so an empty download is fetched again.
    /// </summary>
    private static bool IsValidFile(string path) =>
        File.Exists(path) && new FileInfo(path).Length > 0;
}
