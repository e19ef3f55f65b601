/*
 * Keeps each user's skin collection in its own folder under the application folder, named by a
 * hash of the user name. Each PNG is stored as its SHA-256 hex plus ".png", and index.json holds
 * up to 24 entries, newest first. removed.json records ids the user deleted so WasRemoved can
 * report them, and active.json holds the current skin bytes and slim flag. Index, removed and
 * active writes go to a temporary file first and then replace the target with
 * File.Move(overwrite), so a reader sees either the old file or the new one.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Gml.Launcher.Core.Services;

/// <summary>Keeps recently used skins private and easy to reapply.</summary>
public sealed class SkinWardrobe
{
    private readonly string _directory;
    private string Index => Path.Combine(_directory, "index.json");
    private string ActivePath => Path.Combine(_directory, "active.json");
    private string RemovedIndex => Path.Combine(_directory, "removed.json");

    internal sealed record ActiveSkin(byte[] Png, bool IsSlim);

    public SkinWardrobe(string userName)
    {
        var root = new SystemService().GetApplicationFolder();
        // The SHA-256 of the UTF-8 name gives 64 uppercase hex characters, and the first 16 are
        // kept. The same name therefore always maps to the same folder.
        var profile = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userName))).AsSpan(0, 16).ToString();
        _directory = Path.Combine(root, "Telrivan", "wardrobe", profile);
        Directory.CreateDirectory(_directory);
    }

    internal ActiveSkin? LoadActive()
    {
        try
        {
            var info = new FileInfo(ActivePath);
            // System.Text.Json stores byte[] as base64. A 1 MiB PNG becomes about 1,398,104
            // characters, which still fits under the 1,500,000-byte limit.
            if (!info.Exists || info.Length > 1500000) return null;
            var active = JsonSerializer.Deserialize<ActiveSkin>(File.ReadAllBytes(ActivePath));
            if (active?.Png is null) return null;
            // A stored skin is re-validated, and any of the listed failures yields null rather
            // than an exception.
            SkinUploadService.Validate(active.Png);
            return active;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return null;
        }
    }

    internal void SaveActive(byte[] png, bool isSlim)
    {
        // The temporary name is unique per call. After a successful Move it no longer exists, so
        // the finally block deletes it only when the write or move failed.
        var temporary = ActivePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new ActiveSkin(png, isSlim)));
            File.Move(temporary, ActivePath, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Id is the SHA-256 hex of the PNG bytes and is also its file name in the folder.
    /// </summary>
    public sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Favorite { get; set; }
        public bool Slim { get; set; }
        public DateTimeOffset Added { get; set; }
    }

    public List<Entry> Load()
    {
        if (!File.Exists(Index)) return new List<Entry>();
        try
        {
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(Index)) ?? new List<Entry>();
            // Entries with a malformed Id or a missing PNG file are dropped, then the newest 24
            // are kept. Only JsonException is caught, so I/O errors reach the caller.
            return entries.Where(e => IsId(e.Id) && File.Exists(Path.Combine(_directory, e.Id + ".png"))).OrderByDescending(e => e.Added).Take(24).ToList();
        }
        catch (JsonException) { return new List<Entry>(); }
    }

    /// <summary>
    /// 64 hex characters is the length of a SHA-256 hex string. Only such ids are ever combined
    /// into file paths.
    /// </summary>
    private static bool IsId(string id) => id is { Length: 64 } && id.All(Uri.IsHexDigit);

    private HashSet<string> RemovedIds()
    {
        if (!File.Exists(RemovedIndex)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Strings that are not valid ids are silently discarded. Lookups ignore case.
            var ids = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RemovedIndex)) ?? new List<string>();
            return new HashSet<string>(ids.Where(IsId), StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    private void WriteRemoved(HashSet<string> ids)
    {
        var temporary = RemovedIndex + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(ids));
        File.Move(temporary, RemovedIndex, true);
    }

    public bool WasRemoved(string id) => IsId(id) && RemovedIds().Contains(id);

    public void Remove(Entry entry)
    {
        if (!IsId(entry.Id)) throw new InvalidDataException("Некорректная запись коллекции.");
        var entries = Load();
        // If the id is not in the loaded index, nothing is recorded or deleted.
        if (entries.RemoveAll(candidate => candidate.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)) == 0) return;
        // The removal is recorded first, then the index is rewritten, and only then is the PNG
        // file deleted.
        var removed = RemovedIds();
        removed.Add(entry.Id);
        WriteRemoved(removed);
        Write(entries);
        File.Delete(Path.Combine(_directory, entry.Id + ".png"));
    }

    public byte[] Read(Entry entry)
    {
        if (!IsId(entry.Id)) throw new InvalidDataException("Некорректная запись коллекции.");
        return File.ReadAllBytes(Path.Combine(_directory, entry.Id + ".png"));
    }

    public void Save(byte[] png, string name, bool slim)
    {
        SkinUploadService.Validate(png);
        // The id is derived from the content, so saving the same PNG again updates the existing
        // entry's name, slim flag and Added time instead of adding a duplicate.
        var id = Convert.ToHexString(SHA256.HashData(png));
        var entries = Load();
        var entry = entries.FirstOrDefault(e => e.Id == id);
        if (entry is null)
        {
            entry = new Entry { Id = id, Favorite = false };
            entries.Add(entry);
        }

        // For example, "steve.png" is stored as "steve".
        entry.Name = Path.GetFileNameWithoutExtension(name);
        entry.Slim = slim;
        entry.Added = DateTimeOffset.UtcNow;
        File.WriteAllBytes(Path.Combine(_directory, id + ".png"), png);
        // Write keeps only the 24 newest by Added, so the oldest entry can drop out of the index
        // here.
        Write(entries);
        var removed = RemovedIds();
        // Re-saving a skin clears its removal mark, so WasRemoved returns false for it again.
        if (removed.Remove(id)) WriteRemoved(removed);
    }

    public void ToggleFavorite(Entry entry)
    {
        var entries = Load();
        // The match is exact and ordinal. An entry not found in the current index leaves the file
        // untouched.
        var current = entries.FirstOrDefault(e => e.Id == entry.Id);
        if (current is null) return;
        current.Favorite = !current.Favorite;
        Write(entries);
    }

    private void Write(List<Entry> entries)
    {
        // Keep the newest selections bounded on every read/write.
        var trimmed = entries.OrderByDescending(e => e.Added).Take(24);
        // The fixed temporary name is replaced over index.json in one move.
        var temporary = Index + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(trimmed));
        File.Move(temporary, Index, true);
    }
}
