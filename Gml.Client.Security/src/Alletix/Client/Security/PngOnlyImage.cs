/*
 * Shared ImageSharp decoder options that recognize only PNG and skip metadata.
 */
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;

namespace Alletix.Client.Security;

public static class PngOnlyImage
{
    public static readonly DecoderOptions Options = new()
    {
        Configuration = new Configuration(new PngConfigurationModule()),
        SkipMetadata = true
    };
}
