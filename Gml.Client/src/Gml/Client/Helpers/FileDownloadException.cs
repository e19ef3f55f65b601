namespace Gml.Client.Helpers;

/// <summary>
/// Исключение при ошибке скачивания файла
/// </summary>
public class FileDownloadException : Exception
{
    /// <summary>
    /// The message gets the file name appended, e.g. "Timeout" with "a.jar" becomes "Timeout. Файл:
    /// a.jar".
    /// </summary>
    public FileDownloadException(string fileName, string message, bool isPermanent = false)
        : base($"{message}. Файл: {fileName}")
    {
        FileName = fileName;
        IsPermanent = isPermanent;
    }

    /// <summary>
    /// Wrapping another exception leaves IsPermanent false, so callers treat it as retryable; the
    /// inner exception's message is reused and the file name appended.
    /// </summary>
    public FileDownloadException(string fileName, Exception innerException)
        : base($"{innerException.Message}. Файл: {fileName}", innerException)
    {
        FileName = fileName;
    }

    /// <summary>
    /// Имя файла, при скачивании которого произошла ошибка
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// Является ли ошибка постоянной (не стоит повторять попытки)
    /// </summary>
    public bool IsPermanent { get; }
}

/// <summary>
/// Исключение при недостатке места на диске
/// </summary>
public class NotEnoughSpaceException : Exception
{
    /// <summary>
    /// Both counts are in bytes and are stored unchanged.
    /// </summary>
    public NotEnoughSpaceException(long requiredBytes, long availableBytes)
        : base($"Недостаточно места на диске: нужно {requiredBytes} байт, свободно {availableBytes}")
    {
        RequiredBytes = requiredBytes;
        AvailableBytes = availableBytes;
    }

    public long RequiredBytes { get; }
    public long AvailableBytes { get; }
}
