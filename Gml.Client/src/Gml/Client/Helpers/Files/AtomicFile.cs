/*
 * Moves a finished temporary file over its destination, overwriting it.
 */
namespace Gml.Client.Helpers.Files;

internal static class AtomicFile
{
    public static void Commit(string temporary, string destination) => File.Move(temporary, destination, true);
}
