using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SQLite;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Copies a legacy client tree into the AppData target and verifies every file by SHA-256. The
/// source is never deleted.
/// </summary>
public static class AppDataClientMigration
{
    [SQLite.Table("StorageItems")]
    public class LegacySetting
    {
        public string TypeName { get; set; }
        [PrimaryKey]
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// Returns the installation directory recorded in the legacy data.db if it still exists.
    /// Otherwise it returns root, including when the database is unreadable or the value is not
    /// valid JSON.
    /// </summary>
    public static string FindLegacyInstallation(string root)
    {
        var settings = Path.Combine(root, "data.db");
        if (File.Exists(settings))
        {
            try
            {
                using var database = new SQLite.SQLiteConnection(settings, SQLite.SQLiteOpenFlags.ReadOnly, true);
                // Some retained installations predate the settings table; absent settings safely use the default folder.
                if (database.GetTableInfo("StorageItems").Count > 0 && database.ExecuteScalar<string>("SELECT Value FROM StorageItems WHERE Key = ?", "InstallationDirectory") is { Length: > 0 } value)
                {
                    // The setting is stored as a JSON string, so it is decoded rather than used
                    // raw.
                    var directory = JsonSerializer.Deserialize<string>(value);
                    if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                        return directory;
                }
            }
            catch (SQLiteException) { }
            catch (JsonException) { }
        }
        return root;
    }

    public static void ImportLegacySettings(string root, string target)
    {
        // This marker makes the import run once. It is written only after every row has been
        // inserted.
        var completion = Path.Combine(target, ".legacy-user-settings-imported");
        var source = Path.Combine(root, "data.db");
        if (File.Exists(completion) || !File.Exists(source) || !Directory.Exists(target))
            return;
        // Legacy installations predate the settings table. That is a valid no-op rather than an upgrade failure.
        LegacySetting[] values;
        using (var database = new SQLiteConnection(source, SQLiteOpenFlags.ReadOnly, true))
            values = database.GetTableInfo("StorageItems").Count > 0 ? database.Table<LegacySetting>().ToArray() : [];
        // The retained installation directory must keep the target AppData path; all chosen values are otherwise part of the AppData state.
        using var settings = new SQLiteConnection(Path.Combine(target, "data.db"), true);
        settings.CreateTable<LegacySetting>();
        // Existing target values win when the migration is interrupted and retried.
        foreach (var value in values.Where(v => v.Key != "InstallationDirectory" && settings.Find<LegacySetting>(v.Key) is null))
            settings.Insert(value);
        File.WriteAllText(completion, "Imported existing user settings; original retained.");
    }

    public static void Ensure(string source, string target)
    {
        // Nothing to do when the source is missing or is the target itself. The comparison ignores
        // case and a trailing separator.
        if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source) || Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return;
        // A source that is a link resolving to the target would be copied onto itself, so skip it
        // as well.
        if (new DirectoryInfo(source).ResolveLinkTarget(true)?.FullName.TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) == true)
            return;
        var log = Path.Combine(target, ".telrivan-appdata-migration.json");
        // The log is written only after every file is verified, so a failed run is retried on the
        // next start.
        if (File.Exists(log))
            return;
        if (!Directory.Exists(Path.Combine(source, "game data", "TelrivanModded1211")))
            return;
        // A running Java process keeps files locked. Fail before the first copy while Minecraft owns the retained profile payload.
        if (Process.GetProcessesByName("java").Length + Process.GetProcessesByName("javaw").Length > 0)
            throw new IOException("Закрой Minecraft перед первым переносом клиента в AppData. Исходные файлы сохранены.");

        long bytes = 0;
        var count = 0;
        // Folder backups of the retired performance cache are not carried over.
        var retiredCache = Path.Combine(source, "game data", ".telrivan-performance", "hdd-folder-backups") + Path.DirectorySeparatorChar;
        // The excluded prefix ends with a separator, so a sibling folder that merely starts with
        // the same name is still copied.
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(p => !p.StartsWith(retiredCache, StringComparison.OrdinalIgnoreCase)).ToArray();
        static string Hash(string path)
        {
            using var hashSource = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(hashSource));
        }
        foreach (var file in files)
            bytes += new FileInfo(file).Length;
        Directory.CreateDirectory(target);
        // Needs the client size plus 2 GiB of headroom. For example, a 10 GiB client needs 12 GiB
        // free.
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))!).AvailableFreeSpace < bytes + 2L * 1024 * 1024 * 1024)
            throw new IOException("Для переноса клиента в AppData недостаточно места. Освободи место на диске C; исходный клиент сохранён.");

        foreach (var file in files)
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var expected = Hash(file);
            // An interrupted previous installation may already have copied part, or all, of the tree. Re-hash it
            // rather than treating an existing partial file as a complete client.
            if (File.Exists(destination))
            {
                // An existing file with different content aborts the migration instead of being
                // overwritten.
                if (Hash(destination) != expected)
                    throw new IOException($"В AppData уже существует другой файл: {destination}");
            }
            else
                File.Copy(file, destination);
            // Re-hashing after the copy catches a truncated or altered destination.
            if (Hash(destination) != expected)
                throw new IOException($"Проверка перенесённого файла не прошла: {destination}");
            count++;
        }
        File.WriteAllText(log, JsonSerializer.Serialize(new { source, files = count, bytes, verified = true, sourceLeftInPlace = true }));
    }
}
