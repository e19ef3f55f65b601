/*
 * Derives a cache key from a texture URL and stores a skin PNG under it. The URL's file name,
 * without extension and unescaped, is hashed with SHA-1 over its UTF-16 bytes and written as
 * lowercase hex. SynchronizeAsync validates the PNG first, files it in a folder named by the key's
 * first two characters, and writes through a temporary file that is moved over the target.
 */
using System.Security.Cryptography;
using System.Text;

namespace Gml.Launcher.Core.Services;

public static class MinecraftSkinCache
{
    public static string GetTextureKey(string textureUrl)
    {
        var address = new Uri(textureUrl, UriKind.Absolute);
        if (address.Scheme is not "http" and not "https")
            throw new InvalidDataException("Некорректный адрес текстуры.");

        // For a path ending "/ab%20c.png" the texture name is "ab c".
        var texture = Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(address.AbsolutePath));
        if (string.IsNullOrWhiteSpace(texture))
            throw new InvalidDataException("Пустой идентификатор текстуры.");

        return Convert.ToHexString(SHA1.HashData(Encoding.Unicode.GetBytes(texture))).ToLowerInvariant();
    }

    public static async Task SynchronizeAsync(string installationDirectory, string textureUrl, byte[] png,
        CancellationToken cancellationToken = default)
    {
        SkinUploadService.Validate(png);
        var key = GetTextureKey(textureUrl);
        var directory = Path.Combine(installationDirectory, "shared data", "assets", "skins", key[..2]);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, key);
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, png, cancellationToken);
            File.Move(temporary, target, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
