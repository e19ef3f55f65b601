/*
 * Makes config/fml.toml carry "-openpartiesandclaims" in the botania dependency override. Apply
 * handles three layouts: a one-line inline dependencyOverrides table, a [dependencyOverrides]
 * section, or neither, in which case it appends a new section. AddClaimsOverride merges the entry
 * into a botania list or appends a new one, and returns its input unchanged when the entry is
 * already there. Running Apply again therefore produces the same text, and the file is only
 * rewritten when that text differs.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Gml.Launcher.Core.Services;

/// <summary>Adds the Open Parties and Claims dependency override for Botania to the mod loader configuration when the compatibility module is installed.</summary>
public static class BotaniaClaimLaunchPreferences
{
    /// <summary>
    /// Runs only when the Botania jar, telrivan_core and its compatibility class are all present.
    /// Otherwise fml.toml is left untouched.
    /// </summary>
    public static void Apply(string directory)
    {
        // The file name must match exactly, so any other build of the jar counts as absent.
        if (!File.Exists(Path.Combine(directory, "mods/botania-neoforge-1.21.1-457-20261026.194823-23.jar")))
            return;
        var corePath = Path.Combine(directory, "mods/telrivan_core-0.1.0.jar");
        if (!File.Exists(corePath))
            return;
        // The archive is opened only to probe for the class entry, and it is closed before
        // fml.toml is touched.
        using (var archive = ZipFile.OpenRead(corePath))
            if (archive.GetEntry("ru/telrivan/core/BotaniaClaimCompatibility.class") is null)
                return;

        var path = Path.Combine(directory, "config/fml.toml");
        // A missing file is treated as empty text, which leads to the branch that writes a fresh
        // section.
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        // Only the Botania entry is changed; other overrides are preserved.
        var existing = Regex.Match(text, @"(?m)^\s*dependencyOverrides\s*=\s*\{[^\r\n]*\}");
        // The pattern only matches an inline table written on one line. A table that spans several
        // lines does not match and falls through to the section search.
        if (existing.Success)
        {
            var open = existing.Value.IndexOf('{');
            var close = existing.Value.LastIndexOf('}');
            var body = existing.Value[(open + 1)..close];
            // For example, "dependencyOverrides = { a = [\"b\"] }" has the body " a = [\"b\"] ",
            // which becomes " a = [\"b\"] , botania = [\"-openpartiesandclaims\"]" before the
            // closing brace is put back.
            var replacement = existing.Value[..(open + 1)] + AddClaimsOverride(body) + existing.Value[close..];
            text = text[..existing.Index] + replacement + text[(existing.Index + existing.Length)..];
        }
        else
        {
            var section = Regex.Match(text, @"(?m)^\s*\[dependencyOverrides\]\s*$");
            if (section.Success)
            {
                var rest = text[(section.Index + section.Length)..];
                var next = Regex.Match(rest, @"(?m)^\s*\[");
                // The section ends at the next line that starts a table header, or at the end of
                // the text when there is none.
                var end = next.Success ? section.Index + section.Length + next.Index : text.Length;
                var content = text[(section.Index + section.Length)..end];
                // Only the botania line is handed to AddClaimsOverride, so it either gains the
                // entry or is returned as it is.
                var claim = Regex.Match(content, @"(?m)^\s*botania\s*=\s*\[[^\]]*\]");
                if (claim.Success)
                    content = content[..claim.Index] + AddClaimsOverride(claim.Value) + content[(claim.Index + claim.Length)..];
                else
                    content = content.TrimEnd() + "\nbotania = [\"-openpartiesandclaims\"]\n";
                // Text before the section header and from the next header onward is kept byte for
                // byte.
                text = text[..(section.Index + section.Length)] + content + text[end..];
            }
            else
            {
                // With no overrides anywhere, a new section is appended after one blank line.
                text = text.TrimEnd() + "\n\n[dependencyOverrides]\nbotania = [\"-openpartiesandclaims\"]\n";
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Skipping an identical write leaves the file untouched on repeated launches.
        if (!File.Exists(path) || File.ReadAllText(path) != text)
            File.WriteAllText(path, text);
    }

    /// <summary>
    /// The match must start at the beginning of the text, after a comma or after a line break, so a
    /// key such as "xbotania" is not matched. The entry goes in before the closing bracket:
    /// "botania = []" becomes "botania = [\"-openpartiesandclaims\"]", and "botania = [\"x\"]"
    /// becomes "botania = [\"x\", \"-openpartiesandclaims\"]". When there is no botania key, a new
    /// key is appended, preceded by ", " unless the body is blank.
    /// </summary>
    internal static string AddClaimsOverride(string body)
    {
        var claim = Regex.Match(body, @"(?m)(?:^|[,\r\n])\s*botania\s*=\s*\[[^\]]*\]");
        if (claim.Success)
        {
            if (claim.Value.Contains("\"-openpartiesandclaims\"", StringComparison.Ordinal))
                return body;
            var close = claim.Value.LastIndexOf(']');
            var beforeClose = claim.Value[..close];
            var separator = beforeClose.TrimEnd().EndsWith('[') ? "" : ", ";
            return body[..claim.Index] + beforeClose + separator + "\"-openpartiesandclaims\"" + claim.Value[close..] + body[(claim.Index + claim.Length)..];
        }
        return body + (string.IsNullOrWhiteSpace(body) ? "" : ", ") + "botania = [\"-openpartiesandclaims\"]";
    }
}
