/*
 * Immutable snapshot of one file download retry: attempt number, attempt limit, resume offset and
 * a stalled flag.
 */
namespace Gml.Client.Interfaces
{
    public sealed class FileDownloadRetry
    {
        /// <summary>
        /// Values are kept exactly as passed, and nothing checks Attempt against MaxAttempts.
        /// </summary>
        public FileDownloadRetry(string fileName, int attempt, int maxAttempts, long resumeFrom, bool stalled)
        {
            FileName = fileName;
            Attempt = attempt;
            MaxAttempts = maxAttempts;
            ResumeFrom = resumeFrom;
            Stalled = stalled;
        }
        public string FileName { get; }
        public int Attempt { get; }
        public int MaxAttempts { get; }
        public long ResumeFrom { get; }
        public bool Stalled { get; }
    }
}
