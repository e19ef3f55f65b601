/*
 * Immutable snapshot pairing a file name with its downloaded amount and total size.
 */
namespace Gml.Client.Interfaces
{
    public sealed class FileDownloadProgress
    {
        /// <summary>
        /// Values are stored exactly as given, with no range or null checks.
        /// </summary>
        public FileDownloadProgress(string fileName, long downloaded, long size)
        {
            FileName = fileName;
            Downloaded = downloaded;
            Size = size;
        }
        public string FileName { get; }
        public long Downloaded { get; } 
        public long Size { get; }
    }
}
