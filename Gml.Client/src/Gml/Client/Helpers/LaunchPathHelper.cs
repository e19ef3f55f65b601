/*
 * Windows helpers for paths Java may not accept when they contain non-ASCII characters. Where
 * possible they swap such paths for their short 8.3 form through GetShortPathName. On other
 * platforms, or for ASCII paths, every method returns its input or reports it safe.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Gml.Client.Helpers;

internal static class LaunchPathHelper
{
    public static string GetLaunchSafeDirectory(string directory)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || IsAscii(directory))
            return directory;

        try
        {
            var fullPath = Path.GetFullPath(directory);
            // The folder is created first because a short name can only be obtained for a path
            // that exists.
            Directory.CreateDirectory(fullPath);

            var shortPath = GetShortPath(fullPath);
            // A short name is used only when it is all ASCII; otherwise the original directory is
            // returned.
            if (!string.IsNullOrEmpty(shortPath) && IsAscii(shortPath))
                return shortPath;
        }
        catch
        {
        }

        return directory;
    }

    public static bool IsSafeForJava(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || IsAscii(path))
            return true;

        var codePage = GetACP();
        // With ANSI code page 65001 a non-ASCII path is reported unsafe without the encoding test
        // below.
        if (codePage == 65001)
            return false;

        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Exception fallbacks make any character the ANSI code page cannot represent throw,
            // which is reported as unsafe.
            Encoding.GetEncoding((int)codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string GetShortFilePath(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || IsAscii(path) || !File.Exists(path))
            return path;

        var shortPath = GetShortPath(path);

        return string.IsNullOrEmpty(shortPath) || !IsAscii(shortPath) ? path : shortPath;
    }

    static bool IsAscii(string value)
    {
        return value.All(c => c < 128);
    }

    static string? GetShortPath(string path)
    {
        var shortPath = new StringBuilder(1024);
        var length = GetShortPathName(path, shortPath, (uint)shortPath.Capacity);

        // On success the call returns the length without the terminator; if the buffer is too
        // small it returns the required size. Only 0 < length < capacity is accepted as a complete
        // result.
        return length > 0 && length < shortPath.Capacity ? shortPath.ToString() : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint bufferSize);

    [DllImport("kernel32.dll")]
    static extern uint GetACP();
}
