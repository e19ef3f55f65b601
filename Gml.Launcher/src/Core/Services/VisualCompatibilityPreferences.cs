/*
 * Adjusts visual, particle and sound settings of a game install to fit its mods and resource
 * packs, and restores them when a tweak stops applying. Apply first gathers wanted values into
 * desired through the local Set helpers. It then reconciles them with the record at StatePath,
 * which keeps each tweak's value from before the first change and the value written. A value is
 * changed or restored only while the file still holds what was written, so the player's own edits
 * win. JSON files are edited as cached trees and saved at the end, while "@toml:" keys are
 * rewritten in place by regex.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Детерминированно выбирает в установке совместимые визуальные варианты:
/// красивый и стабильный. Возврат в Auto, самостоятельные переключения игрока и настройки других
/// значений сохраняются. Ожидаемые значения дают идемпотентность и защищают
/// недавние переключения в Polytone, ESF и других модах от автоматического возврата.
/// </summary>
public static class VisualCompatibilityPreferences
{
    /// <summary>
    /// State lives in a ".telrivan-performance" folder beside the install, not inside it.
    /// "/games/pack/" gives "/games/.telrivan-performance/pack-visual-compat.json". The trailing
    /// separator is trimmed so that the parent is the install's parent and the file name is the
    /// folder name.
    /// </summary>
    public static string StatePath(string directory) => Path.Combine(Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)))!.FullName,
        ".telrivan-performance", Path.GetFileName(Path.TrimEndingDirectorySeparator(directory)) + "-visual-compat.json");

    /// <summary>
    /// Without a "mods" folder nothing is read or written, not even the state file, so earlier
    /// tweaks stay in place.
    /// </summary>
    public static void Apply(string directory)
    {
        var mods = Path.Combine(directory, "mods");
        if (!Directory.Exists(mods)) return;
        var options = Path.Combine(directory, "options.txt");
        // The whole first "resourcePacks:" line is kept as raw text for substring tests; a missing
        // file or line gives "", which matches no pack.
        var packs = File.Exists(options)
            ? File.ReadLines(options).FirstOrDefault(x => x.StartsWith("resourcePacks:", StringComparison.Ordinal)) ?? ""
            : "";
        // SetVfx tweaks apply only when the Visual Effects+ pack is listed and a polytone- jar is
        // present.
        var vfx = packs.Contains("Visual Effects+", StringComparison.OrdinalIgnoreCase) && Has(mods, "polytone-");
        var esf = Has(mods, "atmospherics-");
        var clouds = Has(mods, "better-clouds-");
        // Keyed by "file|key"; each value holds the target as JSON text, with Original left null
        // until reconciliation.
        var desired = new Dictionary<string, Saved>();

        if (clouds && File.Exists(Path.Combine(directory, "config/betterclouds-v1.json")))
        {
            // Queued before parsing, so Better Clouds is still enabled if the config fails to
            // parse.
            Set("config/betterclouds-v1.json", "enabled", JsonValue.Create(true));
            try
            {
                var cloudConfig = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(directory, "config/betterclouds-v1.json"))) as JsonObject;
                var presets = cloudConfig?["presets"]?.DeepClone() as JsonArray ?? new JsonArray();
                var index = -1;
                for (var i = 0; i < presets.Count; i++)
                    if (presets[i]?["key"]?.GetValue<string>() == "telrivan_translucent") index = i;
                if (index < 0)
                {
                    index = presets.Count;
                    presets.Add(new JsonObject { ["title"] = "telrivan · прозрачные", ["key"] = "telrivan_translucent",
                        ["editable"] = true, ["opacity"] = 0.2, ["opacity_factor"] = .35 });
                }
                foreach (var preset in presets.OfType<JsonObject>().Where(p => p["key"]?.GetValue<string>() == "telrivan_translucent"))
                {
                    preset["opacity"] = .7;
                    preset["opacity_factor"] = .65;
                }
                // Editable presets come first, then the "default" key, then titles in ordinal
                // order, so the same input always yields the same array text.
                presets = new JsonArray(presets.OfType<JsonObject>().OrderBy(p => !(p["editable"]?.GetValue<bool>() ?? false)).ThenBy(p => p["key"]?.GetValue<string>() != "default")
                    .ThenBy(p => p["title"]?.GetValue<string>() ?? "", StringComparer.Ordinal).Select(p => p.DeepClone()).ToArray());
                // The index is taken after sorting: with only an editable "default" preset beside
                // it, the telrivan preset lands at 1; if that preset is not editable, it lands at
                // 0.
                index = presets.Select((p, i) => (p, i)).Single(x => x.p?["key"]?.GetValue<string>() == "telrivan_translucent").i;
                Set("config/betterclouds-v1.json", "presets", presets);
                Set("config/betterclouds-v1.json", "selected_preset", JsonValue.Create(index));
                if (cloudConfig?["distance"] is JsonValue v && v.TryGetValue<double>(out var d)) Set("config/betterclouds-v1.json", "distance", JsonValue.Create(Math.Min(d, 2)));
            }
            catch (JsonException) { }
        }
        if (Has(mods, "better-clouds-") | esf) SetVfx("clouds_shader", "§cVANILLA");
        if (esf)
        {
            // Один глобальный переключатель выбирает облака именно этого ESF-backend,
            // а не отдельно существующие backends BCO.
            if (File.Exists(Path.Combine(directory, "config/ambientfog/biome_fog.json")))
            {
                // ESF clouds are switched off when Better Clouds is present and on otherwise.
                Set("config/ambientfog/biome_fog.json", "clouds/enabled", JsonValue.Create(!clouds));
                Set("config/ambientfog/biome_fog.json", "clouds/storeModeCloud", JsonValue.Create(true));
                Set("config/ambientfog/biome_fog.json", "clouds/storeModeCloudOpacity", JsonValue.Create(.35));
                Set("config/ambientfog/biome_fog.json", "clouds/secondStoreModeCloud", JsonValue.Create(false));
            }
            foreach (var k in new[] { "glare_shaders", "sun_moon_texture", "sky_fog_colormaps", "fog_expressions", "fog_fx" })
                SetVfx(k, "§cOFF");
            // Load treats a missing file as an empty object, so this file may be created holding
            // only enableMod.
            if (Has(mods, "fog-")) Set("config/fog/config.json", "enableMod", JsonValue.Create(false));
        }
        if (Has(mods, "particlerain-")) SetVfx("rain_fx", "§cVANILLA");
        if (Has(mods, "fallingleaves-") || Has(mods, "particular-")) SetVfx("leaves", "§cOFF");
        SetVfx("colormaps", "§cOFF");
        if (packs.Contains("bedrock-water", StringComparison.OrdinalIgnoreCase)) SetVfx("fluid_colormaps", "§cOFF");
        if (Has(mods, "SubtleEffects-") || Has(mods, "particular-") || Has(mods, "visuality-"))
            foreach (var k in new[] { "campfire_smoke", "petals", "cavedust", "lava", "run_n_jump_dust", "leaf_break_particles",
                "torches", "lantern" })
                SetVfx(k, "§cOFF");
        if (Has(mods, "SubtleEffects-") && Has(mods, "ambiance-"))
            foreach (var k in new[] { "torch", "candle", "campfire" })
                Set($"config/ambiance.json", $"blocks/{k}/enableParticle", JsonValue.Create(false));
        // "@toml:" keys go to the line-based branch below, which also serves this .ini and the
        // .properties file.
        if (Has(mods, "SubtleEffects-") && Has(mods, "particular-")) Set("config/particular-common.toml", "@toml:waterSplash", JsonValue.Create(false));
        if (Has(mods, "jei-")) Set("config/jei/client/jei-client.ini", "@toml:lowMemorySlowSearchEnabled", JsonValue.Create(true));
        if (Has(mods, "sound-physics-remastered-"))
        {
            // Each call queues min(current, cap) only when the file already has a number for the
            // key: a ray count of 32 becomes 16, while 8 stays 8 and is only recorded.
            CappedToml("config/sound_physics_remastered/soundphysics.properties", "level_clone_range", 2);
            CappedToml("config/sound_physics_remastered/soundphysics.properties", "environment_evaluation_ray_count", 16);
            CappedToml("config/sound_physics_remastered/soundphysics.properties", "environment_evaluation_ray_bounces", 2);
            CappedToml("config/sound_physics_remastered/soundphysics.properties", "max_occlusion_rays", 8);
            CappedToml("config/sound_physics_remastered/soundphysics.properties", "max_sound_processing_distance", 64);
            CappedToml("config/sound_physics_remastered/soundphysics.properties", "sound_distance_allowance", 1);
        }
        var file = StatePath(directory);
        var previous = File.Exists(file)
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Saved>>(File.ReadAllText(file)) ?? new()
            : new Dictionary<string, Saved>();
        var documents = new Dictionary<string, JsonObject>();
        var dirty = new HashSet<string>();
        // Сначала запоминается исходное значение, а уже потом пишется совместимый режим.
        foreach (var id in previous.Keys.Union(desired.Keys).ToArray())
        {
            // When want is null, an earlier run tweaked this key but it is no longer wanted, so it
            // may only be restored.
            var want = desired.GetValueOrDefault(id);
            var saved = want ?? previous.GetValueOrDefault(id);
            if (saved!.Key.StartsWith("@toml:", StringComparison.Ordinal))
            {
                var path = Path.Combine(directory, saved.File);
                if (!File.Exists(path)) continue;
                var text = File.ReadAllText(path);
                var name = saved.Key[6..];
                // Matches "name = value" with a bare true, false or decimal value and an optional
                // # comment; a missing file or no match skips the key and keeps its record.
                var tomlPattern = $@"(?m)^([ \t]*{Regex.Escape(name)}[ \t]*=[ \t]*)(true|false|[0-9]+(?:\.[0-9]+)?)([ \t]*(?:\#[^\r\n]*)?)(\r?)$";
                var m = Regex.Match(text, tomlPattern);
                if (!m.Success) continue;
                var current = m.Groups[2].Value;
                string? replacement;
                // Restores Original only if the line still holds the tweak; the record is dropped
                // either way.
                if (want is null)
                {
                    replacement = current == previous[id].Applied ? previous[id].Original : null; // Auto/ручной выбор не перезаписываем
                    previous.Remove(id);
                }
                else
                {
                    if (previous.TryGetValue(id, out var had) && current != had.Applied) continue; // пользователь выбрал сам
                    // Original comes from the first run: with max_occlusion_rays at 32, that run
                    // records "32" and writes 8; later runs see 8 and keep "32", which is written
                    // back once the mod is gone.
                    previous[id] = want with { Original = had is null ? current : had.Original };
                    replacement = want.Applied;
                }
                if (replacement is not null && replacement != current)
                {
                    // Замена только значения сохраняет комментарии, кавычки и порядок пользовательского файла.
                    var tmp = path + ".telrivan.tmp";
                    File.WriteAllText(tmp, Regex.Replace(text, tomlPattern, m => m.Groups[1].Value + replacement + m.Groups[3].Value + m.Groups[4].Value,
                        RegexOptions.None, TimeSpan.FromSeconds(1)));
                    File.Move(tmp, path, true);
                }
                continue;
            }
            // A file that fails to parse or is not an object skips the key and keeps its record.
            if (Load(saved.File) is not { } json) continue;
            var parts = saved.Key.Split('/');
            var node = json;
            // Missing or non-object steps of the slash path become empty objects in the cached
            // tree; they reach disk only if the file is marked dirty.
            foreach (var p in parts[..^1])
            {
                if (node[p] is not JsonObject) node[p] = new JsonObject();
                node = (JsonObject)node[p]!;
            }
            var property = parts[^1];
            var after = node[property]?.ToJsonString(); // null → ABSENT (различимо с "false")
            if (want is null)
            {
                // The old value is put back only if the file still holds the written one: a null
                // Original removes the property, otherwise its JSON text is parsed back in.
                if (after == previous[id].Applied)
                {
                    if (previous[id].Original is null) node.Remove(property);
                    else node[property] = JsonNode.Parse(previous[id].Original!);
                    dirty.Add(saved.File);
                }
                previous.Remove(id);
                continue;
            }
            if (previous.TryGetValue(id, out var earlier) && after != earlier.Applied) continue; // пользователь выбрал сам
            previous[id] = want with { Original = earlier is null ? after : earlier.Original };
            if (after == want.Applied) continue; // идемпотентно: уже целевое
            node[property] = JsonNode.Parse(want.Applied);
            dirty.Add(saved.File);
        }
        // Each dirty file is written once, indented, after all keys are done; its folder is
        // created because Load may have started from a missing file.
        foreach (var relative in dirty)
        {
            var path = Path.Combine(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".telrivan.tmp";
            // documents always holds this file, because only loaded files are marked dirty.
            File.WriteAllText(tmp, documents[relative].ToJsonString(new() { WriteIndented = true }));
            File.Move(tmp, path, true);
        }
        if (previous.Count > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(previous, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        else if (File.Exists(file))
            File.Delete(file);
        return;
        // True when any jar in mods starts with the prefix, such as "jei-" for "jei-forge.jar".
        static bool Has(string mods, string prefix) => Directory.EnumerateFiles(mods, prefix + "*.jar").Any();
        // A later call for the same file and key replaces the earlier one.
        void Set(string file, string key, JsonNode value) { var id = file + "|" + key; desired[id] = new Saved(file, key, null, value.ToJsonString()); }
        // Does nothing unless vfx is set; keys get a "davidparticles:" prefix in
        // polytone_options.json, and values are JSON strings.
        void SetVfx(string key, string value) { if (vfx) Set("polytone_options.json", "davidparticles:" + key, JsonValue.Create(value)); }
        // Cached per path: a missing file gives a new empty object, while bad JSON or a non-object
        // gives null and is not cached, so the next key of that file tries again.
        JsonObject? Load(string file)
        {
            if (documents.TryGetValue(file, out var loaded)) return loaded;
            var path = Path.Combine(directory, file);
            try { documents[file] = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException() : new JsonObject(); }
            catch (JsonException) { return null; }
            return documents[file];
        }
        // The first match for the key is read; with no file or no number, nothing is queued.
        void CappedToml(string file, string key, double cap)
        {
            var path = Path.Combine(directory, file);
            if (!File.Exists(path)) return;
            var text = File.ReadAllText(path);
            var m = Regex.Match(text, $@"(?m)^[\t ]*{Regex.Escape(key)}\s*=\s*([0-9.]+)");
            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) Set(file, "@toml:" + key, JsonValue.Create(Math.Min(value, cap)));
        }
    }
    public sealed record Saved(string File, string Key, string? Original, string Applied);
}
