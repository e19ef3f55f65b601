namespace Gml.Launcher.Core.CaldaRio;

/// <summary>
/// Результат запроса скина: изображение PNG и признак запасного варианта.
/// </summary>
public sealed record HfSkin(byte[] Png, bool IsFallback);
