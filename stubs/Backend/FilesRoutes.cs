// Stand-in backend: modpack and NeoForge package routes (issue: Play).
namespace Backend.Stub;

public static class FilesRoutes
{
    public static void MapFileRoutes(this WebApplication app, StubData data)
    {
    }
}
