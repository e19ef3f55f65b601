/*
 * Checks that a byte array is a 64×64 or 64×32 PNG of at most 1 MiB, reads HTTP content under the
 * same size cap, and posts a checked skin to the backend as a multipart form. Validate and
 * UploadAsync both go through DecodePng: first a cheap header check on the raw bytes, then a full
 * SkiaSharp decode. UploadAsync validates before it checks the token or opens a connection, so bad
 * input fails locally.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using Gml.Client.Interfaces;
using SkiaSharp;

namespace Gml.Launcher.Core.Services;

/// <summary>
/// Validates a player-chosen PNG and sends it to the backend texture API.
/// </summary>
public sealed class SkinUploadService
{
    /// <summary>
    /// 1024 × 1024 = 1,048,576 bytes. DecodePng and ReadTextureAsync both enforce this one cap.
    /// </summary>
    public const int MaximumBytes = 1024 * 1024;
    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Decodes only to reject bad input. The bitmap is disposed at once, so the caller learns
    /// nothing except through the exception.
    /// </summary>
    public static void Validate(byte[] png)
    {
        using var bitmap = DecodePng(png);
    }

    internal static SKBitmap DecodePng(byte[] png)
    {
        if (png.Length == 0 || png.Length > MaximumBytes) throw new InvalidDataException("Выбери PNG размером до 1 МБ.");
        // 33 bytes covers the 8-byte signature, the 4-byte chunk length, the 4-byte chunk type, 13
        // bytes of IHDR data and a 4-byte CRC. The first chunk must be IHDR with the fixed length
        // 13.
        if (png.Length < 33 || !png.AsSpan(0, 8).SequenceEqual(PngSignature) || BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(8, 4)) != 13 || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            throw new InvalidDataException("Не удалось прочитать PNG. Выбери другую текстуру скина.");

        // Width and height are the first two big-endian integers of the IHDR data. For example, 64
        // and 32 pass, but 128×128 is rejected before SkiaSharp ever parses the file.
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        int height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (width != 64 || height is not (32 or 64)) throw new InvalidDataException("Нужна текстура скина PNG 64×64 или 64×32 пикселя.");

        using var data = SKData.CreateCopy(png);
        using var codec = SKCodec.Create(data);
        // The codec must report the same size as the raw header. A file whose header and decoded
        // image disagree is refused.
        if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Png || codec.Info.Width != width || codec.Info.Height != height)
            throw new InvalidDataException("Не удалось прочитать PNG. Выбери другую текстуру скина.");

        // Decodes into RGBA8888 premultiplied. On success the caller owns the returned bitmap and
        // must dispose it.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success) throw new InvalidDataException("Не удалось прочитать PNG. Выбери другую текстуру скина.");
            return bitmap;
        }
        catch
        {
            // Releases the native bitmap before rethrowing, because on failure no caller receives
            // it.
            bitmap.Dispose();
            throw;
        }
    }

    internal static async Task<byte[]> ReadTextureAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // The declared Content-Length is only an early rejection and may be absent. The read loop
        // below enforces the cap whatever the headers say.
        if (content.Headers.ContentLength > MaximumBytes) throw new InvalidDataException("Размер текстуры превышает 1 МБ.");

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[8 * 1024];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) != 0)
        {
            // Checked before writing, so the buffer never passes 1 MiB. For example, 1,045,000
            // bytes already held plus an 8,192-byte read throws.
            if (output.Length + read > MaximumBytes) throw new InvalidDataException("Размер текстуры превышает 1 МБ.");
            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    public async Task UploadAsync(ILauncherUser user, byte[] png, Uri backend, CancellationToken cancellationToken = default, bool? isSlim = null)
    {
        // Any invalid PNG throws here, before the token check or any network work.
        Validate(png);
        if (string.IsNullOrWhiteSpace(user.AccessToken)) throw new InvalidOperationException("Войди в аккаунт заново, чтобы изменить скин.");

        // A new client is created for each upload. The 45-second timeout and the cancellation
        // token can both end the request.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(backend, "/api/v1/integrations/texture/skins/load"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", user.AccessToken);
        using var form = new MultipartFormDataContent();
        // The form carries Login, then IsSlim only when a value was given, then Texture as
        // skin.png typed image/png.
        form.Add(new StringContent(user.Name), "Login");
        if (isSlim.HasValue) form.Add(new StringContent(isSlim.Value ? "true" : "false"), "IsSlim");
        var image = new ByteArrayContent(png);
        image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        form.Add(image, "Texture", "skin.png");
        request.Content = form;

        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // 401, 403 and 404 map to the sign-in-again message, and any other failure gets the
        // generic one. The response body is never read.
        if (!response.IsSuccessStatusCode)
            throw (int)response.StatusCode is 401 or 403 or 404
                ? new InvalidOperationException("Сессия истекла или загрузка скинов недоступна. Войди заново.")
                : new InvalidOperationException("Сервер не сохранил скин. Проверь подключение и повтори попытку.");
    }
}
