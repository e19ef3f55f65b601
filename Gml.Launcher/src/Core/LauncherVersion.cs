using System;
using System.Diagnostics;
using System.Reflection;

namespace Gml.Launcher.Core;

public static class LauncherVersion
{
    /// <summary>
    /// Версия лончера: берётся из EXE на диске, чтобы после обновления она соответствовала фактическому файлу;
    /// иначе — версия сборки.
    /// </summary>
    public static string Current
    {
        get
        {
            try
            {
                var processPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    var diskVer = FileVersionInfo.GetVersionInfo(processPath).FileVersion;
                    if (!string.IsNullOrWhiteSpace(diskVer))
                    {
                        // FileVersionInfo иногда добавляет суффикс после '+', что ломает чистое сравнение строк в UI.
                        return diskVer.Split('+')[0].Trim();
                    }
                }
            }
            catch
            {
                // ignored
            }

            // Used when the process path or file version is unavailable or reading it throws. This
            // version has up to four parts, e.g. 1.2.0.0.
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        }
    }

    public static Version CurrentParsed
    {
        get
        {
            if (!Version.TryParse(Current, out var v))
            {
                return new Version(0, 0, 0, 0);
            }

            return v;
        }
    }
}
